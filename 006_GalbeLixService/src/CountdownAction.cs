namespace GalbeLix.Service
{
    public enum CountdownAction
    {
        Close,
        Extend
    }
}
