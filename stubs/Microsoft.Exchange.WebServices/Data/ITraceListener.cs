// Stands in for Microsoft.Exchange.WebServices.Data.ITraceListener of the EWS Managed API (not served): only the members the room app calls.
namespace Microsoft.Exchange.WebServices.Data
{
    public interface ITraceListener
    {
        void Trace(string traceType, string traceMessage);
    }
}
