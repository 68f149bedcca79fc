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
        public void WriteError(string format, params object[] args)
        {
            backgroundWorker.ReportProgress(0, string.Format(format, args));
        }

        public void WriteInformation(string format, params object[] args)
        {
            backgroundWorker.ReportProgress(0, string.Format(format, args));
        }

        public void WriteWarning(string format, params object[] args)
        {
            backgroundWorker.ReportProgress(0, string.Format(format, args));
        }
    }
}
