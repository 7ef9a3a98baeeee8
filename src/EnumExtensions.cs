using System;
using System.Reflection;

using J = Newtonsoft.Json;

namespace PrintServer
{
    public static class EnumExtensions
    {
        /// <summary>
        /// Retrieves the JSON property name of a particular enum value, or the
        /// value's name if the attribute has not been specified.
        /// </summary>
        public static string GetEnumValue(this Enum value)
        {
            // GetField returns null when the value has no named member, such as a cast number,
            // hence the placeholder.
            FieldInfo fi = value.GetType().GetField(value.ToString());

            if (fi == null) return "<unknown>";

            J.JsonPropertyAttribute[] attributes = (J.JsonPropertyAttribute[])fi.GetCustomAttributes(typeof(J.JsonPropertyAttribute), false);

            // Members without the attribute fall back to their declared name.
            if (attributes.Length == 0)
            {
                return value.ToString();
            }
            else
            {
                return attributes[0].PropertyName;
            }
        }
    }
}
