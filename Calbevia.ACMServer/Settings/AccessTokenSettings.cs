/*
 * Holds the access-token options, which are the token lifetime and the user name and password a
 * client gives, and raises PropertyChanged from every setter. This lets the owning settings object
 * forward any change here as a change to its AccessTokenSettings entry.
 */
using System;
using System.ComponentModel;

namespace Calbevia.ACMServer.Settings
{
    public class AccessTokenSettings : INotifyPropertyChanged
    {
        #region Property change handlers
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// The null check is needed because the event is null until a handler is attached, and
        /// invoking it then would throw.
        /// </summary>
        internal void FirePropertyChanged(string strProperyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(strProperyName));
            }
        }
        #endregion

        /// <summary>
        /// One day, written 1.00:00:00 in the days.hours:minutes:seconds form the Description
        /// gives; 0.02:30:00 would mean two and a half hours.
        /// </summary>
        private TimeSpan m_tsExpiresAfter = TimeSpan.FromDays(1.0);

        [Description("This is the time allocated before the authorization token expires. The format is [days].[hours-2digit]:[minute-2digit]:[second-2digit].[millisecond-7digit]. Default is 1 day")]
        public TimeSpan TokenExpiresAfter
        {
            get { return m_tsExpiresAfter; }
            // The event is raised even when the new value equals the old one.
            set
            {
                m_tsExpiresAfter = value;
                FirePropertyChanged(nameof(TokenExpiresAfter));
            }
        }

        private string m_strUserName = string.Empty;

        [Description("The user name that a client gives to get an authorization token. No token is issued while it is empty")]
        public string UserName
        {
            get { return m_strUserName; }
            set
            {
                m_strUserName = value;
                FirePropertyChanged(nameof(UserName));
            }
        }

        private string m_strPassword = string.Empty;

        [Description("The password that goes with the UserName")]
        public string Password
        {
            get { return m_strPassword; }
            set
            {
                m_strPassword = value;
                FirePropertyChanged(nameof(Password));
            }
        }
    }
}
