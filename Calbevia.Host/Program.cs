/*
 * Starts a Windows service host process in one of two modes. Main reads the group, console flag
 * and base addresses, then prepares folders, licensing, NLog logging and SSL, and discovers
 * service factories into the static Discovered and ServicesToRun. Without -c and with a valid
 * license, ServicesToRun is handed to the service control manager. With -c in an elevated process,
 * ConsoleMain parses the full command line again and runs help, hardware id creation, listing,
 * install or uninstall, start or stop, or an in-process console run. Failures are reported to the
 * log, the Windows event log and the console.
 */
namespace Calbevia.Host
{
	using Microsoft.Win32;
	using Calbevia.DotNet.Encryption;
	using Calbevia.DotNet.Extensions;
	using Calbevia.DotNet.ServiceProcess;
	using Calbevia.DotNet.WindowsServiceHost;
	using Calbevia.Host.Licensing;
	using Calbevia.Host.Settings;
	using Mono.Options;
	using Newtonsoft.Json;
	using NLog;
	using NLog.Config;
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Composition;
	using System.Composition.Hosting;
	using System.Diagnostics;
	using System.IO;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
    using System.ServiceProcess;

    /// <summary>
    /// All state is static: Discovered and ServicesToRun are filled once by
    /// InitializeWindowsServiceHost during Main, and ConsoleMain and ConsoleRunServices only read
    /// them afterwards.
    /// </summary>
    internal static class Program
    {
        #region Private Constants

        /// <summary>
        /// Default for the strEmbeddedKeyResourcesPrefix parameter of InitializeWindowsServiceHost,
        /// which passes it on to service discovery. It ends with a dot, so it reads as a
        /// namespace-style prefix.
        /// </summary>
        private const string EmbeddedKeyResourcesPrefix = "Calbevia.Host.Keys.";

        #endregion

        #region Private Methods

        /// <summary>
        /// Starts each service in ServicesToRun inside this process, waits for Enter, then stops
        /// them. Every OnStart receives the same baseAddresses array.
        /// </summary>
        private static void ConsoleRunServices(params string[] baseAddresses)
        {
            try
            {
                // Cast<T> lets null entries through, hence the null check, but it throws
                // InvalidCastException for an entry that does not implement
                // IWindowsServiceHostStartable. That exception, or one thrown by OnStart, goes to
                // the catch below and skips the Enter wait.
                ServicesToRun.Cast<IWindowsServiceHostStartable>().ForEach(s => { if (s != null) s.OnStart(baseAddresses); else Console.WriteLine("Skipping service start operation: IWindowsServiceHostStartable is null!"); });
                Console.WriteLine("Hit <Enter/Return> to exit services host...");
                // The blocking read keeps the process, and with it the started services, alive
                // until Enter is pressed.
                Console.ReadLine();
            }
            catch (Exception oEx)
            {
                // Start failures are only printed to the console. They are not logged through NLog
                // and not rethrown, so ConsoleMain returns normally.
                Console.WriteLine(oEx.ToString());
            }
            finally
            {
                // OnStop is called on every entry, including any whose OnStart never ran because
                // an earlier one threw. OnStop implementations therefore have to cope with being
                // called without a prior start.
                ServicesToRun.Cast<IWindowsServiceHostStartable>().ForEach(s => { if (s != null) s.OnStop(); else Console.WriteLine("Skipping service stop operation: IWindowsServiceHostStartable is null!"); });
            }
        }

