/*
 * Captures a snapshot of the machine, operating system, process and user from Environment when an
 * instance is created, and exposes each value as a settable property that raises PropertyChanged.
 * The environment variables are kept as a JSON string rather than a dictionary and are parsed back
 * only when ToPrint is asked to include them. HardwareID starts empty and must be assigned by the
 * caller. ToString and ToPrint render the values as aligned label lines.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Text;

namespace Calbevia.Host.Settings
{
    internal class LicenseId : INotifyPropertyChanged
    {
        /// <summary>
        /// Taken in UTC at construction. ToPrint shows only the long date part of this UTC value,
        /// with no time and no local conversion.
        /// </summary>
        DateTime m_dtCreationDate = DateTime.UtcNow;
        string m_strPlatform = Environment.OSVersion.VersionString;
        string m_strMachineName = Environment.MachineName;
        /// <summary>
        /// LogicalDrives returns this array by reference, so changing its elements raises no
        /// notification.
        /// </summary>
        string[] m_astrLogicalDrives = Environment.GetLogicalDrives();
        bool m_fIs64BitOS = Environment.Is64BitOperatingSystem;
        bool m_fIs64BitProcess = Environment.Is64BitProcess;
        int m_nProcessorCount = Environment.ProcessorCount;
        string m_strDomainName = Environment.UserDomainName;
        string m_strUserName = Environment.UserName;
        string m_strDotNetVersion = Environment.Version.ToString();
        /// <summary>
        /// Holds JSON text despite its prefix; the constructor fills it.
        /// </summary>
        string m_dictEnvironmentVariables = string.Empty;
        string m_strHardwareID = string.Empty;

        public LicenseId()
        {
            // Serializing the Hashtable returned by GetEnvironmentVariables produces a JSON object
            // of name-value pairs, which ToPrint later deserializes back into a Hashtable.
            m_dictEnvironmentVariables = Newtonsoft.Json.JsonConvert.SerializeObject(Environment.GetEnvironmentVariables());
        }

        public DateTime CreationDate
        {
            get
            {
                return m_dtCreationDate;
            }
            set
            {
                m_dtCreationDate = value;
                this.FirePropertyChanged("CreationDate");
            }
        }

        public string Platform
        {
            get
            {
                return m_strPlatform;
            }
            set
            {
                m_strPlatform = value;
                this.FirePropertyChanged("Platform");
            }
        }

        public string MachineName
        {
            get
            {
                return m_strMachineName;
            }
            set
            {
                m_strMachineName = value;
                this.FirePropertyChanged("MachineName");
            }
        }

        public string[] LogicalDrives
        {
            get
            {
                return m_astrLogicalDrives;
            }
            set
            {
                m_astrLogicalDrives = value;
                this.FirePropertyChanged("LogicalDrives");
            }
        }

        public bool Is64BitOS
        {
            get
            {
                return m_fIs64BitOS;
            }
            set
            {
                m_fIs64BitOS = value;
                this.FirePropertyChanged("Is64BitOS");
            }
        }

        public bool Is64BitProcess
        {
            get
            {
                return m_fIs64BitProcess;
            }
            set
            {
                m_fIs64BitProcess = value;
                this.FirePropertyChanged("Is64BitProcess");
            }
        }

        public int ProcessorCount
        {
            get
            {
                return m_nProcessorCount;
            }
            set
            {
                m_nProcessorCount = value;
                this.FirePropertyChanged("ProcessorCount");
            }
        }

        public string DomainName
        {
            get
            {
                return m_strDomainName;
            }
            set
            {
                m_strDomainName = value;
                this.FirePropertyChanged("DomainName");
            }
        }

        public string UserName
        {
            get
            {
                return m_strUserName;
            }
            set
            {
                m_strUserName = value;
                this.FirePropertyChanged("UserName");
            }
        }

        public string DotNetVersion
        {
            get
            {
                return m_strDotNetVersion;
            }
            set
            {
                m_strDotNetVersion = value;
                this.FirePropertyChanged("DotNetVersion");
            }
        }

        public string EnvironmentVariables
        {
            get
            {
                return m_dictEnvironmentVariables;
            }
            set
            {
                m_dictEnvironmentVariables = value;
                this.FirePropertyChanged("EnvironmentVariables");
            }
        }

        public string HardwareID
        {
            get
            {
                return m_strHardwareID;
            }
            set
            {
                m_strHardwareID = value;
                this.FirePropertyChanged("HardwareID");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Raises the event on every setter call, even when the new value equals the old one; with
        /// no subscribers it does nothing.
        /// </summary>
        internal void FirePropertyChanged(string strProperyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(strProperyName));
            }
        }

        /// <summary>
        /// Same as ToPrint(false), so the environment variable block is left out.
        /// </summary>
        public override string ToString()
        {
            return ToPrint(false);
        }

        /// <summary>
        /// Builds one CRLF-terminated label line per value in a fixed order, then optionally one
        /// line per environment variable.
        /// </summary>
        public string ToPrint(bool fPrintEnvVariables = false)
        {
            StringBuilder sb = new StringBuilder();
            string strFormat = string.Empty;
            int nCount = 0;

            sb.AppendFormat("Creation Date          : {0}\r\n", m_dtCreationDate.ToLongDateString());
            sb.AppendFormat("Hardware ID            : {0}\r\n", HardwareID);
            sb.AppendFormat("Platform               : {0}\r\n", Platform);
            sb.AppendFormat("Machine Name           : {0}\r\n", MachineName);
            sb.AppendFormat("Logical Drives         : {0}\r\n", string.Join(", ", LogicalDrives));
            sb.AppendFormat("Is 64-Bit OS           : {0}\r\n", Is64BitOS);
            sb.AppendFormat("Is 64-Bit Process      : {0}\r\n", Is64BitProcess);
            sb.AppendFormat("Processor Count        : {0}\r\n", ProcessorCount);
            sb.AppendFormat("Domain Name            : {0}\r\n", DomainName);
            sb.AppendFormat("User Name              : {0}\r\n", UserName);
            sb.AppendFormat("DotNet Version         : {0}\r\n", DotNetVersion);

            if (fPrintEnvVariables)
            {
                // Requires EnvironmentVariables to hold a JSON object. Entries come out in
                // Hashtable enumeration order, not sorted by name.
                foreach (DictionaryEntry entry in Newtonsoft.Json.JsonConvert.DeserializeObject<Hashtable>(EnvironmentVariables))
                {
                    // Only the first entry carries the Environment Variables label and the rest
                    // are indented. For example, PATH and TEMP give one labelled line and one
                    // continuation line.
                    if (nCount++ == 0)
                    {
                        strFormat = "Environment Variables  : {0}\r\n";
                    }
                    else
                    {
                        strFormat = "                       : {0}\r\n";
                    }
                    sb.AppendFormat(strFormat, string.Format("{0} => {1}", entry.Key, entry.Value));
                }
            }

            return sb.ToString();
        }
    }
}
