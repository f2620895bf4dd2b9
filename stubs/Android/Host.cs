// Stand-in for the Android device and OS that host the app: whoever plays the host (the example, a
// test) says here where the app's folders and string resources are, launches activities and waits
// for the UI thread. Not part of the Android API.
using System;
using System.Collections.Generic;
using System.Threading;

namespace Android
{
	public static class Host
	{
		/// <summary>The app's documents folder: what Context.GetExternalFilesDir(null) returns.</summary>
		public static string DocumentsFolder;

		/// <summary>The app's packaged assets (Context.Assets.Open reads from here).</summary>
		public static string AssetsFolder;

		/// <summary>The app's string resources, a Resources/values/Strings.xml file.</summary>
		public static string StringsXml;

		public static string PackageName = "quatetec.security";

		/// <summary>
		/// Creates the activity and queues its OnCreate(null) on the UI thread, as the device does
		/// when it starts the app. Returns at once; WaitUntilIdle waits for OnCreate and what it posts.
		/// </summary>
		public static T Launch<T>() where T : Android.App.Activity, new()
		{
			T aActivity = new T();
			aActivity.RunOnUiThread(delegate { aActivity.PerformCreate(null); });
			return aActivity;
		}

		/// <summary>
		/// Blocks until the UI thread has run every queued action and nothing else is queued.
		/// Rethrows the first exception an action threw since the last call.
		/// </summary>
		public static void WaitUntilIdle()
		{
			lock (g_aLock)
			{
				while (g_vQueue.Count > 0 || g_fBusy)
					Monitor.Wait(g_aLock);
				if (g_aError != null)
				{
					Exception x = g_aError;
					g_aError = null;
					throw new AggregateException("An action on the UI thread failed.", x);
				}
			}
		}

		internal static string PreferencesFolder
		{
			get { return System.IO.Path.Combine(DocumentsFolder, "shared_prefs"); }
		}

		// The UI thread: one thread, one action at a time, in the order posted. An action posted
		// from the UI thread itself runs at once, as on Android.
		internal static void RunOnUiThread(Action action)
		{
			if (Thread.CurrentThread == g_aUiThread)
			{
				action();
				return;
			}
			lock (g_aLock)
			{
				if (g_aUiThread == null)
				{
					g_aUiThread = new Thread(_UiLoop) { IsBackground = true, Name = "UI thread" };
					g_aUiThread.Start();
				}
				g_vQueue.Enqueue(action);
				Monitor.PulseAll(g_aLock);
			}
		}

		private static void _UiLoop()
		{
			while (true)
			{
				Action action;
				lock (g_aLock)
				{
					while (g_vQueue.Count == 0)
						Monitor.Wait(g_aLock);
					action = g_vQueue.Dequeue();
					g_fBusy = true;
				}
				try { action(); }
				catch (Exception x)
				{
					lock (g_aLock)
					{
						if (g_aError == null)
							g_aError = x;
					}
				}
				lock (g_aLock)
				{
					g_fBusy = false;
					Monitor.PulseAll(g_aLock);
				}
			}
		}

		private static readonly object g_aLock = new object();
		private static readonly Queue<Action> g_vQueue = new Queue<Action>();
		private static Thread g_aUiThread;
		private static bool g_fBusy;
		private static Exception g_aError;
	}
}
