/*
 * Typed access over a string key/value store, which each platform provides through the three On*
 * members. On write, a null string or DateTime.MinValue deletes the key; on read, missing or
 * unparsable dates come back as DateTime.MinValue.
 */
using System;

using Quatetec.Util;

namespace Quatetec.AppBase
{
    public abstract class AppSettings
    {
        public string GetValue(string sValueName)                                   { return OnGetValue(sValueName); }
        public int GetIntValue(string sValueName, int nDefaultValue)                { return Quatetec.Util.TxtBase.TryParseInt32(OnGetValue(sValueName), nDefaultValue); }
        public DateTime GetDateTimeValue(string sValueName)
        {
            string sValue = OnGetValue(sValueName);
            if ((sValue == null) || (sValue == ""))
                return DateTime.MinValue;
            try
            {
                // Uses the same "u" pattern that SetDateTimeValue writes; any other text reads
                // back as MinValue, the same result as a missing key.
                return DateTime.ParseExact(sValue, "u", null);
            }
            catch
            {
                return DateTime.MinValue;
            }
        }
        public void SetValue(string sValueName, string sValue)
        {
            if (sValue == null)
                OnDeleteValue(sValueName);
            else
                OnSetValue(sValueName, sValue);
        }
        public void SetDateTimeValue(string sValueName, DateTime tValue)
        {
            // MinValue is never stored: writing it deletes the key, which matches what
            // GetDateTimeValue returns for a missing key.
            if (tValue == DateTime.MinValue)
                OnDeleteValue(sValueName);
            else
                OnSetValue(sValueName, tValue.ToString("u"));
        }

        public int Timeout          {
            get{
                    // Defaults to 30 * 1000 = 30000 when the value is missing; a negative stored
                    // value is clamped to 0.
                    int time = GetIntValue("Timeout", 30 * 1000);
                    if (time < 0)
                        time = 0;
                    return time;
                }
        }

        public void DeleteValue(string sValueName)  { OnDeleteValue(sValueName); }

        protected abstract string OnGetValue(string sValueName);
        protected abstract void OnSetValue(string sValueName, string sValue);
        protected abstract void OnDeleteValue(string sValueName);
    }
}
