/*
 * Appends timestamped lines to a log file whose name is rebuilt from the current time on every
 * write, so the file changes whenever the formatted date does. Nothing is written until SetLogFile
 * has set a directory. One lock covers both the settings and the writing, so a line never goes to
 * a half-changed name. Write failures are swallowed, while SetLogFile hands its own failure back
 * to the caller.
 */
using System;
using System.IO;

namespace brideTor
{
    /// <summary>
    /// Einfaches Protokoll in eine Datei je Programmstart
    /// (&lt;Datenverzeichnis&gt;\Log\&lt;Computer&gt;\&lt;Modul&gt;\&lt;Datum&gt;&lt;postfix&gt;.log).
    /// Ohne SetLogFile wird nichts geschrieben.
    /// </summary>
    public static class SimpleLog
    {
        /// <summary>
        /// The order matters: a message is written only when its severity is not below minSeverity,
        /// so Warning drops Info but keeps Error and Exception.
        /// </summary>
        public enum Severity { Info, Warning, Error, Exception }

        /// <summary>
        /// Guards every static field and each append, so lines from parallel callers are written
        /// one after another.
        /// </summary>
        private static readonly object sperre = new object();
        private static string logDir;
        private static string prefix = "";
        private static string postfix = "";
        private static string extension = "log";
        private static string dateFormat = "yyyy_MM_dd";
        private static Severity minSeverity = Severity.Info;

        /// <summary>
        /// Setzt nur die angegebenen Werte; gibt den Fehler zurueck, wenn die Datei nicht geschrieben werden kann.
        /// </summary>
        public static Exception SetLogFile(string logDir = null, string prefix = null, string postfix = null, string extension = null,
            string dateFormat = null, Severity? minSeverity = null, bool? startExplicitly = null, bool check = true)
        {
            lock (sperre)
            {
                // A null argument keeps the previous value, so later calls can change one setting
                // without repeating the others.
                SimpleLog.logDir = logDir ?? SimpleLog.logDir;
                SimpleLog.prefix = prefix ?? SimpleLog.prefix;
                SimpleLog.postfix = postfix ?? SimpleLog.postfix;
                SimpleLog.extension = extension ?? SimpleLog.extension;
                SimpleLog.dateFormat = dateFormat ?? SimpleLog.dateFormat;
                SimpleLog.minSeverity = minSeverity ?? SimpleLog.minSeverity;
                // The check creates the directory and appends an empty string, which creates the
                // current file without adding content; with check false, a bad directory only
                // shows later as lost lines.
                if (check && SimpleLog.logDir != null)
                {
                    try
                    {
                        Directory.CreateDirectory(SimpleLog.logDir);
                        File.AppendAllText(FileName, "");
                    }
                    catch (Exception ex)
                    {
                        return ex;
                    }
                }
                return null;
            }
        }

        private static string FileName
        {
            // Example: empty prefix, dateFormat yyyy_MM_dd, postfix _A and extension log give
            // logDir\<date as yyyy_MM_dd>_A.log.
            get { return Path.Combine(logDir, prefix + DateTime.Now.ToString(dateFormat) + postfix + "." + extension); }
        }

        public static void Info(string message, bool useBackgroundTask = true, int framesToSkip = 0)
        {
            Schreibe(Severity.Info, message);
        }

        public static void Warning(string message, bool useBackgroundTask = true, int framesToSkip = 0)
        {
            Schreibe(Severity.Warning, message);
        }

        public static void Error(string message, bool useBackgroundTask = true, int framesToSkip = 0)
        {
            Schreibe(Severity.Error, message);
        }

        public static void Log(Exception ex, bool useBackgroundTask = true, int framesToSkip = 0)
        {
            Schreibe(Severity.Exception, ex?.ToString());
        }

        private static void Schreibe(Severity severity, string message)
        {
            lock (sperre)
            {
                if (logDir == null || severity < minSeverity)
                {
                    return;
                }
                try
                {
                    Directory.CreateDirectory(logDir);
                    // The directory is created again on each write, so a deleted log folder comes
                    // back; a line is the time with milliseconds, the severity in brackets, then
                    // the message.
                    File.AppendAllText(FileName, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + severity + "] " + message + Environment.NewLine);
                }
                catch
                {
                    // ein Protokollfehler darf das Programm nicht beenden
                }
            }
        }
    }
}
