/*
 * Wraps a directory so its path, existence and files can be read through virtual members, with
 * each file wrapped as a LogFile.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VideoOS.ACMServer.TrayController.LogWindow
{
    public class LogDirectory
    {
        private readonly DirectoryInfo DirectoryInfo;

        public virtual string FullName { get { return DirectoryInfo.FullName; } }

        public virtual bool Exists { get { return Directory.Exists(FullName); } }

        /// <summary>
        /// Enumerates lazily and afresh on every use, and returns every file, not only .log ones.
        /// </summary>
        public virtual IEnumerable<LogFile> Files { get { return DirectoryInfo.EnumerateFiles().Select(f => new LogFile(f)); } }

        protected LogDirectory() { }

        public LogDirectory(DirectoryInfo directoryInfo)
        {
            DirectoryInfo = directoryInfo;
        }
    }
}
