using System;
using System.Linq;

namespace Peltetix.SRRW
{
    /// <summary>
    /// Extension methods for Enum types.
    /// </summary>
    public static class EnumExtensions
    {
        /// <summary>
        /// Tries to parse enum from string (case ignored).
        /// </summary>
        public static T ToEnum<T>(this string value, T dfault)
        {
            // Null or empty input returns the fallback without attempting a parse.
            if (string.IsNullOrEmpty(value)) return dfault;
            try
            {
                return (T)Enum.Parse(typeof(T), value, true);
            }
            catch
            {
                return dfault;
            }
        }

        /// <summary>
        /// Tries to parse enum from string (case ignored).
        /// </summary>
        public static bool ToEnum<T>(this string value, out T result)
        {
            // Any exception, from null input, an unknown name or T not being an enum, yields
            // default(T) and false.
            try
            {
                result = (T)Enum.Parse(typeof(T), value, true);
                return true;
            }
            catch
            {
                result = default;
                return false;
            }
        }
    }
}
