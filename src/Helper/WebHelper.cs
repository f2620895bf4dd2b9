using System;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json;
using Quatetec.Util;

namespace Quatetec.Helper
{
    /// <summary>
    /// Small text helpers for building request bodies and reading redirect parameters.
    /// </summary>
    public static class WebHelper
    {
        /// <summary>
        /// "k=v&amp;k2=v2" with every value percent-encoded, e.g. for a form-encoded POST body.
        /// </summary>
        public static string GetQueryString(Dictionary<string, string> vParameters)
        {
            StringBuilder sb = new StringBuilder();
            foreach (KeyValuePair<string, string> aPair in vParameters)
            {
                if (sb.Length > 0)
                    sb.Append('&');
                sb.Append(aPair.Key).Append('=').Append(UrlQueryParam.PercentEncode(aPair.Value));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The JSON-escaped content of a string, without the surrounding quotes, for pasting
        /// between quotes in a JSON text.
        /// </summary>
        public static string JsonEscapeString(string sValue)
        {
            string sQuoted = JsonConvert.ToString(sValue);
            return sQuoted.Substring(1, sQuoted.Length - 2);
        }

        /// <summary>
        /// The percent-decoded pairs of "a=1&amp;b=2". A part without '=' gets an empty value; a
        /// repeated key keeps its last value.
        /// </summary>
        public static Dictionary<string, string> ParseQueryStringDictionary(string sQuery)
        {
            Dictionary<string, string> vResult = new Dictionary<string, string>();
            foreach (string sPart in sQuery.Split('&'))
            {
                if (sPart == "")
                    continue;
                int nEquals = sPart.IndexOf('=');
                string sKey = (nEquals < 0) ? sPart : sPart.Substring(0, nEquals);
                string sValue = (nEquals < 0) ? "" : sPart.Substring(nEquals + 1);
                vResult[UrlQueryParam.PercentDecode(sKey)] = UrlQueryParam.PercentDecode(sValue);
            }
            return vResult;
        }
    }
}