        /// <summary>
        /// Parses the full args with the complete option set, then takes exactly one of three
        /// branches: help, hardware id file, or the main path. The main path prints the banner
        /// details and license, then either lists the services or runs install, start or stop, and
        /// the console run, in that order.
        /// </summary>
        private static void ConsoleMain(List<string> astrBaseAddresses, string[] args)
        {
            var fHelp = false;
            var fGetHardwareId = false;
            var fRunInstaller = false;
            var fStartStop = false;
            // fStart and fInstall only matter once fStartStop or fRunInstaller has been set by the
            // matching option.
            var fStart = true;
            var fInstall = true;
            var fRunInConsoleMode = false;
            var strUserAccount = string.Empty;
            var strUserAccountPwd = string.Empty;
            var strLogFile = $"{Assembly.GetExecutingAssembly().GetName(false).Name}.Install.log";
            var eStartMode = System.ServiceProcess.ServiceStartMode.Automatic;
            var strSvcGrpFilter = @"All";
            var fListServices = false;

            // In Mono.Options a plain flag's callback gets a non-null value when given (-i) and
            // null when negated (-i-). So -i installs and -u uninstalls, and because both share
            // fInstall, the last one parsed wins; start and stop share fStart the same way. Names
            // ending in ':' take an optional value, so -usr with no value sets strUserAccount to
            // null. A -mode value that cannot be converted to ServiceStartMode makes Parse throw
            // into Main's general catch.
            var oOptionSet = new OptionSet()
                .Add(@"?", @"Lists all available command line options", h => fHelp = h != null)
                .Add(@"hid", @"Create the hardware id file for this machine", h => fGetHardwareId = h != null)
                .Add(@"usr:", @"Specify the service account", u => strUserAccount = u)
                .Add(@"pwd:", @"Specify the service account password", p => strUserAccountPwd = p)
                .Add(@"i", @"Install the services", i => { fRunInstaller = true; fInstall = i != null; })
                .Add(@"u", @"Uninstall the services", u => { fRunInstaller = true; fInstall = u == null; })
                .Add(@"c", @"Run the services in console mode", c => fRunInConsoleMode = c != null)
                .Add(@"start", @"Start the services", s => { fStartStop = true; fStart = s != null; })
                .Add(@"stop", @"Stop the services", s => { fStartStop = true; fStart = s == null; })
                .Add(@"instlog:", @"Specify install log", l => strLogFile = l)
                .Add(@"l", @"Lists all available services in this host", l => fListServices = l != null)
                .Add(@"mode:", $@"Determine services startup mode (Options are: {string.Join(", ", Enum.GetNames(typeof(System.ServiceProcess.ServiceStartMode)))})", (System.ServiceProcess.ServiceStartMode m) => eStartMode = m)
                .Add(@"sg:", @"Specify the service group (Default value is: All)", e => strSvcGrpFilter = e);

            // Parse returns the arguments it does not recognize, such as the -b values that Main
            // already consumed, and that return value is discarded here.
            oOptionSet.Parse(args);

            Console.WriteLine(new string('=', 79));
            Console.WriteLine(@"VideoOS Host Server (c) 2013-{0}", DateTime.Now.Year.ToString());

            // By this point InitializeLogging has loaded the configuration, so the banner reaches
            // the main log file as well as the console.
            Logger.Info(new string('=', 79));
            Logger.Info(@"VideoOS Host Server (c) 2013-{0}", DateTime.Now.Year.ToString());

            #region Show command line help

            // The branches are exclusive: -? wins over -hid, and either one skips all service
            // operations below.
            if (fHelp)
            {
                Console.WriteLine(new string('-', 79));
                Console.WriteLine(@"Command line reference: ");
                oOptionSet.WriteOptionDescriptions(Console.Out);
            }

            #endregion

            #region Create Hardware ID file

            else if (fGetHardwareId)
            {
                // The file is placed in ServiceHostSettings.AppLocalPath under a fixed name.
                // File.CreateText below overwrites an existing file with that name.
                var strHardwareIdFile = Path.Combine(ServiceHostSettings.AppLocalPath, @"melnera.hid");

                Console.WriteLine(new string('-', 79));
                // These messages print before the file is written. If writing fails, the exception
                // reaches Main's general catch after the success text has already been shown.
                Console.WriteLine(@"Hardware ID file was created under: {0}", strHardwareIdFile);
                Console.WriteLine(@"Please submit this file to your software provider to obtain a valid license");
                Console.WriteLine(@"The resulting milhost.lic file that you will receive must be placed in the same folder.");

                using (StreamWriter writer = File.CreateText(strHardwareIdFile))
                {
                    // The hardware id is wrapped in a LicenseId, serialized to JSON with
                    // Newtonsoft.Json, and encrypted with a fixed password through
                    // SymmetricEncryption. Only the encrypted text is written.
                    var strHwId = SymmetricEncryption.SimpleEncryptWithPassword(JsonConvert.SerializeObject(new LicenseId() { HardwareID = LicenseHelpers.LicenseHardwareID }), @"ENCRYPTION_PASSWORD_PLACEHOLDER");

                    writer.Write(strHwId);
                    writer.Flush();
                    writer.Close();
                }
            }

            #endregion

            #region Install / Uninstall VideoOS Host Server

            else
            {
                // The main path always prints the service group, base addresses and license before
                // any action, even when no action option was given.
                Console.WriteLine(new string('-', 79));
                Console.WriteLine(@"Running Service Group        : {0}", strSvcGrpFilter);

                Logger.Info(@"Running Service Group        : {0}", strSvcGrpFilter);

                var strLabel = @"Running with Base addresse(s): ";
                // Continuation lines are indented by the label's length so the addresses line up.
                // With two addresses, the first follows the 31-character label and the second
                // follows 31 spaces.
                var strIndent = new string(' ', strLabel.Length);

                for (int i = 0; i < astrBaseAddresses.Count; i++)
                {
                    var strAddress = astrBaseAddresses[i];
                    var strPrefix = i == 0 ? strLabel : strIndent;

                    Console.WriteLine(@"{0}{1}", strPrefix, strAddress);

                    Logger.Info(@"{0}{1}", strPrefix, strAddress);
                }

                LicenseHelpers.PrintLicense();

                // Listing returns right after printing, so -l together with -i, -start or -c
                // performs none of those.
                if (fListServices)
                {
                    Console.WriteLine(new string('-', 79));
                    Console.WriteLine(@"Services available in this host: ");

                    // GetServiceFactoriesByGroup is called without the -sg filter that produced
                    // ServicesToRun. A service shows as licensed when its metadata ServiceName is
                    // contained in LicensedModules.
                    foreach (var aServiceFactoryGrp in Discovered.GetServiceFactoriesByGroup())
                    {
                        Console.WriteLine(new string('-', 20));
                        Console.WriteLine(@"Service Group: {0}", aServiceFactoryGrp.Key);

                        foreach (var aServiceFactory in aServiceFactoryGrp.Value)
                        {
                            Console.WriteLine(@"- {0} ({1})", aServiceFactory.Metadata.ServiceName, LicenseHelpers.LicensedModules.Contains(aServiceFactory.Metadata.ServiceName) ? "Licensed" : "Unlicensed");
                        }
                    }

                    return;
                }

                // Install and uninstall are not gated on IsLicensed, unlike the console run below.
                // The account, password, start mode, log file, group filter and executing assembly
                // location are all forwarded to Discovered.
                if (fRunInstaller)
                {
                    Discovered.InstallServices(ServicesToRun.Cast<IWindowsServiceHostInfo>(), fInstall, strLogFile, strSvcGrpFilter, WindowsServiceHostHelpers.GetServicesBaseAddresses(astrBaseAddresses, true), strUserAccount, strUserAccountPwd, eStartMode, Assembly.GetExecutingAssembly().Location);
                }

                // Start and stop target only the service names in ServicesToRun, so only the
                // selected group. This runs after any install, so one command line can install and
                // then start.
                if (fStartStop)
                {
                    ServicesToRun.Cast<IWindowsServiceHostInfo>().Select(c => c.ServiceName).ServicesStartStop(fStart);
                }

                // Main calls ConsoleMain only when -c parsed as set, and the same args are parsed
                // here, so this is normally true. Any install or start request is then followed by
                // a console run of the same services.
                if (fRunInConsoleMode)
                {
                    // Unlike install and start/stop, running the services in this process requires
                    // a valid license.
                    if (LicenseHelpers.IsLicensed)
                    {
                        ConsoleRunServices(astrBaseAddresses.ToArray());
                    }
                    else
                    {
                        Console.WriteLine(@"ERROR: Invalid license, software cannot run");
                        Logger.Error(@"ERROR: Invalid license, software cannot run");
                    }
                }

                #endregion
            }
        }

