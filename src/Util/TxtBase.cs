/*
 * Loads a text ResourceManager and a caption from the executing assembly once, in the static
 * constructor, and parses integers with a fallback.
 */
using System.Reflection;
using System.Resources;

namespace Quatetec.Util
{
	public class TxtBase
	{
		private static ResourceManager g_aTextResource;
		private static string g_sCaption;

		static TxtBase()
		{
			Assembly aAssembly = Assembly.GetExecutingAssembly();
			g_aTextResource = new ResourceManager("Subsembly.Text", aAssembly);
			g_sCaption = aAssembly.GetName().Name;
		}

		public static int TryParseInt32(string s, int nDefault)
		{
			// Null, empty or unparsable input, including values outside int range, returns
			// nDefault.
			if (s != null && s != "")
			{
				try
				{
					nDefault = int.Parse(s);
				}
				catch
				{
				}
			}

			return nDefault;
		}
	}
}
