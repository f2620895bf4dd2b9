// Stand-in for Android.App (Activity, AlertDialog) and Android.OS.Bundle of the Android runtime for
// C#: only the members the project calls. The stand-in's screen is standard output.
using System;
using Android.Content;

namespace Android.App
{
	public class Activity : Context
	{
		/// <summary>Called on the UI thread when Host.Launch starts the activity.</summary>
		protected virtual void OnCreate(Android.OS.Bundle savedInstanceState)
		{
		}

		/// <summary>Runs the action on the one UI thread, after those posted before it.</summary>
		public void RunOnUiThread(Action action)
		{
			Host.RunOnUiThread(action);
		}

		internal void PerformCreate(Android.OS.Bundle savedInstanceState)
		{
			OnCreate(savedInstanceState);
		}
	}

	public class AlertDialog
	{
		private AlertDialog(string sTitle, string sMessage)
		{
			m_sTitle = sTitle;
			m_sMessage = sMessage;
		}

		/// <summary>Shows the dialog: its title and message go to standard output.</summary>
		public void Show()
		{
			Console.WriteLine("[" + m_sTitle + "] " + m_sMessage);
		}

		public class Builder
		{
			public Builder(Context context)
			{
			}

			public Builder SetTitle(string title) { m_sTitle = title; return this; }

			public Builder SetMessage(string message) { m_sMessage = message; return this; }

			public Builder SetIcon(int iconId) { return this; }

			public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler) { return this; }

			public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler) { return this; }

			public AlertDialog Create() { return new AlertDialog(m_sTitle, m_sMessage); }

			private string m_sTitle;
			private string m_sMessage;
		}

		private readonly string m_sTitle;
		private readonly string m_sMessage;
	}
}

namespace Android.OS
{
	public class Bundle
	{
	}
}