        #region Host Folders & Path Initializations

        /// <summary>
        /// Initialize the host necessary folders
        /// </summary>
        private static void InitializeHostFolders()
        {
            // Builds a host folder under the machine-wide CommonApplicationData folder, with logs
            // and Services folders beneath it. CreateDirectory also creates missing parents, so
            // the host folder existing first is not a requirement for the other two calls.
            var strHostPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"VideoOS", @"ServiceHost");
            var strHostLogsPath = Path.Combine(strHostPath, @"logs");
            var strHostServicesPath = Path.Combine(strHostPath, @"Services");

            if (!Directory.Exists(strHostPath)) Directory.CreateDirectory(strHostPath);
            if (!Directory.Exists(strHostLogsPath)) Directory.CreateDirectory(strHostLogsPath);
            if (!Directory.Exists(strHostServicesPath)) Directory.CreateDirectory(strHostServicesPath);
        }

        #endregion

        #region Logging Initializations

        /// <summary>
        /// Every log call in this class goes through this logger, which GetCurrentClassLogger names
        /// after the class. Under the configuration written by InitializeLogging, no specific rule
        /// matches that name, so its output falls to the catch-all main log rule.
        /// </summary>
        internal static Logger Logger
        {
            get
            {
                return s_oLogger;
            }
        }

