using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;

namespace Quatetec.Util
{
    /// <summary>
    /// Kind of a JsonValue. JSON_TRUE, JSON_FALSE and JSON_NULL stand for the three JSON literals.
    /// </summary>
    public enum JsonType
    {
        JSON_OBJECT,
        JSON_ARRAY,
        JSON_STRING,
        JSON_NUMBER,
        JSON_TRUE,
        JSON_FALSE,
        JSON_NULL,
    }

    /// <summary>
    /// One JSON value. Value holds a Dictionary&lt;string, JsonValue&gt; for an object, a
    /// JsonValue[] for an array, a string, a double, a bool, or null for the null literal.
    /// </summary>
    public class JsonValue
    {
        private JsonType m_nType;
        private object m_aValue;

        public object Value { get { return m_aValue; } }

        /// <summary>
        /// An empty object or array; for JSON_TRUE, JSON_FALSE and JSON_NULL the literal.
        /// </summary>
        public JsonValue(JsonType nType)
        {
            m_nType = nType;
            switch (nType)
            {
                case JsonType.JSON_OBJECT:
                    m_aValue = new Dictionary<string, JsonValue>();
                    break;
                case JsonType.JSON_ARRAY:
                    m_aValue = new JsonValue[0];
                    break;
                case JsonType.JSON_TRUE:
                    m_aValue = true;
                    break;
                case JsonType.JSON_FALSE:
                    m_aValue = false;
                    break;
                case JsonType.JSON_NULL:
                    m_aValue = null;
                    break;
                default:
                    throw new ArgumentException("JsonValue: no default for " + nType.ToString());
            }
        }

        public JsonValue(JsonType nType, string sValue)
        {
            m_nType = nType;
            m_aValue = sValue;
        }

        public JsonValue(JsonType nType, double dValue)
        {
            m_nType = nType;
            m_aValue = dValue;
        }

        public JsonValue(JsonType nType, JsonValue[] vValues)
        {
            m_nType = nType;
            m_aValue = vValues;
        }

        /// <summary>
        /// Kept as the string JsonParser.DateTimeToString(dtValue, true) gives.
        /// </summary>
        public JsonValue(DateTime dtValue)
        {
            m_nType = JsonType.JSON_STRING;
            m_aValue = JsonParser.DateTimeToString(dtValue, true);
        }

        internal JsonValue(Dictionary<string, JsonValue> vValues)
        {
            m_nType = JsonType.JSON_OBJECT;
            m_aValue = vValues;
        }

        /// <summary>
        /// Only for objects. A missing key throws KeyNotFoundException.
        /// </summary>
        public JsonValue this[string sKey]
        {
            get { return ValueAsObject[sKey]; }
            set { ValueAsObject[sKey] = value; }
        }

        /// <summary>
        /// A string as it is, null for the null literal, anything else as its JSON text (a number
        /// 1024 gives "1024", true gives "true").
        /// </summary>
        public string ValueAsString
        {
            get
            {
                if (m_nType == JsonType.JSON_STRING || m_nType == JsonType.JSON_NULL)
                    return (string)m_aValue;
                return ToString();
            }
        }

        /// <summary>
        /// A string holding a number is converted too; null gives 0.
        /// </summary>
        public double ValueAsNumber { get { return Convert.ToDouble(m_aValue, CultureInfo.InvariantCulture); } }

        public bool ValueAsBoolean { get { return Convert.ToBoolean(m_aValue, CultureInfo.InvariantCulture); } }

        /// <summary>
        /// Null when the value is not an array.
        /// </summary>
        public JsonValue[] ValueAsArray { get { return m_aValue as JsonValue[]; } }

        /// <summary>
        /// Null when the value is not an object.
        /// </summary>
        public Dictionary<string, JsonValue> ValueAsObject { get { return m_aValue as Dictionary<string, JsonValue>; } }

        public DateTime ValueAsDateTime { get { return JsonParser.StringToDateTime(ValueAsString); } }

        public static JsonValue Parse(string sJson)
        {
            return new JsonParser(sJson).Parse();
        }

        /// <summary>
        /// Compact JSON text. A null slot in an array or object is written as null.
        /// </summary>
        public override string ToString()
        {
            StringWriter aStringWriter = new StringWriter(CultureInfo.InvariantCulture);
            using (JsonTextWriter aWriter = new JsonTextWriter(aStringWriter))
            {
                Write(aWriter, this);
            }
            return aStringWriter.ToString();
        }

        private static void Write(JsonTextWriter aWriter, JsonValue aValue)
        {
            if (aValue == null)
            {
                aWriter.WriteNull();
                return;
            }
            switch (aValue.m_nType)
            {
                case JsonType.JSON_OBJECT:
                    aWriter.WriteStartObject();
                    foreach (KeyValuePair<string, JsonValue> aPair in aValue.ValueAsObject)
                    {
                        aWriter.WritePropertyName(aPair.Key);
                        Write(aWriter, aPair.Value);
                    }
                    aWriter.WriteEndObject();
                    break;
                case JsonType.JSON_ARRAY:
                    aWriter.WriteStartArray();
                    foreach (JsonValue aItem in aValue.ValueAsArray)
                    {
                        Write(aWriter, aItem);
                    }
                    aWriter.WriteEndArray();
                    break;
                case JsonType.JSON_STRING:
                    aWriter.WriteValue((string)aValue.m_aValue);
                    break;
                case JsonType.JSON_NUMBER:
                    // Shortest round-trip form, so 1024.0 is written as 1024.
                    aWriter.WriteRawValue(((double)aValue.m_aValue).ToString("R", CultureInfo.InvariantCulture));
                    break;
                case JsonType.JSON_TRUE:
                case JsonType.JSON_FALSE:
                    aWriter.WriteValue((bool)aValue.m_aValue);
                    break;
                default:
                    aWriter.WriteNull();
                    break;
            }
        }
    }
}
