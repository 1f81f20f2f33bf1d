// Replacement for the maker's Calbevia.DotNet.Logging (not available): ILog, LogManager, PerfLog and HexDump over NLog.
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;

namespace Calbevia.DotNet.Logging
{
    /// <summary>
    /// A named logger
    /// </summary>
    public interface ILog
    {
        bool IsDebugEnabled { get; }
        void Trace(string strFormat, params object[] aArgs);
        void Debug(string strFormat, params object[] aArgs);
        void Info(string strFormat, params object[] aArgs);
        void Warn(string strFormat, params object[] aArgs);
        void Warn(Exception oEx, string strMessage);
        void WarnException(string strMessage, Exception oEx);
        void Error(string strFormat, params object[] aArgs);
        void ErrorException(string strMessage, Exception oEx);
    }

    /// <summary>
    /// Creates the loggers
    /// </summary>
    public static class LogManager
    {
        public static ILog GetLogger(Type oType)
        {
            return new NLogLog(NLog.LogManager.GetLogger(oType.FullName));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ILog GetCurrentClassLogger()
        {
            return GetLogger(new StackFrame(1, false).GetMethod().DeclaringType);
        }

        private class NLogLog : ILog
        {
            private readonly NLog.Logger m_oLogger;

            public NLogLog(NLog.Logger oLogger)
            {
                m_oLogger = oLogger;
            }

            public bool IsDebugEnabled => m_oLogger.IsDebugEnabled;
            public void Trace(string strFormat, params object[] aArgs) => m_oLogger.Trace(strFormat, aArgs);
            public void Debug(string strFormat, params object[] aArgs) => m_oLogger.Debug(strFormat, aArgs);
            public void Info(string strFormat, params object[] aArgs) => m_oLogger.Info(strFormat, aArgs);
            public void Warn(string strFormat, params object[] aArgs) => m_oLogger.Warn(strFormat, aArgs);
            public void Warn(Exception oEx, string strMessage) => m_oLogger.Warn(oEx, strMessage);
            public void WarnException(string strMessage, Exception oEx) => m_oLogger.Warn(oEx, strMessage);
            public void Error(string strFormat, params object[] aArgs) => m_oLogger.Error(strFormat, aArgs);
            public void ErrorException(string strMessage, Exception oEx) => m_oLogger.Error(oEx, strMessage);
        }
    }

    /// <summary>
    /// Runs a call and logs how long it took
    /// </summary>
    public static class PerfLog
    {
        private static readonly ILog s_oLogger = LogManager.GetLogger(typeof(PerfLog));

        public static void Execute(string strName, ILog oLogger, Action fnCall)
        {
            Execute(strName, oLogger, () => { fnCall(); return true; });
        }

        public static T Execute<T>(string strName, Func<T> fnCall)
        {
            return Execute(strName, s_oLogger, fnCall);
        }

        public static T Execute<T>(string strName, ILog oLogger, Func<T> fnCall)
        {
            var oWatch = Stopwatch.StartNew();
            try
            {
                return fnCall();
            }
            finally
            {
                oLogger.Trace("{0} took {1} ms", strName, oWatch.ElapsedMilliseconds);
            }
        }

        public static async Task<T> ExecuteAsync<T>(string strName, Func<Task<T>> fnCall)
        {
            var oWatch = Stopwatch.StartNew();
            try
            {
                return await fnCall().ConfigureAwait(false);
            }
            finally
            {
                s_oLogger.Trace("{0} took {1} ms", strName, oWatch.ElapsedMilliseconds);
            }
        }
    }

    /// <summary>
    /// Formats bytes as a hex dump: offset, hex bytes and printable characters per line
    /// </summary>
    public static class HexDump
    {
        public static string Generate(byte[] abData, int nOffset, int nLength, int nBytesPerLine = 16)
        {
            var sb = new StringBuilder();
            if (abData == null)
            {
                return string.Empty;
            }
            int nEnd = Math.Min(abData.Length, nOffset + nLength);
            for (int nLine = nOffset; nLine < nEnd; nLine += nBytesPerLine)
            {
                sb.AppendFormat("{0:X8}  ", nLine - nOffset);
                var sbText = new StringBuilder();
                for (int i = 0; i < nBytesPerLine; i++)
                {
                    if (nLine + i < nEnd)
                    {
                        byte b = abData[nLine + i];
                        sb.AppendFormat("{0:X2} ", b);
                        sbText.Append(b >= 32 && b < 127 ? (char)b : '.');
                    }
                    else
                    {
                        sb.Append("   ");
                    }
                }
                sb.Append(' ').Append(sbText).AppendLine();
            }
            return sb.ToString();
        }
    }
}
