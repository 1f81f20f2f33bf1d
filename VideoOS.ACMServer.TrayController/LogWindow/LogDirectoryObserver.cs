/*
 * Tracks the latest log file that LogHelper reports for one directory and raises events when
 * availability or the tracked file changes. The constructor creates the directory if it is missing
 * and runs one check, so the state is valid before StartObserving attaches a FileSystemWatcher.
 * Each Created or Deleted notification runs the same check again. Dispose stops the watcher and
 * disposes the helper.
 */
using System;
using System.IO;

namespace VideoOS.ACMServer.TrayController.LogWindow
{
    class LogDirectoryObserver : IDisposable
    {
        private FileSystemWatcher FileSystemWatcher;
        private LogHelper LogHelper;
        private LogDirectory Directory;
        private bool Disposed;
        private bool LogFileAvailable;
        private LogFile LogFile;
        /// <summary>
        /// Starting each event with an empty delegate lets it be raised without a null check.
        /// </summary>
        public event EventHandler LogAvailabilityChanged = delegate { };
        public event EventHandler NewLogFileAvailable = delegate { };

        public LogDirectoryObserver(LogDirectory directory)
        {
            Directory = directory;
            LogHelper = new LogHelper(Directory);
            if (!System.IO.Directory.Exists(Directory.FullName)) System.IO.Directory.CreateDirectory(Directory.FullName);
            TargetDirectoryModified(null, null);
        }

        public bool IsLogFileAvailable
        {
            get { return LogFileAvailable; }
            // Raises LogAvailabilityChanged only on a real change, so repeated checks with the
            // same result stay silent.
            private set
            {
                if (value != LogFileAvailable)
                {
                    LogFileAvailable = value;
                    LogAvailabilityChanged(this, EventArgs.Empty);
                }
            }
        }

        public void StartObserving()
        {
            FileSystemWatcher = new FileSystemWatcher();
            FileSystemWatcher.IncludeSubdirectories = false;
            FileSystemWatcher.Path = Directory.FullName;
            // Only creations and deletions of top-level *.log files trigger a check; writes and
            // renames do not. The watcher raises its events on thread-pool threads, so subscribers
            // may be called off the UI thread.
            FileSystemWatcher.Filter = "*.log";
            FileSystemWatcher.Created += TargetDirectoryModified;
            FileSystemWatcher.Deleted += TargetDirectoryModified;
            FileSystemWatcher.EnableRaisingEvents = true;
        }

        public void StopObserving()
        {
            if (FileSystemWatcher != null && FileSystemWatcher.EnableRaisingEvents)
            {
                FileSystemWatcher.Created -= TargetDirectoryModified;
                FileSystemWatcher.Deleted -= TargetDirectoryModified;
                FileSystemWatcher.EnableRaisingEvents = false;
            }
        }

        public void TargetDirectoryModified(object sender, FileSystemEventArgs e)
        {
            LogFile lastModifiedlogFile = LogHelper.GetLastModifiedLogFile();
            IsLogFileAvailable = (lastModifiedlogFile != null);
            CheckLogFile(lastModifiedlogFile);
        }

        private void CheckLogFile(LogFile logFile)
        {
            // Fires when the tracked file changes between null and a file, or when both are set
            // and their names differ; a different instance with the same name fires nothing. The
            // third clause runs only when both are non-null, because mixed nulls match an earlier
            // clause and two nulls compare equal.
            if ((LogFile != null && logFile == null) || (LogFile == null && logFile != null) || (LogFile != logFile && LogFile.Name != logFile.Name))
            {
                LogFile = logFile;
                NewLogFileAvailable(this, EventArgs.Empty);
            }
        }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed) return;
            if (disposing)
            {
                StopObserving();
                LogHelper.Dispose();
                LogHelper = null;
                FileSystemWatcher?.Dispose();
                FileSystemWatcher = null;
                Disposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
