/*
 * Two named choices, Replace and CopyProperty; no behavior is attached here.
 */
namespace CoreLibraries.Extensions
{
    public enum UpdateMode
    {
        Replace,
        CopyProperty
    }
}
