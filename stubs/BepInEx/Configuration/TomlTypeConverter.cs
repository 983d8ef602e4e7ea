// Stand-in for BepInEx's TomlTypeConverter: the text form of config values (bool, int, float, string, enums).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string)) return Escape((string)value ?? "");
            if (valueType == typeof(bool)) return (bool)value ? "true" : "false";
            if (valueType == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return value.ToString();
            // Only string, bool, int, float and enums are converted in this stub. BepInEx also
            // converts other numeric types and Unity's Color, vectors and Quaternion, so any of
            // those throws here.
            throw new InvalidOperationException("No config converter for type " + valueType);
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string)) return Unescape(value);
            if (valueType == typeof(bool)) return bool.Parse(value.Trim());
            if (valueType == typeof(int)) return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float)) return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType.IsEnum) return Enum.Parse(valueType, value.Trim(), true);
            throw new InvalidOperationException("No config converter for type " + valueType);
        }

        public static T ConvertToValue<T>(string value) => (T)ConvertToValue(value, typeof(T));

        // One line per entry in the file, so line breaks and the escape character itself are escaped.
        private static string Escape(string s) =>
            s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c != '\\' || i + 1 == s.Length) { sb.Append(c); continue; }
                char n = s[++i];
                sb.Append(n == 'n' ? '\n' : n == 'r' ? '\r' : n == 't' ? '\t' : n);
            }
            return sb.ToString();
        }
    }
}
