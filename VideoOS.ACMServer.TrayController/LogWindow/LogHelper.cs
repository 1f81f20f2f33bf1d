using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace VideoOS.ACMServer.TrayController.LogWindow
{
    /// <summary>
    /// Tails a log directory for the tray log window. The stream is opened per call, so only the
    /// read offset is kept between calls.
    /// </summary>
    internal class LogHelper : IDisposable
    {
        /// <summary>
        /// Cap on how many unread bytes one call reads. A larger backlog is skipped, keeping only
        /// its last 20480 bytes.
        /// </summary>
        private const int MaxBytes = 20480;
        private int MaxNumLines = 100;

        private bool IsDisposed;
        private long PrevSeekPosition;
        private LogDirectory LogDir;

        public LogHelper(LogDirectory directory)
        {   
            LogDir = directory;
        }

        /// <summary>
        /// The next read starts from offset 0, so it still loads at most the last MaxBytes of the
        /// file.
        /// </summary>
        public void Reset()
        {
            PrevSeekPosition = 0;
        }

        public LogFile GetLastModifiedLogFile()
        {
            if (!LogDir.Exists)
            {
                return null;
            }

            if (!LogDir.Files.Any())
            {
                return null;
            }
            
            // Keeps only names like "C2024-01-31.log" or "MIP…" with the same date pattern, and
            // only where that date equals the file's creation date. The newest such date wins, or
            // null when none match.
            return LogDir.Files
                .Where(f => f.Extension == ".log")
                .Select(f => new { File = f, Match = Regex.Match(f.Name, @"^(C|MIP)(\d{1,4}-(0[1-9]|1[012])-(0[1-9]|[12][0-9]|3[01]))\.log$") })
                .Where(x => x.Match.Success)
                .Select(x => new { File = x.File, Date = Convert.ToDateTime(x.Match.Groups[2].Value,CultureInfo.InvariantCulture).Date })
                .Where(y => y.Date == y.File.CreationTime.Date)
                .OrderByDescending(y => y.Date)
                .Select(y => y.File)
                .FirstOrDefault();
        }

        public bool  ParseLogFileForSuccessLine()
        {
            LogFile logFile = GetLastModifiedLogFile();
            if (logFile == null)
            {
                return false;
            }

            FileStream fs = null;
            bool ret = false;
            try
            {
                fs = new FileStream(logFile.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                int lines = 0;
                long position = -1;

                /*
                 * The server writes a success message to the log file once its startup has completed.
                 * The method is to get last ten lines from log file, if successful message can be found, then it is started successfully.
                 * */
                while (lines < 10 && -position <= fs.Length)
                {
                    fs.Seek(position, SeekOrigin.End);
                    if (fs.ReadByte() == 0x0A)
                    {
                        lines += 1;
                    }
                    position--;
                }
                // If the file has fewer newlines, position ends at -(Length + 1); for a 50-byte
                // file that is -51, clamped to -50, the file start.
                fs.Seek(Math.Max(position, -fs.Length), SeekOrigin.End);

                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    //release file lock explicitly
                    fs = null;

                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        var match = Regex.Match(line, "Event Server startup sequence completed");
                        if (match.Success)
                        {
                            ret = true;
                            break;
                        }
                    }
                }
            }
            finally
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
            }

            return ret;
        }

        // Record position of file to ensure that we only read amount of bytes appended to file since last callback
        public List<string> UpdateLogLines (List<string> logLines, string filePath)
        {
            List<string> newLogLines = GetLatestLogLines(filePath);
            return CombineLogLines(logLines, newLogLines);
        }

        // Read and add lines to list
        public List<string> GetLatestLogLines(string filePath)
        {
            List<string> newLogLines = new List<string>();
            FileStream fs = null;
            try
            {
                fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

                //This avoids initial preview with massive number of logs.
                if(fs.Length - PrevSeekPosition > MaxBytes)
                {
                    PrevSeekPosition = fs.Length - MaxBytes;
                }

                PrevSeekPosition = fs.Seek(PrevSeekPosition, SeekOrigin.Begin);
                using (StreamReader sr = new StreamReader(fs, Encoding.UTF8))
                {
                    //release file lock explicitly
                    fs = null;

                    String line;
                    while ((line = sr.ReadLine()) != null)
                    {
                        newLogLines.Add(line);
                    }

                    //recalculate seek position according to StreamReader position
                    //This is a workaround, because sr.BaseStream.Position does not report exact position of current line.
                    int charPos = (int)sr.GetType().InvokeMember("charPos", BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, sr, null, CultureInfo.InvariantCulture);
                    int charLen = (int)sr.GetType().InvokeMember("charLen", BindingFlags.DeclaredOnly | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.GetField, null, sr, null, CultureInfo.InvariantCulture);
                    PrevSeekPosition = sr.BaseStream.Position - charLen + charPos;
                }
            }
            finally
            {
                if (fs != null)
                {
                    fs.Dispose();
                }
            }

            return newLogLines;
        }
        /// <summary>
        /// Both lists may be changed in place. The result holds at most MaxNumLines lines, oldest
        /// dropped first. An empty newLogLines returns logLines unchanged.
        /// </summary>
        public  List<string> CombineLogLines(List<string> logLines, List<string> newLogLines)
        {
            if (newLogLines.Count > 0)
            {
                // If new lines greater than max buffer just set log lines to latest lines
                if (newLogLines.Count() >= MaxNumLines)
                {
                    newLogLines.RemoveRange(0, newLogLines.Count() - MaxNumLines);
                    return newLogLines.ToList();
                }
                // If adding new lines to existing would be greater than max allowed: delete extra lines front of list
                int numLines = newLogLines.Count() + logLines.Count();
                // For example, 80 existing and 30 new lines make 110, so the 10 oldest existing
                // lines are removed.
                if (numLines > MaxNumLines)
                {
                    logLines.RemoveRange(0, numLines - MaxNumLines);
                }

                logLines.AddRange(newLogLines);
            }
            return logLines;
        }

        /// <summary>
        /// Only sets the flag. No field holds a stream between calls.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (IsDisposed)
            {
                return;
            }

            if (disposing)
            {
                IsDisposed = true;
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
