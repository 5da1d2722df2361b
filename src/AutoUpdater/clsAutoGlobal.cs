/*
 * Holds process-wide update settings in static fields and appends timestamped entries to text logs
 * in the startup folder. The two log classes differ only in file name: the exception overload
 * writes the method at the top of the exception's stack, the message and the stack trace, and the
 * string overload writes the message alone. File.AppendAllText creates a log on first use.
 */
using System;
using System.IO;

namespace AutoUpdater
{

    public static class clsAutoUpdateGlobal
    {
        /// <summary>
        /// Mutable statics shared by every caller in the process; the string fields stay null until
        /// assigned and CheckForUpdate starts false.
        /// </summary>
        public static string CposApi;
        public static string CposApiKey;
        public static string CurrentVersion;
        public static bool CheckForUpdate = false;
        /// <summary>
        /// These three start with fixed defaults and keep them until code assigns new values.
        /// </summary>
        public static string StoreCode = "PMBJK00001";
        public static int ExeId = 1;
        public static int DbId = 1;
    }

    public class WriteAutoUpdaterLog
    {
        /// <summary>
        /// Frame 0 of a StackTrace built from the exception is the method where it was thrown, so
        /// its name leads the entry, e.g. "&lt;time&gt; : Load :: message ==&gt; stack".
        /// </summary>
        public static void WriteLog(Exception ex)
        {
            System.Diagnostics.StackTrace stackTraceHelper = new System.Diagnostics.StackTrace(ex);
            string Exfilepath = System.Windows.Forms.Application.StartupPath + @"\AutoupdaterLog.txt";
            string ExfinalString = System.Environment.NewLine;
            // DateTime.Now.ToString uses the current culture's format, so timestamp layout depends
            // on the machine's settings.
            ExfinalString = ExfinalString + System.DateTime.Now.ToString() + " : ";
            if (stackTraceHelper.FrameCount > 0)
            {
                ExfinalString = ExfinalString + stackTraceHelper.GetFrame(0).GetMethod().Name + " :: ";
            }
            ExfinalString = ExfinalString + ex.Message + " ==> ";
            ExfinalString = ExfinalString + ex.StackTrace.ToString() + System.Environment.NewLine;
            System.IO.File.AppendAllText(Exfilepath, ExfinalString);
        }

        /// <summary>
        /// Each entry starts with a line break and, unlike the exception overload, ends without
        /// one.
        /// </summary>
        public static void WriteLog(string message)
        {
            string filepath = System.Windows.Forms.Application.StartupPath + @"\AutoupdaterLog.txt";
            string finalString = System.Environment.NewLine;
            finalString = finalString + System.DateTime.Now.ToString() + " : " + message;
            System.IO.File.AppendAllText(filepath, finalString);
        }
    }

    /// <summary>
    /// Same entry format as WriteAutoUpdaterLog, written to AutoDownloaderLog.txt instead.
    /// </summary>
    public class WriteAutoDownloaderLog
    {
        public static void WriteLog(Exception ex)
        {
            System.Diagnostics.StackTrace stackTraceHelper = new System.Diagnostics.StackTrace(ex);
            string Exfilepath = System.Windows.Forms.Application.StartupPath + @"\AutoDownloaderLog.txt";
            string ExfinalString = System.Environment.NewLine;
            ExfinalString = ExfinalString + System.DateTime.Now.ToString() + " : ";
            if (stackTraceHelper.FrameCount > 0)
            {
                ExfinalString = ExfinalString + stackTraceHelper.GetFrame(0).GetMethod().Name + " :: ";
            }
            ExfinalString = ExfinalString + ex.Message + " ==> ";
            ExfinalString = ExfinalString + ex.StackTrace.ToString() + System.Environment.NewLine;
            System.IO.File.AppendAllText(Exfilepath, ExfinalString);
        }

        public static void WriteLog(string message)
        {
            string filepath = System.Windows.Forms.Application.StartupPath + @"\AutoDownloaderLog.txt";
            string finalString = System.Environment.NewLine;
            finalString = finalString + System.DateTime.Now.ToString() + " : " + message;
            System.IO.File.AppendAllText(filepath, finalString);
        }
    }
}
