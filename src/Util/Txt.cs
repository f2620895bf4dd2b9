/*
 * MsgBoxImpl shares one Android context across itself, TxtImpl and OnlineStatusImpl and builds
 * alert dialogs with it; if SetContext has not run first, the dialog builder gets a null context.
 * Show overloads without a title use the stored caption and route to _ShowMessage, which adds a
 * Cancel button only for a nonzero button ID. Txt adds formatting and favourite-title helpers on
 * top of TxtImpl.Get.
 */
using System;
using System.IO;
using System.Resources;

namespace Quatetec.Util
{
	public class MsgBoxImpl
	{
		private static Android.Content.Context g_aContext;
		private static string g_sCaption;

		public static string Caption
		{
			get { return g_sCaption; }
		}

		public static void SetContext(Android.Content.Context aContext, string sCaption)
		{
			// A null context is ignored entirely, so the caption is not updated either.
			if(aContext != null)
			{
				g_aContext = aContext;
				TxtImpl.Context = aContext;
				OnlineStatusImpl.Context = aContext;
				g_sCaption = sCaption;
			}
		}

		public static void ShowError(string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null)
		{
			MsgBoxImpl.ShowError(MsgBoxImpl.Caption, sMessage, fnPositiveResultHandler, fnNegativeResultHandler);
		}

		public static void ShowError(string sTitle, string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null)
		{
			// Cancel appears only when a positive handler is given, so a plain error shows just
			// OK.
			_ShowMessage(sTitle, sMessage, Android.Resource.Drawable.IcDialogAlert, Android.Resource.String.Ok, fnPositiveResultHandler != null ? Android.Resource.String.Cancel : 0, fnPositiveResultHandler, fnNegativeResultHandler);
		}

		public static void ShowInfo(string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null, bool fHideCancel = false)
		{
			MsgBoxImpl.ShowInfo(MsgBoxImpl.Caption, sMessage, fnPositiveResultHandler, fnNegativeResultHandler, fHideCancel);
		}

		public static void ShowInfo(string sTitle, string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null, bool fHideCancel = false)
		{
			// fHideCancel suppresses Cancel even when a positive handler is given.
			_ShowMessage(sTitle, sMessage, Android.Resource.Drawable.IcDialogInfo, Android.Resource.String.Ok, (fnPositiveResultHandler != null && fHideCancel == false) ? Android.Resource.String.Cancel : 0, fnPositiveResultHandler, fnNegativeResultHandler);
		}

		public static void ShowWarning(string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null)
		{
			MsgBoxImpl.ShowWarning(MsgBoxImpl.Caption, sMessage, fnPositiveResultHandler, fnNegativeResultHandler);
		}

		public static void ShowWarning(string sTitle, string sMessage, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null)
		{
			// The negative handler is not passed on, so Cancel only closes the dialog.
			_ShowMessage(sTitle, sMessage, Android.Resource.Drawable.IcDialogAlert, Android.Resource.String.Ok, fnPositiveResultHandler != null ? Android.Resource.String.Cancel : 0, fnPositiveResultHandler, null);
		}

		private static void _ShowMessage(string sTitle, string sMessage, int nIconID, int nPositiveButtonID, int nNegativeButtonID, Action fnPositiveResultHandler = null, Action fnNegativeResultHandler = null)
		{
			Android.App.AlertDialog.Builder aBuilder = new Android.App.AlertDialog.Builder(g_aContext);

			aBuilder.SetTitle(sTitle);
			aBuilder.SetMessage(sMessage);
			aBuilder.SetIcon(nIconID);

			if (nPositiveButtonID != 0)
			{
				// Buttons without a handler get an empty delegate, so they still appear and close
				// the dialog.
				if (fnPositiveResultHandler != null)
					aBuilder.SetPositiveButton(nPositiveButtonID, delegate { fnPositiveResultHandler(); });
				else
					aBuilder.SetPositiveButton(nPositiveButtonID, delegate { });
			}

			if (nNegativeButtonID != 0)
			{
				if (fnNegativeResultHandler != null)
					aBuilder.SetNegativeButton(nNegativeButtonID, delegate { fnNegativeResultHandler(); });
				else
					aBuilder.SetNegativeButton(nNegativeButtonID, delegate { });
			}

			aBuilder.Create().Show();
		}
	}

	public class Txt : TxtImpl
	{
		public static string Format(string sResName, params object[] vaParams)
		{
			// When the resource is missing, TxtImpl.Get returns the name itself, which then
			// becomes the format string.
			return String.Format(TxtImpl.Get(sResName, null), vaParams);
		}

		public static string GetFavTitle(string s)
		{
			// Both prefixes are 11 characters long, so Substring(11) removes either one before the
			// localised prefix is put in front.
			if (s.StartsWith("-#FAVENT#-_") || s.StartsWith("-#FAVCAT#-_"))
				s = TxtImpl.Get("FolderTableView_Favorite_Prefix", null) + s.Substring(11);

			return s;
		}
	}
}
