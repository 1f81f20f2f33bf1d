using System;
using System.ComponentModel;
using System.Reflection;
using System.IO;

using Calbevia.DotNet.Json;
using Calbevia.DotNet.Json.Linq;

namespace Calbevia.ACMServer.Settings
{
    /// <summary>
    /// This class contains and represents state of VideoOSACMServerSettings.json config file 
    /// </summary>
    public class VideoOSACMServerSettings : INotifyPropertyChanged
    {
        #region Settings property handlers

        /// <summary>
        /// Notifies all consumers of VideoOSACMServerSettings when the property changed.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        internal void FirePropertyChanged(string strProperyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(strProperyName));
            }
        }

        private AccessTokenSettings m_oAccessTokenSettings = new AccessTokenSettings();
        public AccessTokenSettings TokenSettings
        {
            get { return m_oAccessTokenSettings; }
            set
            {
                m_oAccessTokenSettings = value;
                FirePropertyChanged(nameof(TokenSettings));
            }
        }

        /// <summary>
        /// Each new version of the VideoOSACMServerSettings.json must use a different settings version
        /// </summary>
        [JsonIgnore]
        public static Version SettingsVersion => Version.Parse(s_strVersion_Latest);

        /// <summary>
        /// The default message buffer size used when large collections are sent in batches. Default is 5000.
        /// </summary>
        [JsonIgnore]
        public static int SignalRDefaultMessageBufferSize { get; set; } = 5000;

        #endregion

        #region Local file system paths 
        /// <summary>
        /// Creates the current settings and loads the config file
        /// </summary>
        static VideoOSACMServerSettings()
        {
            // Static field initializers run before this body, so s_oCurrent already holds an
            // instance here. What this adds is the load from disk on first use of any static
            // member.
            if (Current == null)
            {
                s_oCurrent = new VideoOSACMServerSettings();
            }

            // ReadJsonConfig catches its own exceptions, so a missing, unreadable or mismatched
            // file never makes the type initializer fail. Current simply keeps its defaults.
            ReadJsonConfig();
        }

        [JsonIgnore]
        public static VideoOSACMServerSettings Current => s_oCurrent;
        private static VideoOSACMServerSettings s_oCurrent = new VideoOSACMServerSettings();
        private static readonly string s_strVersion_v1_0 = "1.0";
        /// <summary>
        /// Must stay below s_strVersion_v1_0. Static initializers run in textual order, so reading
        /// it earlier would yield null and make SettingsVersion throw in Version.Parse.
        /// </summary>
        private static readonly string s_strVersion_Latest = s_strVersion_v1_0;

        /// <summary>
        /// For accessing settings before the ACM Server loads the VideoOSACMServerSettings.json, we return the executing assembly path, but the settings themselves are
        /// loaded from the Environment.ProgramData/VideoOS/ServiceHost/Services/VideoOSACMServerService/VideoOSACMServerSettings.json 
        /// </summary>
        [JsonIgnore]
        public static string ExecutingAssemblyPath
        {
            get
            {
                // CodeBase is a file URI, not a path, so it is turned into a local path before the
                // directory is taken.
                Uri uri = new Uri(Assembly.GetExecutingAssembly().GetName(false).CodeBase);
                return Path.GetDirectoryName(uri.LocalPath);
            }
        }

        /// <summary>
        /// Create the ACM Server Host folder and return the path if it doesn't exists, otherwise return the path
        /// </summary>
        [JsonIgnore]
        public static string HostLocalPath
        {
            get
            {
                // Reading this property creates the folder when it is absent.
                // Directory.CreateDirectory also creates any missing parent folders.
                string strPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VideoOS", "ServiceHost");
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                return strPath;
            }
        }

        /// <summary>
        /// Create the Calbevia ACM Server Host/Services/VideoOSACMServerService folder and return the path if it doesn't exists, otherwise return the path
        /// </summary>
        [JsonIgnore]
        public static string AppLocalPath
        {
            get
            {
                string appDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                string strPath = Path.Combine(appDataFolder, "VideoOS", "ServiceHost", "Services", "VideoOSACMServerService");
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                return strPath;
            }
        }

        /// <summary>
        /// Create the Calbevia ACM Server Host/Plugins folder and return the path if it doesn't exists, otherwise return the path
        /// </summary>
        [JsonIgnore]
        public static string PluginsLocalPath
        {
            get
            {
                string strPath = Path.Combine(VideoOSACMServerSettings.AppLocalPath, "Plugins");
                if (!Directory.Exists(strPath))
                {
                    Directory.CreateDirectory(strPath);
                }
                return strPath;
            }
        }
        #endregion

        #region Config File Paths and Names

        /// <summary>
        /// Return the JSON config file name
        /// </summary>
        [JsonIgnore]
        public static string ConfigFileName => @"VideoOSACMServerSettings.json";

        /// <summary>
        /// The path to config file
        /// </summary>
        [JsonIgnore]
        public static string ConfigFilePath => Path.Combine(VideoOSACMServerSettings.AppLocalPath, ConfigFileName);

        /// <summary>
        /// The path to logging config file
        /// </summary>
        [JsonIgnore]
        public static string NLogConfigFilePath => Path.Combine(VideoOSACMServerSettings.AppLocalPath, NLogConfigFileName);

        /// <summary>
        /// Return the NLog config file name
        /// </summary>
        [JsonIgnore]
        public static string NLogConfigFileName => @"VideoOSACMServerAsmScannerNLog.xml";

        /// <summary>
        /// The path to the identity database file
        /// </summary>
        [JsonIgnore]
        public static string IdentityDatabaseFilePath => Path.Combine(VideoOSACMServerSettings.AppLocalPath, IdentityDatabaseFileName);

        /// <summary>
        /// Returns the identity database file name
        /// </summary>
        [JsonIgnore]
        public static string IdentityDatabaseFileName => @"VideoOSACMServerIdentity.sdf";
        #endregion

        #region API to load and save VideoOSACMServerSettings.JSON file

        /// <summary>
        /// Loads the config file into VideoOSACMServerSettings.Current
        /// </summary>
        public static void Load()
        {
            ReadJsonConfig();
        }

        /// <summary>
        /// Saves VideoOSACMServerSettings.Current  into the config file
        /// </summary>
        public static void Save()
        {
            WriteJsonConfig();
        }

        /// <summary>
        /// Reads JSON config into VideoOSACMServerSettings.Current or writes the default JSON data to disk if the file doesn't exists
        /// </summary>
        private static void ReadJsonConfig()
        {
            try
            {
                // With no file, the current in-memory values are written as the new file. A file
                // whose Version differs is rejected, and a matching file updates Current in place.
                // A file without a "Version" property fails at the lookup and ends in the catch
                // below.
                FileInfo config = new System.IO.FileInfo(ConfigFilePath);
                if (config.Exists)
                {
                    var data = File.ReadAllText(ConfigFilePath);
                    var jsonParsedData = JObject.Parse(data);
                    var serializer = JsonSerializer.Create(new JsonSerializerSettings() { UseEncryptionAttribute = true });
                    // Version objects are compared, so "1.0" and "1.0.0" differ: the first has
                    // Build -1, the second Build 0.
                    if (SettingsVersion == Version.Parse((jsonParsedData.Property("Version")).ToObject(typeof(string)) as string ))
                    {
                        var properties = jsonParsedData.Property("AccessTokenSettings");
                        if (properties != null)
                        {
                            // This replaces the TokenSettings instance, so handlers hooked to the
                            // previous one stop receiving its changes. The next line rewires
                            // forwarding under the name "AccessTokenSettings", while the setter
                            // itself reports "TokenSettings".
                            Current.TokenSettings = (properties.Value?.ToObject(typeof(AccessTokenSettings), serializer)) as AccessTokenSettings;
                            Current.TokenSettings.PropertyChanged += (o, e) => { Current.FirePropertyChanged("AccessTokenSettings"); };
                        }
                        properties = jsonParsedData.Property("SignalRDefaultMessageBufferSize");
                        if (properties != null)
                        {
                            // A missing or null value keeps the current static value, which is
                            // 5000 by default. The buffer size is static, not part of Current.
                            object oSignalRDefaultBufferSize = properties.Value?.ToObject(typeof(int), serializer);
                            if (oSignalRDefaultBufferSize != null)
                            {
                                SignalRDefaultMessageBufferSize = (int)oSignalRDefaultBufferSize;
                            }
                        }
                    }
                    else
                    {
                        // Caught just below, so a version mismatch leaves defaults in memory and
                        // the file on disk untouched.
                        throw new InvalidDataException("Invalid config file version");
                    }
                }
                else
                {
                    WriteJsonConfig();
                }
            }
            catch (Exception ex)
            {
                // Load and the static constructor see no exception; failures only reach the
                // console.
                Console.WriteLine("Error in ReadJsonConfig: {0}", ex.ToString());
            }
        }

        /// <summary>
        /// Writes VideoOSACMServerSettings.Current to disk
        /// </summary>
        public static void WriteJsonConfig()
        {
            try
            {
                // FileMode.Create truncates an existing file. FileShare.Read lets others read it
                // while this write is open.
                using (var fn = File.Open(ConfigFilePath, FileMode.Create, FileAccess.Write, FileShare.Read))
                using (StreamWriter sw = new StreamWriter(fn))
                {
                    // These member names become the JSON keys that ReadJsonConfig looks up, so
                    // renaming one stops that value from loading.
                    var oSettingsData = new { Version = SettingsVersion.ToString(), AccessTokenSettings = Current.TokenSettings, SignalRDefaultMessageBufferSize = SignalRDefaultMessageBufferSize };
                    JObject sessionObject = JObject.FromObject(oSettingsData, JsonSerializer.Create(new JsonSerializerSettings() { SerializeComments = true, UseEncryptionAttribute = true }));
                    sw.WriteLine(sessionObject.ToString(Formatting.Indented));
                    sw.Close();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error in WriteJsonConfig: {0}", ex.ToString());
                // Unlike reading, writing rethrows, so Save callers see failures. When called from
                // ReadJsonConfig, the outer catch there still swallows it.
                throw;
            }
        }
        #endregion
    }
}
