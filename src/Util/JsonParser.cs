using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Quatetec.Util
{
    /// <summary>
    /// Reads JSON text into a JsonValue tree, and converts times to and from the UTC text form
    /// the cloud services use. Date-like strings stay strings.
    /// </summary>
    public class JsonParser
    {
        private const string DATETIME_FORMAT_MS = "yyyy-MM-ddTHH:mm:ss.fffZ";
        private const string DATETIME_FORMAT = "yyyy-MM-ddTHH:mm:ssZ";

        private string m_sJson;

        public JsonParser(string sJson)
        {
            m_sJson = sJson;
        }

        /// <summary>
        /// Throws a JsonReaderException for text that is not JSON, including an empty string.
        /// </summary>
        public JsonValue Parse()
        {
            using (JsonTextReader aReader = new JsonTextReader(new StringReader(m_sJson)))
            {
                aReader.DateParseHandling = DateParseHandling.None;
                aReader.FloatParseHandling = FloatParseHandling.Double;
                JToken aToken = JToken.ReadFrom(aReader);
                // Anything after the value means the text is damaged.
                if (aReader.Read() && aReader.TokenType != JsonToken.Comment)
                {
                    throw new JsonReaderException("JsonParser: unexpected content after the value");
                }
                return ToJsonValue(aToken);
            }
        }

        private static JsonValue ToJsonValue(JToken aToken)
        {
            switch (aToken.Type)
            {
                case JTokenType.Object:
                    Dictionary<string, JsonValue> vObject = new Dictionary<string, JsonValue>();
                    foreach (JProperty aProperty in ((JObject)aToken).Properties())
                    {
                        vObject[aProperty.Name] = ToJsonValue(aProperty.Value);
                    }
                    return new JsonValue(vObject);
                case JTokenType.Array:
                    JArray aArray = (JArray)aToken;
                    JsonValue[] vArray = new JsonValue[aArray.Count];
                    for (int i = 0; i < vArray.Length; i++)
                    {
                        vArray[i] = ToJsonValue(aArray[i]);
                    }
                    return new JsonValue(JsonType.JSON_ARRAY, vArray);
                case JTokenType.String:
                    return new JsonValue(JsonType.JSON_STRING, (string)aToken);
                case JTokenType.Integer:
                case JTokenType.Float:
                    return new JsonValue(JsonType.JSON_NUMBER, (double)aToken);
                case JTokenType.Boolean:
                    return new JsonValue((bool)aToken ? JsonType.JSON_TRUE : JsonType.JSON_FALSE);
                case JTokenType.Null:
                    return new JsonValue(JsonType.JSON_NULL);
                default:
                    throw new JsonReaderException("JsonParser: unsupported token " + aToken.Type.ToString());
            }
        }

        /// <summary>
        /// UTC text, e.g. "2020-01-31T12:00:00.250Z", or "2020-01-31T12:00:00Z" without
        /// milliseconds. A local time is converted to UTC; an unspecified one is taken as UTC.
        /// </summary>
        public static string DateTimeToString(DateTime dtValue, bool bWithMilliseconds)
        {
            if (dtValue.Kind == DateTimeKind.Local)
            {
                dtValue = dtValue.ToUniversalTime();
            }
            return dtValue.ToString(bWithMilliseconds ? DATETIME_FORMAT_MS : DATETIME_FORMAT, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads either form DateTimeToString writes and returns a UTC time.
        /// </summary>
        public static DateTime StringToDateTime(string sValue)
        {
            return DateTime.ParseExact(sValue, new string[] { DATETIME_FORMAT_MS, DATETIME_FORMAT }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
        }
    }
}
