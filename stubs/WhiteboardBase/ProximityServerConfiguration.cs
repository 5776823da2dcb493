// Stand-in for the whiteboard host SDK: where the external (proximity) Pod server is.
namespace WhiteboardBase
{
    public class ProximityServerConfiguration
    {
        public string ServerUrl { get; set; }

        public string Secret { get; set; }
    }
}
