namespace Galvitia.Core
{
    public static class ObjectExtensions
    {
        /// <summary>
        /// A command parameter as a bool: bools as they are, "true"/"false" or numbers; anything else gives the default.
        /// </summary>
        public static bool ToBoolean(this object value, bool defaultValue = false)
        {
            return CoreLibraries.Common.Converter.ToBoolean(value, defaultValue);
        }
    }
}
