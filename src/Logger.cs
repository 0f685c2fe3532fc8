/*
 * Appends one line per call to strLogFile in the local application data folder. Each line holds a
 * yyyy-MM-dd HH:mm:ss,fff timestamp, the level and the message, plus the exception's type name and
 * message when one is given.
 */
using System;
using System.IO;

namespace Logger
{
    /* журнал программы: строки с временем и уровнем дописываются в файл, который показывает LogInfo */
    public static class Log
    {
        public static readonly string strLogFile = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "VBroadcaster", "Broadcaster.log");

        /// <summary>
        /// Serialises writes from different threads of this process, so lines do not interleave.
        /// </summary>
        private static readonly object lockFile = new object();

        public static void Debug(string strMessage, Exception ex = null)
        {
            Write("DEBUG", strMessage, ex);
        }

        public static void Info(string strMessage, Exception ex = null)
        {
            Write("INFO", strMessage, ex);
        }

        public static void Warn(string strMessage, Exception ex = null)
        {
            Write("WARN", strMessage, ex);
        }

        public static void Error(string strMessage, Exception ex = null)
        {
            Write("ERROR", strMessage, ex);
        }

        public static void Fatal(object message)
        {
            // Convert.ToString turns a null message into an empty string.
            Write("FATAL", Convert.ToString(message), null);
        }

        private static void Write(string strLevel, string strMessage, Exception ex)
        {
            string strLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss,fff") + " " + strLevel + " " + strMessage;
            if (ex != null)
                strLine += " " + ex.GetType().Name + ": " + ex.Message;
            lock (lockFile)
            {
                // The folder is created on every write, so logging still works if it is deleted
                // while the program runs.
                Directory.CreateDirectory(Path.GetDirectoryName(strLogFile));
                File.AppendAllText(strLogFile, strLine + Environment.NewLine);
            }
        }
    }
}
