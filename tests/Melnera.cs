/*
 * Starts the host executable under Mono, either as the current user or, through setpriv, as an
 * unprivileged user, and returns everything the process wrote to standard output. Both paths go
 * through Start, which sends one empty line, reads the output until the process closes it and
 * fails the test if the process is still running after two minutes. Test parallelization is turned
 * off because the tests share the host folder and its files.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calbevia.Tests
{
    /// <summary>
    /// Runs melnera.exe under Mono as its users do
    /// </summary>
    internal static class Melnera
    {
        /// <summary>
        /// The host's machine-wide data folder, where the tests delete and inspect the settings,
        /// hardware id and service module files.
        /// </summary>
        public static string HostFolder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VideoOS", "ServiceHost");

        /// <summary>
        /// The executable is expected beside the test assembly.
        /// </summary>
        public static string Exe => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "melnera.exe");

        public static string Run(string strArguments, params (string Name, string Value)[] aEnvironment)
        {
            // The path is quoted so that a base directory containing spaces stays one argument to
            // mono.
            return Start("mono", $"\"{Exe}\" {strArguments}", aEnvironment);
        }

        /// <summary>
        /// Runs melnera.exe as the user nobody, who may still read and write every file as root does
        /// </summary>
        public static string RunUnelevated(string strArguments)
        {
            // setpriv sets the real and effective user and group to 65534 and drops supplementary
            // groups. It keeps dac_override as an inheritable and ambient capability, so it
            // survives the exec of mono, and file access works while the host's elevation check
            // fails.
            return Start("setpriv", $"--reuid=65534 --regid=65534 --clear-groups --inh-caps=+dac_override --ambient-caps=+dac_override mono \"{Exe}\" {strArguments}");
        }

        private static string Start(string strFile, string strArguments, params (string Name, string Value)[] aEnvironment)
        {
            // UseShellExecute must be false for the streams to be redirected and for the
            // environment variables below to be passed.
            var oStart = new ProcessStartInfo(strFile, strArguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true };
            foreach (var (strName, strValue) in aEnvironment)
            {
                // EnvironmentVariables starts as a copy of the current environment, so each pair
                // adds or overrides one variable for the child only.
                oStart.EnvironmentVariables[strName] = strValue;
            }
            using (var oProcess = Process.Start(oStart))
            {
                // One empty line answers any wait for Enter, so a prompt cannot block the run.
                oProcess.StandardInput.WriteLine();
                // Output is read to the end before waiting, because a child blocked on a full
                // stdout pipe would never exit.
                var strOutput = oProcess.StandardOutput.ReadToEnd();
                // WaitForExit(120000) returns false after two minutes, and the assertion turns
                // that into a test failure.
                Assert.True(oProcess.WaitForExit(120000), "melnera did not end");
                return strOutput;
            }
        }
    }
}
