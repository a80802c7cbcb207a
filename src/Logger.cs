/*
 * Writes prefixed log messages to the trace listeners and, when file logging is on, appends them
 * with a timestamp to a log file under the product home. init must run first: it adds a console
 * trace listener, records the application path shown in each message, and creates the log file.
 * Error and Info go to both outputs, while Debug goes only to the file.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace ZenreLor.ServletExec
{
    public class Logger
    {
        private static string appPath = "?";
        private static bool logToFile = false;
        private static string logPath;

        public Logger()
        {
        }
        public static void init(string webAppPath)
        {
            System.Diagnostics.Debug.Listeners.Add(
                new TextWriterTraceListener(Console.Out)
                );

            appPath = webAppPath;
            if (logToFile)
            {
                // The file name is the product name with spaces replaced by underscores plus
                // _Adapter.log; an empty file is created if none exists.
                logPath = WebAdapterProperties.getProductHome() + "\\logs\\" +
                    Handler.PRODUCT_NAME.Replace(" ", "_") + "_Adapter.log";

                if (!File.Exists(logPath))
                {
                    File.CreateText(logPath).Close();
                }
            }
        }

        public static void Error(String s)
        {
            String msg = Handler.DEBUG_MSG_PREFIX + ": ERROR(" + appPath + ") - " + s;
            Trace.WriteLine(msg);
            WriteToLog(msg);
        }

        public static void Info(String s)
        {
            String msg = Handler.DEBUG_MSG_PREFIX + ": INFO(" + appPath + ") - " + s;
            Trace.WriteLine(msg);
            WriteToLog(msg);
        }

        public static void Debug(String s)
        {
            String msg = Handler.DEBUG_MSG_PREFIX + ": DEBUG(" + appPath + ") - " + s;
            WriteToLog(msg);
        }

        /// <summary>
        /// Locking on the path string makes appends from different threads run one at a time; each
        /// message opens, writes and closes the file.
        /// </summary>
        private static void WriteToLog(String s)
        {
            if (logToFile)
            {
                lock (logPath)
                {
                    StreamWriter sw;
                    sw = File.AppendText(logPath);
                    sw.WriteLine("[" + DateTime.Now.ToShortDateString() + " " + DateTime.Now.ToLongTimeString() + "] " + s);
                    sw.Flush();
                    sw.Close();
                }
            }
        }

    }
}
