// Stand-in for Microsoft.Owin.Cors.CorsOptions: only AllowAll (any origin, header and method).
namespace Microsoft.Owin.Cors
{
    public class CorsOptions
    {
        public static readonly CorsOptions AllowAll = new CorsOptions();
    }
}
