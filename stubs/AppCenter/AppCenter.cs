// Stand-in for Microsoft.AppCenter (Analytics, Crashes), the analytics/crash service, which NuGet
// does not serve here: it keeps what it is handed and sends nothing.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Analytics
{
	public static class Analytics
	{
		public static readonly List<(string name, IDictionary<string, string> properties)> Events = new List<(string, IDictionary<string, string>)>();

		public static void TrackEvent(string name, IDictionary<string, string> properties = null)
		{
			lock (Events)
				Events.Add((name, properties));
		}
	}
}

namespace Microsoft.AppCenter.Crashes
{
	public static class Crashes
	{
		public static readonly List<(Exception exception, IDictionary<string, string> properties)> Errors = new List<(Exception, IDictionary<string, string>)>();

		public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
		{
			lock (Errors)
				Errors.Add((exception, properties));
		}
	}
}
