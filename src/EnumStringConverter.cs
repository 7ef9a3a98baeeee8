using Newtonsoft.Json;
using System;
using System.Linq;
using System.Reflection;

namespace PrintServer
{
    /// <summary>
    /// A JSON converter to convert enum-strings to objects and vice-versa
    /// </summary>
    /// <seealso cref="Newtonsoft.Json.JsonConverter" />
    public class EnumStringConverter : JsonConverter
    {
        /// <summary>
        /// Determines whether this instance can convert the specified object type.
        /// </summary>
        /// <param name="objectType">Type of the object.</param>
        /// <returns><c>true</c> if this instance can convert the specified object type; otherwise, <c>false</c>.</returns>
        public override bool CanConvert(Type objectType)
        {
            return objectType.IsEnum;
        }

        /// <summary>
        /// Writes the JSON representation of the object.
        /// </summary>
        /// <param name="writer">The <see cref="Newtonsoft.Json.JsonWriter" /> to write to.</param>
        /// <param name="value">The value.</param>
        /// <param name="serializer">The calling serializer.</param>
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            if (value != null && value is Enum)
            {
                // dynamic picks the WriteValue overload at run time, because GetAlternativeName
                // returns either a string or the enum itself.
                dynamic enumValue = GetAlternativeName((Enum)value);
                writer.WriteValue(enumValue);
            }
        }

        /// <summary>
        /// Reads the JSON representation of the object.
        /// </summary>
        /// <param name="reader">The <see cref="Newtonsoft.Json.JsonReader" /> to read from.</param>
        /// <param name="objectType">Type of the object.</param>
        /// <param name="existingValue">The existing value of object being read.</param>
        /// <param name="serializer">The calling serializer.</param>
        /// <returns>The object value.</returns>
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // Null is accepted only for nullable enums. A non-nullable target throws.
            if (reader.TokenType == JsonToken.Null)
            {
                return GetNullValue(objectType);
            }

            if (reader.TokenType == JsonToken.String)
            {
                string enumString = (string)reader.Value;

                // Strings are matched only against JsonProperty names. A plain member name such as
                // "UploadFailed" finds no match, and null is returned.
                if (IsEnum(objectType))
                {
                    return GetEnumValue(objectType, enumString);
                }

                if (IsNullableEnum(objectType))
                {
                    return GetNullableEnumValue(objectType, enumString);
                }
            }

            // Integers are taken as the raw underlying number, even with no defined member.
            // Convert.ToInt32 throws OverflowException outside the int range.
            if (reader.TokenType == JsonToken.Integer)
            {
                if (IsNullableEnum(objectType))
                {
                    return Enum.ToObject(Nullable.GetUnderlyingType(objectType), Convert.ToInt32(reader.Value));
                }
                else
                {
                    return Enum.ToObject(objectType, Convert.ToInt32(reader.Value));
                }
            }

            // Any other token, such as a boolean, float or object, is rejected.
            throw new JsonSerializationException($"Unexpected token {reader.TokenType} when parsing enum.");
        }

        /// <summary>
        /// This is a linear scan on every call, and names are matched regardless of case. If two
        /// members share a property name, the first in GetNames order wins.
        /// </summary>
        private object GetEnumValue(Type enumType, string enumString)
        {
            // WORKAROUND: The Enum component of .Net standard supports Enum.GetName but not using a JSON Property attribute
            foreach (string name in Enum.GetNames(enumType))
            {
                object[] attributes = enumType.GetField(name).GetCustomAttributes(typeof(JsonPropertyAttribute), false);
                if (attributes.Length > 0 && string.Equals(((JsonPropertyAttribute)attributes[0]).PropertyName, enumString, StringComparison.OrdinalIgnoreCase))
                {
                    return Enum.Parse(enumType, name);
                }
            }

            return null;
        }

        private bool IsNullableEnum(Type type)
        {
            return Nullable.GetUnderlyingType(type) != null && Nullable.GetUnderlyingType(type).IsEnum;
        }

        private object GetNullableEnumValue(Type nullableEnumType, string enumString)
        {
            if (enumString == null)
            {
                return null;
            }

            return GetEnumValue(Nullable.GetUnderlyingType(nullableEnumType), enumString);
        }

        private object GetNullValue(Type objectType)
        {
            if (IsNullableEnum(objectType))
            {
                return null;
            }
            else
            {
                throw new JsonSerializationException($"Cannot deserialize null value into non-nullable enum type {objectType}");
            }
        }

        private bool IsEnum(Type type)
        {
            return type.IsEnum;
        }

        private object GetAlternativeName(Enum value)
        {
            Type type = value.GetType();
            string name = Enum.GetName(type, value);
            // A value with no named member, for example (ErrorCode)99, is returned unchanged
            // instead of a name.
            if (name == null) return value;

            // Without a JsonProperty attribute, the value itself is written, as its number, which
            // ReadJson reads back.
            MemberInfo[] memInfo = type.GetMember(name);
            if (memInfo.Length > 0)
            {
                object[] attributes = memInfo[0].GetCustomAttributes(typeof(JsonPropertyAttribute), false);
                if (attributes.Length > 0)
                {
                    return ((JsonPropertyAttribute)attributes[0]).PropertyName;
                }
            }

            return value;
        }
    }
}
