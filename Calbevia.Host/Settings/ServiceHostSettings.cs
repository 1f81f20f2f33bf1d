/*
 * Holds the service host's settings as one process-wide ServiceHostSettings instance. Its Hosting
 * section lists base addresses and resolve paths, and the class also derives fixed file paths
 * under a machine-wide application data folder. The static constructor creates that instance and
 * reads the JSON config file. A file that does not exist yet is replaced with defaults and written
 * out, while an unreadable or wrong-version file falls back to defaults without being rewritten.
 * The file stores a Version string and a Hosting object, and Save writes exactly that shape back.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.IO;
using System.Collections.Generic;
using System.Diagnostics;


using Calbevia.DotNet.Json;
using Calbevia.DotNet.Json.Linq;
using System.ServiceProcess;

namespace Calbevia.Host.Settings
{
    /// <summary>
    /// Settings section serialized under the Hosting key. Each setter replaces a whole list and
    /// raises PropertyChanged, but adding to or clearing an existing list raises nothing.
    /// </summary>
    public class Hosting : INotifyPropertyChanged
    {
        List<string> m_astrBaseAddresses = new List<string>();

        [JsonDescription("This is the Service Host service base address")]
        public List<string> BaseAddresses
        {
            get
            {
                return m_astrBaseAddresses;
            }
            set
            {
                m_astrBaseAddresses = value;
                this.FirePropertyChanged("BaseAddresses");
            }
        }

        /// <summary>
        /// Each pair is a folder plus whether module search in it is recursive.
        /// </summary>
        List<Tuple<string, bool>> m_astrServiceModuleResolvePaths = new List<Tuple<string, bool>>();

        [JsonDescription("This is the Service Host service modules resolve path(s) pairs, the boolean determines if module search is recursive")]
        public List<Tuple<string, bool>> ServiceModuleResolvePaths
        {
            get
            {
                return m_astrServiceModuleResolvePaths;
            }
            set
            {
                m_astrServiceModuleResolvePaths = value;
                this.FirePropertyChanged("ServiceModuleResolvePaths");
            }
        }

        List<string> m_astrAssemblyResolvePaths = new List<string>();

        [JsonDescription("This is the Service Host service additional dependency assemblies resolve path(s)")]
        public List<string> AssemblyResolvePaths
        {
            get
            {
                return m_astrAssemblyResolvePaths;
            }
            set
            {
                m_astrAssemblyResolvePaths = value;
                this.FirePropertyChanged("AssemblyResolvePaths");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        internal void FirePropertyChanged(string strProperyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(strProperyName));
            }
        }


        /// <summary>
        /// Clears and refills the existing lists in place rather than replacing them. Anyone
        /// holding those list references, such as SvcHost's BaseAddresses, sees the new values, and
        /// no PropertyChanged is raised. The defaults are one local HTTPS address on port 8443, the
        /// Services subfolder searched recursively, and two assembly folders with the executable's
        /// folder first.
        /// </summary>
        internal void SetDefaults()
        {
            BaseAddresses.Clear();
            BaseAddresses.Add("https://localhost:8443");

            ServiceModuleResolvePaths.Clear();
            ServiceModuleResolvePaths.Add(Tuple.Create<string, bool>(Path.Combine(ServiceHostSettings.AppLocalPath, "Services"), true));

            AssemblyResolvePaths.Clear();
            AssemblyResolvePaths.Add(ServiceHostSettings.ExecutingAssemblyPath);
            AssemblyResolvePaths.Add(ServiceHostSettings.AppLocalPath);
        }
    }

    public class ServiceHostSettings : INotifyPropertyChanged
    {


        /// <summary>
        /// Set once by the static constructor and not reassigned afterwards; a load replaces its
        /// Hosting, not the instance.
        /// </summary>
        static ServiceHostSettings s_oCurrent = null;

        [JsonIgnore]
        public static ServiceHostSettings Current { get { return s_oCurrent; } }

        private Hosting m_oHosting = new Hosting();

        [JsonIgnore]
        public Hosting Hosting
        {
            get
            {
                return m_oHosting;
            }
            set
            {
                m_oHosting = value;
                this.FirePropertyChanged("Hosting");
            }
        }

        /// <summary>
        /// Needs Current to exist, which the static constructor guarantees before it first calls
        /// this.
        /// </summary>
        public static void SetDefaults()
        {
            Current.Hosting.SetDefaults();
        }


        [JsonIgnore]
        public static string SettingsVersion
        {
            get
            {
                // Compared as an exact string with the file's Version property, so a file saying
                // 1.00 is rejected as a different version.
                return "1.0";
            }
        }



        [JsonIgnore]
        public static string ExecutingAssemblyPath
        {
            get
            {
                // CodeBase is a file URI; Uri.LocalPath turns it into a local path, and the
                // directory of that path is returned.
                string executingAssemblyPath = new Uri(Assembly.GetExecutingAssembly().GetName().CodeBase).LocalPath;

                return Path.GetDirectoryName(executingAssemblyPath);
            }
        }

        [JsonIgnore]
        public static string AppLocalPath
        {
            get
            {
                // Resolves to the common application data folder plus two fixed subfolders. Every
                // read rechecks and creates the folder, so each path property built on this one
                // has that side effect.
                string appLocalPath = null;

                // start at the special folder for common files
                string appData = Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);

                // add specfic folder for the organization like VideoOS
                string orgFolder = "VideoOS";

                // add the specific folder that the service would be using
                string userFolder = "ServiceHost";

                // combine to full path
                appLocalPath = Path.Combine(appData, orgFolder, userFolder);

                // check existance and create if needed so that IO would work
                if (!Directory.Exists(appLocalPath))
                {
                    Directory.CreateDirectory(appLocalPath);
                }

                return appLocalPath;
            }
        }

        [JsonIgnore]
        public static string ConfigFileName
        {
            get
            {
                return "ServiceHostSettings.json";
            }
        }

        [JsonIgnore]
        public static string ConfigFilePath
        {
            get
            {
                return Path.Combine(AppLocalPath, ConfigFileName);
            }
        }


        [JsonIgnore]
        public static string SslCertificateFileName
        {
            get
            {
                return "ServiceHostCertificate.pfx";
            }
        }

        [JsonIgnore]
        public static string SslCertificateFilePath
        {
            get
            {
                return Path.Combine(AppLocalPath, SslCertificateFileName);
            }
        }

        [JsonIgnore]
        public static string NLogConfigFileName
        {
            get
            {
                // Fallback suffix used when the file version cannot be read or parsed.
                string strExtension = "-X-X";

                Version version;
                try
                {
                    if (Version.TryParse(FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion, out version))
                    {
                        strExtension = string.Format("-{0}-{1}", version.Major, version.Minor);
                    }
                }
                catch
                {
                }

                return string.Format("ServiceHostNLog{0}.xml", strExtension);
            }
        }

        [JsonIgnore]
        public static string NLogAsmScannerConfigFileName
        {
            get
            {
                return "ServiceHostNLogAsmScanner.xml";
            }
        }

        [JsonIgnore]
        public static string NLogConfigFilePath
        {
            get
            {
                return Path.Combine(AppLocalPath, NLogConfigFileName);
            }
        }

        [JsonIgnore]
        public static string NLogAsmScannerConfigFilePath
        {
            get
            {
                return Path.Combine(AppLocalPath, NLogAsmScannerConfigFileName);
            }
        }

        /// <summary>
        /// Touching any static member runs this first, even AppLocalPath from the licensing code.
        /// As a result the config file is read or created before Current is used.
        /// </summary>
        static ServiceHostSettings()
        {
            s_oCurrent = new ServiceHostSettings();

            if (s_oCurrent == null)
            {
                s_oCurrent = new ServiceHostSettings();
            }

            // auto read
            ReadJsonConfig();
        }

        /// <summary>
        /// With a valid file this replaces Current.Hosting with a new object, so handlers attached
        /// to the previous Hosting no longer see changes.
        /// </summary>
        public static void Load()
        {
            ReadJsonConfig();
        }

        public static void Save()
        {
            WriteJsonConfig();
        }

        /// <summary>
        /// Any exception while reading, parsing, checking the version or deserializing is printed,
        /// and defaults are then applied in place. The file itself is left untouched on that path.
        /// </summary>
        static void ReadJsonConfig()
        {
            try
            {
                // check if config file is present
                FileInfo finfo = new FileInfo(ConfigFilePath);
                if (finfo.Exists)
                {
                    JObject jsonConfig = JObject.Parse(File.ReadAllText(ConfigFilePath));

                    // create a json serializer which will use/handle JsonEncrypt attribute.
                    var serializer = JsonSerializer.Create(new JsonSerializerSettings
                    {
                        UseEncryptionAttribute = true,
                    });

                    // check that the settings version is known by the application
                    if (SettingsVersion == (string)jsonConfig.Property("Version").ToObject(typeof(string)))
                    {
                        // A file without a Hosting property keeps the current Hosting values
                        // unchanged.
                        JProperty jPropHosting = jsonConfig.Property("Hosting");
                        if (jPropHosting != null)
                        {
                            Hosting oHosting = (Hosting)jPropHosting.Value.ToObject(typeof(Hosting), serializer);
                            // Goes through the setter, which raises a Hosting change on the
                            // settings object.
                            Current.Hosting = oHosting;

                            // This forwarder is attached only to a Hosting object loaded here. A
                            // Hosting object that only received defaults does not report its
                            // setter changes to the settings object.
                            Current.Hosting.PropertyChanged += (object o, PropertyChangedEventArgs e) =>
                             {
                                 ServiceHostSettings.Current.FirePropertyChanged("Hosting");
                             };
                        }
                    }
                    else
                    {
                        throw new InvalidDataException("Invalid config file version");
                    }
                }
                else
                {
                    // No file yet, so defaults are filled in and the file is created. If writing
                    // fails, WriteJsonConfig rethrows and the catch below applies defaults again.
                    ServiceHostSettings.SetDefaults();
                    ServiceHostSettings.WriteJsonConfig();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in ReadJsonConfig: {0}", e.ToString());
                ServiceHostSettings.SetDefaults();
            }
        }

        /// <summary>
        /// Creates or truncates the config file and writes Version plus Hosting as indented JSON.
        /// Hosting is marked JsonIgnore on this class, so it is written through an anonymous object
        /// to produce the top-level shape that ReadJsonConfig expects.
        /// </summary>
        public static void WriteJsonConfig()
        {
            try
            {
                // FileShare.Read lets other readers open the file while it is being written.
                using (FileStream fs = File.Open(ConfigFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                {
                    using (StreamWriter sw = new StreamWriter(fs))
                    {
                        // create a json serializer which will use/handle JsonEncrypt attribute.
                        var serializer = JsonSerializer.Create(new JsonSerializerSettings
                        {
                            SerializeComments = true,
                            UseEncryptionAttribute = true,
                        });

                        var output = new { Version = ServiceHostSettings.SettingsVersion, Hosting = ServiceHostSettings.Current.Hosting };

                        var jsonObject = JObject.FromObject(output, serializer);
                        sw.WriteLine(jsonObject.ToString(Formatting.Indented));
                        sw.Close();
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in WriteJsonConfig: {0}", e.ToString());
                // Rethrows after printing, so Save can throw to its caller.
                throw;
            }
        }


        public event PropertyChangedEventHandler PropertyChanged;
        internal void FirePropertyChanged(string strProperyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(strProperyName));
            }
        }

    }
}
