// Stand-in for the commercial IntelliLock.Licensing library (not served). It never validates a licence: whatever file
// LoadLicense is given, the status stays invalid. Only the hardware id is real, computed from this machine.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace IntelliLock.Licensing
{
    public enum LicenseStatus
    {
        InvalidSignature,
        LicenseOK,
        IncompleteInformation,
        License_ExpirationDate_Warning,
        OfflineLicenseGraceExpired,
        BlockedByHardwareLock,
    }

    /// <summary>
    /// The licence as the library reports it: here always an unvalidated one, with no lock or limit enabled
    /// </summary>
    public class License
    {
        public LicenseStatus LicenseStatus { get; } = LicenseStatus.InvalidSignature;
        public Hashtable LicenseInformation { get; } = new Hashtable();
        public bool HardwareLock_Enabled { get; }
        public string HardwareID { get; } = string.Empty;
        public int HardwareToleranceLevel { get; }
        public bool HardwareLock_BIOS { get; }
        public bool HardwareLock_CPU { get; }
        public bool HardwareLock_HDD { get; }
        public bool HardwareLock_MAC { get; }
        public bool HardwareLock_Mainboard { get; }
        public bool HardwareLock_OS { get; }
        public bool RequireLicenseServerValidation { get; }
        public bool TrialRestricted { get; }
        public bool Executions_Enabled { get; }
        public int Executions_Current { get; }
        public int Executions { get; }
        public bool ExpirationDate_Enabled { get; }
        public DateTime ExpirationDate { get; }
        public bool ExpirationDays_Enabled { get; }
        public int ExpirationDays_Current { get; }
        public int ExpirationDays { get; }
        public bool Custom_Enabled { get; }
        public string Custom_Value { get; } = string.Empty;
        public bool FloatingLicense { get; }
        public string FloatingLicenseServiceURL { get; } = string.Empty;
        public bool GlobalTime_Enabled { get; }
        public int GlobalTime_Current { get; }
        public int GlobalTime { get; }
        public bool Instances_Enabled { get; }
        public int Instances { get; }
        public bool Runtime_Enabled { get; }
        public int Runtime { get; }
    }

    public static class EvaluationMonitor
    {
        public static License CurrentLicense { get; private set; } = new License();

        /// <summary>
        /// Reads the licence file; the stand-in cannot verify any signature, so the licence stays invalid
        /// </summary>
        public static void LoadLicense(string strLicenseFile)
        {
            File.ReadAllBytes(strLicenseFile);
            CurrentLicense = new License();
        }
    }

    public static class HardwareID
    {
        /// <summary>
        /// A hash of the chosen parts of this machine's identity, as groups of hex digits
        /// </summary>
        public static string GetHardwareID(bool fCpu, bool fHdd, bool fMainboard, bool fBios, bool fMac, bool fOs)
        {
            var sb = new StringBuilder();
            if (fCpu)
            {
                sb.Append(Environment.ProcessorCount).Append(Environment.Is64BitOperatingSystem);
            }
            // Here the disk, mainboard and BIOS flags add one shared value, the machine id or else
            // the machine name, so any of them gives the same id as all three; the library reads
            // each part on its own.
            if (fHdd || fMainboard || fBios)
            {
                sb.Append(File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : Environment.MachineName);
            }
            if (fMac)
            {
                sb.Append(string.Join(",", NetworkInterface.GetAllNetworkInterfaces().Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback).Select(n => n.GetPhysicalAddress().ToString()).OrderBy(s => s)));
            }
            if (fOs)
            {
                sb.Append(Environment.OSVersion.VersionString);
            }
            using (var oSha = SHA256.Create())
            {
                var strHex = string.Concat(oSha.ComputeHash(Encoding.UTF8.GetBytes(sb.ToString())).Take(10).Select(b => b.ToString("X2")));
                return string.Join("-", Enumerable.Range(0, 5).Select(i => strHex.Substring(i * 4, 4)));
            }
        }
    }
}
