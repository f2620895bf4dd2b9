/*
 * Looks up Android string resources by name through the context set by MsgBoxImpl.SetContext.
 */
using System;

namespace Quatetec.Util
{
    public class TxtImpl : TxtBase
    {
        static Android.Content.Context g_aContext;

        public static Android.Content.Context Context
        {
            set
            {
                if (value != null)
                    g_aContext = value;
            }
        }

        public static string Get(string sResName, string sDefault = null)
        {
            if ((g_aContext != null) && (!String.IsNullOrEmpty(sResName)))
            {
                try
                {
                    // GetIdentifier returns 0 for an unknown name; that case and any exception
                    // fall through to the defaults below.
                    int nID = g_aContext.Resources.GetIdentifier(sResName, "string", g_aContext.PackageName);

                    if (nID != 0)
                    {
                        string s = g_aContext.GetString(nID);

                        if (s != null)
                            return s;
                    }
                }
                catch (Exception)
                {
                }
            }

            // Without a context or a resource, sDefault is returned if given, else the resource
            // name itself, so the result is null only when sResName was null and no default was
            // given.
            if (sDefault != null)
                return sDefault;

            return sResName;
        }
    }
}
