// Stand-in for UIAComWrapper's TreeScope (values as UI Automation's).
namespace UIAComWrapper
{
    public enum TreeScope
    {
        Children = 2,
        Descendants = 4,
    }
}
