/*
 * Writes diagnostic text to a local error file and sends errors and events to App Center. Every
 * text path ends in the three-argument Message, which appends one entry to the file and closes it
 * under a lock shared by all instances, and swallows write failures so they do not reach the
 * caller. Exception both writes locally and reports to Crashes, while SendToRemote reports only to
 * Analytics.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections.Generic;
// Microsoft
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;


namespace Quatetec.AppBase
{
    public class AppLogging
    {
        /// <summary>
        /// Static, so instances writing to the same file do not interleave their writes.
        /// </summary>
        static readonly object _locker = new object();

        //
        // A logging method: App.Logging.Exception(e, "Method");
        //
        public void Exception(Exception x, String sMethodName, Boolean bLogAsCrash = true)
        {
            // x.ToString() includes the exception's type, its message and its own stack trace.
            Message(string.Format("Exception in {0}:\n{1}", sMethodName, x.ToString()));

            if (bLogAsCrash)
            {
                String sStackTrace = "";
                // This trace is of the current call chain into Exception, not of where x was
                // thrown; it is sent as an extra property alongside x.
                StackTrace vCallStack = new StackTrace();
                sStackTrace = " " + vCallStack.ToString();

                Dictionary<string, string> vProperties = new Dictionary<string, string>()
                {
                    {"Method", sMethodName },
                    {"StackTrace", sStackTrace }
                };

                Crashes.TrackError(x, vProperties);
            }
        }

        public void Log(string sMessage)
        {
        }
        
        //
        // A logging method: App.Logging.Info("My message");
        //
        public void Info(string sMessage)
        {
            // m_bLogInfoMessages starts true and nothing in this class changes it, so Info always
            // writes.
            if ( m_bLogInfoMessages )
                Message( sMessage );
        }

        public void Message(string sMessage, Boolean bAddTimestamp, Boolean bAddNewLine)
        {
            lock (_locker)
            {
                try
                {
                    // AppendText creates the file if it is missing. With an empty directory, the
                    // bare file name resolves against the current working directory.
                    StreamWriter swLog = File.AppendText( m_sFileName );

                    string sLine = "";
                    if (bAddTimestamp)
                        sLine = Environment.TickCount.ToString() + " -- " + DateTime.Now.ToString() + " " + sMessage;
                    else
                        sLine = sMessage;

                    if (bAddNewLine)
                        swLog.WriteLine(sLine);
                    else
                        swLog.Write(sLine);

                    swLog.Close();
                }
                catch ( Exception ) {}
            }
        }

        public void Message(string sMessage)
        {
            Message(sMessage, true);
        }

        public void Message(string sMessage, Boolean bAddTimestamp)
        {
            Message(sMessage, bAddTimestamp, true);
        }

        public AppLogging(string sDirectoryPath, string sAppBaseName)
        {
            if ( sDirectoryPath == null )
                sDirectoryPath = "";
            if ( sDirectoryPath != "" && !Directory.Exists(sDirectoryPath) )
                Directory.CreateDirectory(sDirectoryPath);

            // For example, base name "MyApp" gives "<dir>/MyAppError.txt".
            m_sFileName = Path.Combine(sDirectoryPath, sAppBaseName + "Error.txt");
        }

        public void SendToRemote(string sMethodName, String sMessage, Dictionary<string, string> vProperties = null, Boolean fAddStackTrace = false)
        {
            if (vProperties == null)
                vProperties = new Dictionary<string, string>();

            // This overwrites any caller-supplied "Method" entry, and when the caller passes a
            // dictionary, that same object is modified.
            vProperties["Method"] = sMethodName;

            if (fAddStackTrace)
            {
                var vStackTrace      = new StackTrace();
                vProperties["StackTrace"] = vStackTrace.ToString();
            }

            Analytics.TrackEvent(sMessage, vProperties);
        }

        private String m_sFileName;
        private Boolean m_bLogInfoMessages = true;
    }
}
