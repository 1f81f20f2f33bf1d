// Replacement for the maker's Calbevia.DotNet.Extensions (not available): ForEach and the console helpers.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Calbevia.DotNet.Extensions
{
    public static class EnumerableExtensions
    {
        public static void ForEach<T>(this IEnumerable<T> aItems, Action<T> fnAction)
        {
            foreach (var oItem in aItems)
            {
                fnAction(oItem);
            }
        }
    }

    /// <summary>
    /// The console of a process that may have been started without one. On Windows a GUI-subsystem host attaches to its
    /// parent's console or allocates one; a Unix process always has its terminal, so nothing is redirected.
    /// </summary>
    public class ConsoleRedirection : IDisposable
    {
        public void Dispose()
        {
            Console.Out.Flush();
        }
    }

    public static class ConsoleExtensions
    {
        [DllImport("libc")]
        private static extern uint geteuid();

        public static ConsoleRedirection AttachOrAlloc()
        {
            return new ConsoleRedirection();
        }

        /// <summary>
        /// True when the process runs as root (Unix) or as an administrator (Windows)
        /// </summary>
        public static bool IsElevated()
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                return geteuid() == 0;
            }
            return new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
        }
    }
}
