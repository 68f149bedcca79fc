/*
 * Passes DbUp's upgrade log to a BackgroundWorker as progress reports, so each message reaches the
 * UI thread through ProgressChanged. Errors, information and warnings are forwarded, and trace and
 * debug output is dropped.
 */
using System;
using System.ComponentModel;
using DbUp.Engine.Output;

namespace WartungsModul
{
    class DBUpdateLog
         : IUpgradeLog
    {
        readonly BackgroundWorker backgroundWorker;

        public DBUpdateLog(BackgroundWorker backgroundWorker)
        {
            this.backgroundWorker = backgroundWorker;
        }
        public void LogError(string format, params object[] args)
        {
            // The percentage is always 0, and only the formatted string in UserState carries
            // information. ReportProgress throws unless WorkerReportsProgress was set on the
            // worker.
            backgroundWorker.ReportProgress(0, string.Format(format, args));
        }

        public void LogError(Exception ex, string format, params object[] args)
        {
            // Only the exception message is appended, not its stack trace.
            backgroundWorker.ReportProgress(0, string.Format(format, args) + "\n" + ex.Message);
        }

        public void LogInformation(string format, params object[] args)
        {
            backgroundWorker.ReportProgress(0, string.Format(format, args));
        }

        public void LogWarning(string format, params object[] args)
        {
            backgroundWorker.ReportProgress(0, string.Format(format, args));
        }

        public void LogTrace(string format, params object[] args)
        {
        }

        public void LogDebug(string format, params object[] args)
        {
        }
    }
}
