/*
 * Wraps the IntelliLock EvaluationMonitor's current license behind static read-only queries and a
 * report written to both the console and the log. InitializeLicensing loads the license file from
 * the settings folder when that file exists. Every other member reads
 * EvaluationMonitor.CurrentLicense at the moment it is called, so these members reflect the file
 * only after that load. The file path is built from ServiceHostSettings.AppLocalPath, so asking
 * for it creates that folder if needed and runs the settings class's static setup. The status
 * checks follow different rules: IsLicensed accepts four statuses, while LicensedModules returns
 * names only for LicenseOK.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Composition;
using System.Composition.Hosting;
using System.Composition.Convention;

using NLog;
using System.Security.Cryptography;

using IntelliLock.Licensing;

using Calbevia.Host.Settings;


namespace Calbevia.Host.Licensing
{
    class LicenseHelpers
    {
        /// <summary>
        /// NLog names this logger after the containing class; PrintLicense sends every report line
        /// to it at Info level as well as to the console.
        /// </summary>
        static Logger s_oLogger = LogManager.GetCurrentClassLogger();
        internal static Logger Logger
        {
            get
            {
                return s_oLogger;
            }
        }

        /// <summary>
        /// False only for BlockedByHardwareLock; every other status counts as a valid hardware ID,
        /// including statuses that fail for other reasons. So this says nothing about whether the
        /// license is otherwise usable.
        /// </summary>
        internal static bool IsValidHardwareID
        {
            get
            {
                return EvaluationMonitor.CurrentLicense.LicenseStatus != LicenseStatus.BlockedByHardwareLock;
            }
        }

        /// <summary>
        /// Computes this machine's hardware ID with all six component flags passed as true. It is
        /// recomputed on every read and is separate from the HardwareID carried by the loaded
        /// license, which PrintLicense shows.
        /// </summary>
        internal static string LicenseHardwareID
        {
            get
            {
                return IntelliLock.Licensing.HardwareID.GetHardwareID(true, true, true, true, true, true);
            }
        }

        internal static IEnumerable<string> LicensedModules
        {
            get
            {
                IEnumerable<string> oRetValue = Enumerable.Empty<string>();

                // The result starts empty, so any status other than LicenseOK yields no modules.
                // That includes License_ExpirationDate_Warning, which IsLicensed still accepts.
                if (EvaluationMonitor.CurrentLicense.LicenseStatus == LicenseStatus.LicenseOK)
                {
                    // Splits the license's Modules entry on semicolons, and Union drops repeats
                    // while keeping first-seen order. For example, "A;B;A" gives A then B, and
                    // "A;;B" gives A, an empty name, then B.
                    oRetValue = oRetValue.Union((EvaluationMonitor.CurrentLicense.LicenseInformation["Modules"] as string).Split(new char[] { ';' }));
                }

                return oRetValue;
            }
        }

        internal static LicenseStatus LicenseState
        {
            get
            {
                return EvaluationMonitor.CurrentLicense.LicenseStatus;
            }
        }

        internal static bool IsLicensed
        {
            get
            {
                bool fRetValue = false;
                // Four statuses count as licensed: OK, incomplete information, the expiration-date
                // warning and OfflineLicenseGraceExpired. Every other status, such as
                // BlockedByHardwareLock, gives false.
                switch (EvaluationMonitor.CurrentLicense.LicenseStatus)
                {
                    case LicenseStatus.LicenseOK:
                    case LicenseStatus.IncompleteInformation:
                    case LicenseStatus.License_ExpirationDate_Warning:
                    case LicenseStatus.OfflineLicenseGraceExpired:
                        fRetValue = true;
                        break;
                    default:
                        fRetValue = false;
                        break;
                }
                return fRetValue;
            }
        }

        internal static bool IsLicenseFileFound
        {
            get
            {
                return File.Exists(LicenseFile);
            }
        }

        /// <summary>
        /// Must run before the other members are relied on. When the file is absent nothing is
        /// loaded, and those members report on whatever license EvaluationMonitor already holds.
        /// </summary>
        internal static void InitializeLicensing()
        {
            if (IsLicenseFileFound)
            {
                EvaluationMonitor.LoadLicense(LicenseFile);
            }
        }


        internal static string LicenseFile
        {
            get
            {
                // A fixed file name inside AppLocalPath; reading this property creates that folder
                // if it does not exist.
                return Path.Combine(ServiceHostSettings.AppLocalPath, "milhost.lic");
            }
        }


        /// <summary>
        /// Writes the same report to the console and to the log in this order: file location,
        /// hardware lock with its per-component flags, each optional limit, the status, then every
        /// LicenseInformation entry.
        /// </summary>
        internal static void PrintLicense()
        {
            Console.WriteLine("License File                 : {0}", IsLicenseFileFound ? LicenseFile : "Not found");
            Logger.Info("License File                 : {0}", IsLicenseFileFound ? LicenseFile : "Not found");

            IntelliLock.Licensing.License lic = EvaluationMonitor.CurrentLicense;

            Console.WriteLine("License Hardware ID Lock     : {0}", lic.HardwareLock_Enabled ? lic.HardwareID : "Not enabled");
            // The per-component breakdown appears only when hardware locking is on; otherwise the
            // header line already reads Not enabled.
            if (lic.HardwareLock_Enabled)
            {
                Console.WriteLine("                               Tolerance : {0}", lic.HardwareToleranceLevel);
                Console.WriteLine("                               BIOS      : {0}", lic.HardwareLock_BIOS);
                Console.WriteLine("                               CPU       : {0}", lic.HardwareLock_CPU);
                Console.WriteLine("                               HDD       : {0}", lic.HardwareLock_HDD);
                Console.WriteLine("                               MAC       : {0}", lic.HardwareLock_MAC);
                Console.WriteLine("                               MainBoard : {0}", lic.HardwareLock_Mainboard);
                Console.WriteLine("                               OS        : {0}", lic.HardwareLock_OS);
            }

            Logger.Info("License Hardware ID Lock     : {0}", lic.HardwareLock_Enabled ? lic.HardwareID : "Not enabled");
            if (lic.HardwareLock_Enabled)
            {
                Logger.Info("                               Tolerance : {0}", lic.HardwareToleranceLevel);
                Logger.Info("                               BIOS      : {0}", lic.HardwareLock_BIOS);
                Logger.Info("                               CPU       : {0}", lic.HardwareLock_CPU);
                Logger.Info("                               HDD       : {0}", lic.HardwareLock_HDD);
                Logger.Info("                               MAC       : {0}", lic.HardwareLock_MAC);
                Logger.Info("                               MainBoard : {0}", lic.HardwareLock_Mainboard);
                Logger.Info("                               OS        : {0}", lic.HardwareLock_OS);
            }

            // This block and the feature blocks after it are skipped entirely when their feature
            // is off, so a line that does not appear means that feature is disabled.
            if (lic.RequireLicenseServerValidation)
            {
                Console.WriteLine("License Require Server       : {0}", lic.RequireLicenseServerValidation.ToString());
                Logger.Info("License Require Server       : {0}", lic.RequireLicenseServerValidation.ToString());
            }

            if (lic.TrialRestricted)
            {
                Console.WriteLine("License Trial Restricted     : {0}", lic.TrialRestricted.ToString());
                Logger.Info("License Trial Restricted     : {0}", lic.TrialRestricted.ToString());
            }

            if (lic.Executions_Enabled)
            {
                Console.WriteLine("License executions           : {0}", lic.Executions_Enabled ? string.Format("{0} out of {1} days", lic.Executions_Current, lic.Executions) : "Not Enabled");
                Logger.Info("License executions           : {0}", lic.Executions_Enabled ? string.Format("{0} out of {1} days", lic.Executions_Current, lic.Executions) : "Not Enabled");
            }

            if (lic.ExpirationDate_Enabled)
            {
                Console.WriteLine("License expiration date      : {0}", lic.ExpirationDate_Enabled ? lic.ExpirationDate.ToString() : "Not Enabled");
                Logger.Info("License expiration date      : {0}", lic.ExpirationDate_Enabled ? lic.ExpirationDate.ToString() : "Not Enabled");
            }

            if (lic.ExpirationDays_Enabled)
            {
                Console.WriteLine("License expiration in days   : {0}", lic.ExpirationDays_Enabled ? string.Format("{0} out of {1} days", lic.ExpirationDays_Current, lic.ExpirationDays) : "Not Enabled");
                Logger.Info("License expiration in days   : {0}", lic.ExpirationDays_Enabled ? string.Format("{0} out of {1} days", lic.ExpirationDays_Current, lic.ExpirationDays) : "Not Enabled");
            }

            if (lic.Custom_Enabled)
            {
                Console.WriteLine("License custom enabled       : {0}", lic.Custom_Enabled ? lic.Custom_Value.ToString() : "Not Enabled");
                Logger.Info("License custom               : {0}", lic.Custom_Enabled ? lic.Custom_Value.ToString() : "Not Enabled");
            }

            if (lic.FloatingLicense)
            {
                Console.WriteLine("License Is Floating          : {0}", lic.FloatingLicense ? string.Format("Yes, Server URI: {0}", lic.FloatingLicenseServiceURL) : "No");
                Logger.Info("License Is Floating          : {0}", lic.FloatingLicense ? string.Format("Yes, Server URI: {0}", lic.FloatingLicenseServiceURL) : "No");
            }

            if (lic.GlobalTime_Enabled)
            {
                Console.WriteLine("License Global Time          : {0}", lic.GlobalTime_Enabled ? string.Format("{0} out of {1} days", lic.GlobalTime_Current, lic.GlobalTime) : "Not Enabled");
                Logger.Info("License Global Time          : {0}", lic.GlobalTime_Enabled ? string.Format("{0} out of {1} days", lic.GlobalTime_Current, lic.GlobalTime) : "Not Enabled");
            }

            if (lic.Instances_Enabled)
            {
                Console.WriteLine("License Instances            : {0}", lic.Instances_Enabled ? lic.Instances.ToString() : "Not Enabled");
                Logger.Info("License Instances            : {0}", lic.Instances_Enabled ? lic.Instances.ToString() : "Not Enabled");
            }

            if (lic.Runtime_Enabled)
            {
                Console.WriteLine("License runtime              : {0}", lic.Runtime_Enabled ? lic.Runtime.ToString() : "Not Enabled");
                Logger.Info("License runtime              : {0}", lic.Runtime_Enabled ? lic.Runtime.ToString() : "Not Enabled");
            }

            // The status is printed unconditionally, even when no license file was loaded.
            Console.WriteLine("License Status               : {0}", lic.LicenseStatus.ToString());
            Logger.Info("License Status               : {0}", lic.LicenseStatus.ToString());

            int nCount = 0;
            foreach (var sKey in EvaluationMonitor.CurrentLicense.LicenseInformation.Keys)
            {
                // The post-increment compares before counting, so only the first key gets the
                // License Info label and later keys are indented under it. For example, keys K1
                // and K2 print as one labelled line and one continuation line.
                if (nCount++ == 0)
                {
                    Console.WriteLine("License Info                 : {0} => {1}", sKey.ToString(), EvaluationMonitor.CurrentLicense.LicenseInformation[sKey]);
                    Logger.Info("License Info                 : {0} => {1}", sKey.ToString(), EvaluationMonitor.CurrentLicense.LicenseInformation[sKey]);
                }
                else
                {
                    Console.WriteLine("                               {0} => {1}", sKey.ToString(), EvaluationMonitor.CurrentLicense.LicenseInformation[sKey]);
                    Logger.Info("                               {0} => {1}", sKey.ToString(), EvaluationMonitor.CurrentLicense.LicenseInformation[sKey]);
                }
            }
        }
    }
}
