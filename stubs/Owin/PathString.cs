// Stand-in for Microsoft.Owin.PathString: a request path prefix.
namespace Microsoft.Owin
{
    public struct PathString
    {
        public PathString(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }
}