        /// <summary>
        /// Created during type initialization, before InitializeLogging runs. NLog reconfigures
        /// existing loggers when LogManager.Configuration is assigned, so this instance picks up
        /// the file configuration afterwards.
        /// </summary>
        private static Logger s_oLogger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Writes a default NLog XML configuration only when no file exists at NLogConfigFilePath,
        /// so an edited file is kept across restarts, and then loads that file.
        /// </summary>
        private static void InitializeLogging()
        {
            if (!File.Exists(ServiceHostSettings.NLogConfigFilePath))
            {
                using (var nLogFile = File.CreateText(ServiceHostSettings.NLogConfigFilePath))
                {
                    // The default uses async file targets that roll over daily or above 1,000,000
                    // bytes and keep at most 9 archives. Rules are checked top to bottom and the
                    // specific ones are final, so a logger matched by a plugin rule never reaches
                    // the catch-all main log. More specific names must stay above their wildcard;
                    // for example, a plugin's EventManager logger hits its events rule and stops
                    // before the plugin-wide rule.
                    nLogFile.Write(@"<?xml version=""1.0"" encoding=""utf-8"" ?>
<nlog xmlns=""http://www.nlog-project.org/schemas/NLog.xsd""
    xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance""
    autoReload=""true"">

<targets async=""true"">
    <!-- Main Log File -->
    <target name             = ""mainlog""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/logs/VideoOS.ServiceHost-${machinename}-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/logs/VideoOS.ServiceHost-${machinename}.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />

    <!-- CCure Log File -->
    <target name             = ""ccurelog""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""ccure-events-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-Events-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-Events.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""ccure-states-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-States-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-States.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""ccure-compat-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-BackwardCompatibility-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-BackwardCompatibility.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""ccure-victor-webservice-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-Victor-WebService-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/CCure9kAcmServerPlugin/logs/CCure-${machinename}-Victor-WebService.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />

    <!-- Demo Log File -->
    <target name             = ""demolog""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/DemoAcmServerPlugin/logs/Demo-${machinename}-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/DemoAcmServerPlugin/logs/Demo-${machinename}.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />

    <!-- Lenel OnGuard Log File -->
    <target name             = ""onguardlog""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""onguard-events-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-Events-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-Events.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""onguard-states-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-States-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-States.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""onguard-compat-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-BackwardCompatibility-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-BackwardCompatibility.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""onguard-openaccess-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-OpenAccess-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-OpenAccess.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />
    <target name             = ""onguard-management-events-log""
            xsi:type         = ""File""
            layout           = ""${date:format=yyyy-MM-dd HH\:mm\:ss\:fff} [${threadid}] ${level} ${message} ${onexception:EXCEPTION OCCURRED\\:${exception:format=Type,Message,Method,StackTrace}}""
            archiveEvery     = ""Day""
            archiveNumbering = ""Rolling""
            archiveFileName  = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-OnGuardManagementEvents-{####}.log""
            fileName         = ""${specialfolder:folder=CommonApplicationData}/VideoOS/ServiceHost/Services/VideoOSACMServerService/Plugins/OnGuardAcmServerPlugin/logs/OnGuard-${machinename}-OnGuardManagementEvents.log""
            keepFileOpen     = ""false""
            enableFileDelete = ""true""
            maxArchiveFiles  = ""9""
            createDirs       = ""true""
            archiveAboveSize = ""1000000""
    />

<!-- This target is used to discard log messages. -->
<target xsi:type=""Null"" name=""BlackHole""  />

</targets>
<rules>
    <!-- The minlevel property is the logging level, possible values: Trace, Debug, Info, Warn, Error, Fatal, Off -->

    <!-- Demo -->
    <logger name=""Demo.*"" minlevel=""Trace"" writeTo=""demolog"" final=""true"" />

    <!-- OnGuard -->
    <logger name=""OnGuardAcmServerPlugin.Managers.EventManager.ManagementEvents"" minlevel=""Info"" writeTo=""onguard-management-events-log"" final=""true"" />
    <logger name=""OnGuardAcmServerPlugin.Managers.EventManager"" minlevel=""Info"" writeTo=""onguard-events-log"" final=""true"" />
    <logger name=""OnGuardAcmServerPlugin.Managers.StateManager"" minlevel=""Info"" writeTo=""onguard-states-log"" final=""true"" />
    <logger name=""OnGuardAcmServerPlugin.BackwardCompatibility.BackwardCompatibilityManager"" minlevel=""Info"" writeTo=""onguard-compat-log"" final=""true"" />
    <logger name=""OnGuardAcmServerPlugin.*"" minlevel=""Info"" writeTo=""onguardlog"" final=""true"" />
    <logger name=""VideoOS.OnGuard.Client.*"" minlevel=""Info"" writeTo=""onguard-openaccess-log"" final=""true"" />

    <!-- CCure -->
    <logger name=""CCure9kAcmServerPlugin.Managers.EventManager"" minlevel=""Info"" writeTo=""ccure-events-log"" final=""true"" />
    <logger name=""CCure9kAcmServerPlugin.Managers.StateManager"" minlevel=""Info"" writeTo=""ccure-states-log"" final=""true"" />
    <logger name=""CCure9kAcmServerPlugin.*"" minlevel=""Info"" writeTo=""ccurelog"" final=""true"" />
    <logger name=""VideoOS.CCure9k.Client.*"" minlevel=""Info"" writeTo=""ccure-victor-webservice-log"" final=""true"" />

    <logger name=""*"" minlevel=""Info"" writeTo=""mainlog"" />
</rules>
</nlog>");
                    nLogFile.Flush();
                    nLogFile.Close();
                }
            }

            // Loading from the file, not from the string above, lets an existing edited file take
            // precedence. Its autoReload setting lets NLog apply later edits without a restart.
            LogManager.Configuration = new XmlLoggingConfiguration(ServiceHostSettings.NLogConfigFilePath);
        }

        #endregion

        #region Services host initializations

        /// <summary>
        /// Set once by InitializeWindowsServiceHost. ConsoleMain reads it for listing and
        /// installing, so it is only valid after Main's initialization steps.
        /// </summary>
        private static WindowsServicesManager Discovered { set; get; }

        /// <summary>
        /// Discovers service factories, builds one shared host, and fills ServicesToRun with the
        /// services of the chosen group. The folder tuples pair each path with a flag that is
        /// passed through unchanged. The extra assembly folders, key resource prefix and scanner
        /// log configuration also go straight to discovery.
        /// </summary>
        public static void InitializeWindowsServiceHost(IEnumerable<string> astrBaseAddresses, string strSvcGrpFilter, IEnumerable<Tuple<string, bool>> astrLookIntoTheseFoldersForServices, IEnumerable<string> astrLookIntoTheseFoldersForMissingAssemblies, string strEmbeddedKeyResourcesPrefix = EmbeddedKeyResourcesPrefix)
        {
            // The selector (c) => c hands each item back unchanged. NLogAsmScannerConfigFilePath
            // is passed to discovery separately from the main NLog configuration file.
            Discovered = new WindowsServicesManager().DiscoverServiceFactories((c) => c, astrLookIntoTheseFoldersForServices, astrLookIntoTheseFoldersForMissingAssemblies, strEmbeddedKeyResourcesPrefix, ServiceHostSettings.NLogAsmScannerConfigFilePath);

            #region IWindowsServiceHost implementation

            // One SvcHost instance is shared by every service of the group. It is built after
            // discovery from the static WindowsServicesManager.Container and the base addresses.
            var theHost = new SvcHost(WindowsServicesManager.Container, astrBaseAddresses);

            #endregion

            // If group selection fails with InvalidServiceGroupException, Main's dedicated catch
            // reports the rejected name from oEx.ServiceGroup.
            ServicesToRun = Discovered.GetServicesByGroup(strSvcGrpFilter, theHost);
        }

        /// <summary>
        /// Stays null until InitializeWindowsServiceHost assigns it. Entries are cast to
        /// IWindowsServiceHostStartable and IWindowsServiceHostInfo elsewhere in this class, so
        /// each non-null entry must implement both or Cast throws InvalidCastException.
        /// </summary>
        internal static ServiceBase[] ServicesToRun = null;

        #endregion

        /// <summary>
        /// Gives SSLHost the certificate file path, its password, and a callback that maps a bool
        /// to base addresses through GetServicesBaseAddresses. The installer call in ConsoleMain
        /// uses that same helper with true.
        /// </summary>
        private static void InitializeSSL(List<string> astrBaseAddresses)
        {
            DotNet.Encryption.SSLHost.InitializeSSL(ServiceHostSettings.SslCertificateFilePath, @"ENCRYPTION_PASSWORD_PLACEHOLDER", fUse => DotNet.WindowsServiceHost.WindowsServiceHostHelpers.GetServicesBaseAddresses(astrBaseAddresses, fUse));
        }

        /// <summary>
        /// Main calls this after the folders are created and before logging is configured. That
        /// places it ahead of every IsLicensed, PrintLicense and LicensedModules read in this
        /// class.
        /// </summary>
        private static void InitializeLicensing()
        {
            LicenseHelpers.InitializeLicensing();
        }

        #endregion

        #region Main Entry Point

        /// <summary>
        /// Entry point for both modes, with the main thread in a single-threaded COM apartment. It
        /// runs the shared initialization, then either hands ServicesToRun to the service control
        /// manager or, with -c, runs the elevated console command line.
        /// </summary>
        [STAThread]
        private static void Main(string[] args)
        {
            // Declared outside the try so the finally block can dispose it on every path. It stays
            // null outside console mode.
            ConsoleRedirection oConsoleRedirect = null;

            try
            {
                var fRunInConsoleMode = false;
                var strSvcGrpFilter = @"All";
                var astrBaseAddresses = new List<string>();

                // This early parse picks out only what initialization needs. -b may repeat, each
                // value adding one address, and the whole of args is parsed again later by
                // ConsoleMain.
                new OptionSet().Add(@"sg:", string.Empty, e => strSvcGrpFilter = e)
                                .Add(@"c", @"Run the services in console mode", c => fRunInConsoleMode = c != null)
                                .Add(@"b:", string.Empty, (b) => astrBaseAddresses.Add(b))
                                .Parse(args);

                // A console redirection is only created in console mode; in service mode nothing
                // needs disposing.
                oConsoleRedirect = fRunInConsoleMode ? DotNet.Extensions.ConsoleExtensions.AttachOrAlloc() : null;

                // Command line addresses replace the configured ones entirely: if any -b value is
                // given, ServiceHostSettings.Current.Hosting.BaseAddresses is not used at all.
                if (astrBaseAddresses.Count == 0)
                {
                    astrBaseAddresses.AddRange(ServiceHostSettings.Current.Hosting.BaseAddresses);
                }

                #region Customization Code

                #region Initializations

                #region Folders preparations & initializations

                // These steps run for both modes, including the console help and hardware id
                // commands, before any of those options is acted on.
                InitializeHostFolders();

                #endregion

                #region Initialize Licensing

                InitializeLicensing();

                #endregion

                #region Logging initializations
                
                // Logging is configured after licensing has initialized, so anything logged before
                // this point uses whatever NLog configuration is active at that moment.
                InitializeLogging();

                #endregion

                #region Misc. Initializations

                InitializeSSL(astrBaseAddresses);

                // Runs last because it fills Discovered and ServicesToRun, which both modes below
                // depend on. The resolve paths come from the hosting settings.
                InitializeWindowsServiceHost(astrBaseAddresses, strSvcGrpFilter, ServiceHostSettings.Current.Hosting.ServiceModuleResolvePaths, ServiceHostSettings.Current.Hosting.AssemblyResolvePaths);
                
                #endregion

                #endregion
                
                #endregion

                #region MainLogic

                // Without -c, ServiceBase.Run hands ServicesToRun to the service control manager
                // and blocks until they stop.
                if (!fRunInConsoleMode)
                {
                    if (LicenseHelpers.IsLicensed)
                    {
                        ServiceBase.Run(ServicesToRun);
                    }
                    else
                    {
                        Logger.Error(@"ERROR: Invalid license, software cannot run");

                        // An unlicensed start is recorded in the Windows event log under a fixed
                        // source as well as in the log file. The process then returns without
                        // running any service.
                        EventLog.WriteEntry(@"VideoOS.ServiceHost", @"Invalid license, software cannot run", EventLogEntryType.Error);
                    }

                    return;
                }
                else
                {
                    // Every console command, even -? and -hid, needs an elevated process.
                    // Otherwise Main returns before the remaining options are parsed.
                    if (!ConsoleExtensions.IsElevated())
                    {
                        Console.WriteLine(@"This command line interface requires elevation to run.");
                        Logger.Error(@"This command line interface requires elevation to run.");
                        return;
                    }

                    // args is passed whole, so ConsoleMain sees -sg and -c again along with the
                    // options that only it knows.
                    ConsoleMain(astrBaseAddresses, args);
                }

                #endregion
            }
            catch (InvalidServiceGroupException oEx)
            {
                // The rejected group name goes to the log, the event log and the console, and then
                // Main returns normally.
                Logger.Error(@"Invalid service group {0}, software cannot run", oEx.ServiceGroup);
                Logger.Error(oEx, @"Invalid service group");

                EventLog.WriteEntry(@"VideoOS.ServiceHost", string.Format(@"Invalid service group {0}, software cannot run", oEx.ServiceGroup), EventLogEntryType.Error);

                Console.WriteLine(@"ERROR: Invalid service group {0}, software cannot run", oEx.ServiceGroup);

                return;
            }
            catch (Exception oEx)
            {
                // Any other failure from parsing, initialization or either mode ends up here, and
                // the full exception text goes to all three outputs.
                Logger.Error(oEx, "Unknown error");

                EventLog.WriteEntry(@"VideoOS.ServiceHost", string.Format(@"Unknown error, software cannot run: {0}", oEx.ToString()), EventLogEntryType.Error);

                Console.WriteLine(@"ERROR: Unknown error, software cannot run: {0}", oEx.ToString());

                return;
            }
            finally
            {
                // Runs on every exit path, including the early returns and both catches.
                oConsoleRedirect?.Dispose();
            }
        }

        #endregion
    }
}
