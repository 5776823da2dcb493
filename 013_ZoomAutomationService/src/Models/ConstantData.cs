/*
 * Holds the shared pipe name constant used by the service.
 */
namespace ZoomAutomationService.Models
{
    public static class ConstantData
    {
        public const string PipeName = "ZoomAutomationService";
    }
}
