/*
 * Shows a live tail of one log file in the preview window. StartLogFetching reads the file once,
 * then starts a one-second DispatcherTimer whose ticks read it again through LogHelper, which
 * resumes at its saved byte offset and keeps at most 100 lines. Logs and the title are bound and
 * refreshed through PropertyChanged. A missing file, or no matching log, closes the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Windows.Threading;

namespace VideoOS.ACMServer.TrayController.LogWindow
{
    public class PreviewLogsViewModel: ViewModelBase
    {
        private PreviewLogsWindow PreviewLogsWindow;

        private string FilePath;
        private bool Disposed;
        private DispatcherTimer Timer;
        private LogDirectory Directory;
        private LogHelper LogHelper;
        /// <summary>
        /// Replaced by each merge result from LogHelper, which trims it to the newest 100 lines.
        /// </summary>
        private List<string> LogLines = new List<string>();

        public PreviewLogsViewModel(LogDirectory directory, PreviewLogsWindow previewLogsWindow)
        {
            Directory = directory;
            PreviewLogsWindow = previewLogsWindow;

            LogHelper = new LogHelper(directory);

            CloseCommand = new DelegateCommand(_ =>
            {
                Close();
            });

        }

        public string Logs
        {
            get {
                // Rebuilt on every read, so bindings see the list as it stood when "Logs" was
                // raised.
                return string.Join(Environment.NewLine, LogLines);
            }
        }

        public string PreviewLogsWindowTitle
        {
            get
            {
                return string.Format(CultureInfo.CurrentCulture, "Preview File {0}", Path.GetFileName(FilePath));
            }
        }

        public DelegateCommand CloseCommand { get; private set; }
     
        #region Public methods
        /// <summary>
        /// Close stops Timer, so this must run first. The direct TargetFileChanged call fills the
        /// view without waiting a second for the first tick.
        /// </summary>
        public void StartLogFetching(string path)
        {
            Timer = new DispatcherTimer();
            Timer.Interval = TimeSpan.FromSeconds(1);
            Timer.Tick += TimerCallback;
            FilePath = path;
            OnPropertyChanged("PreviewLogsWindowTitle");
            TargetFileChanged();
            Timer.Start();
        }

        /// <summary>
        /// Picks the newest log named C or MIP plus a date that matches its creation date. It then
        /// clears the lines and sets LogHelper's offset to zero. Nothing is read here; the next
        /// tick reads the last 20480 bytes at most.
        /// </summary>
        public void UpdateData()
        {
            var logFile = LogHelper.GetLastModifiedLogFile();
            if (logFile == null)
            {
                Close();
                return;
            }
            FilePath = logFile.FullName;
            OnPropertyChanged("PreviewLogsWindowTitle");
            LogLines = new List<string>();
            LogHelper.Reset();
            PreviewLogsWindow.scrollViewer.ScrollToBottom();
        }

        public void OpenLogFolder()
        {
            using (Process.Start(Directory.FullName))
            {
            }
        }

        /// <summary>
        /// On each call a vanished file closes the window; otherwise only bytes appended since the
        /// last read are parsed.
        /// </summary>
        public void TargetFileChanged()
        {
            if(!File.Exists(FilePath))
            {
                Close();
                return;
            }

            LogLines = LogHelper.UpdateLogLines(LogLines, FilePath);
            OnPropertyChanged("Logs");
        }

        public void OpenLogFile()
        {
            using (Process.Start(FilePath))
            {
            }
        }

        /// <summary>
        /// Closing the window runs its OnClosing, which disposes this view model.
        /// </summary>
        public void Close()
        {
            Timer.Stop();
            PreviewLogsWindow.Close();
        }

        public void TimerCallback(Object sender, EventArgs eventArgs)
        {
            TargetFileChanged();
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Unhooking the tick handler stops further reads into the cleared state; the Disposed flag
        /// makes repeat calls do nothing.
        /// </summary>
        public override void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                LogLines.Clear();
                LogLines = null;

                CloseCommand = null;
    
                if (Timer != null)
                {
                    Timer.Stop();
                    Timer.Tick -= TimerCallback;
                }

                LogHelper.Dispose();
                LogHelper = null;
                                
                Disposed = true;
            }
        }
        #endregion
    }
}
