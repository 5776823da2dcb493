
namespace Galvitia.MVVM.Helper
{
    public static class EnumExtensions
    {
        /// <summary>
        /// The enum member named (any case) or numbered by the text; the default when it names none.
        /// </summary>
        public static T ToEnum<T>(this string value, T defaultValue = default(T)) where T : struct
        {
            return CoreLibraries.Common.Converter.ToEnum(value, defaultValue);
        }
    }
}
