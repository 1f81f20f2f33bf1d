/*
 * A read-only view of one file's name, full path, extension and creation time, wrapping a
 * FileInfo.
 */
using System;
using System.IO;

namespace VideoOS.ACMServer.TrayController.LogWindow
{
    public class LogFile
    {
        private readonly FileInfo FileInfo;
        public virtual string Name { get { return FileInfo.Name; } }

        public virtual string FullName { get { return FileInfo.FullName; } }

        public virtual string Extension { get { return FileInfo.Extension; } }

        public virtual DateTime CreationTime { get { return FileInfo.CreationTime; } }

        /// <summary>
        /// Leaves FileInfo null, so a subclass built this way must override every member it uses.
        /// </summary>
        protected LogFile() { }

        public LogFile(FileInfo fileInfo) { FileInfo = fileInfo; }
    }
}
