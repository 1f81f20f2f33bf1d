/*
 * Holds a composition container and the base addresses for a Windows service host, taking the
 * addresses from the settings when none are supplied.
 */
using System;
using System.Linq;
using System.Composition.Hosting;
using System.ServiceProcess;
using System.Collections.Generic;
using System.ComponentModel;
using System.Resources;

using NLog;
using System.Windows.Forms.Design;
using System.Collections;
using System.Windows.Forms;
using System.Windows.Forms.Design.Behavior;
using System.Drawing.Design;
using System.Composition;

using Calbevia.Host.Settings;
using Calbevia.DotNet.WindowsServiceHost;

using Calbevia.Host.Licensing;

namespace Calbevia.Host
{
    public class SvcHost : IWindowsServiceHost
    {

        public SvcHost(CompositionHost mefHost, IEnumerable<string> astrBaseAddresses = null)
        {
            Container = mefHost;

            // Null or empty input falls back to the settings list itself, so later in-place
            // changes to that list show up here too. Reading Current also triggers the settings
            // load.
            if (astrBaseAddresses == null || astrBaseAddresses.Count() == 0)
            {
                BaseAddresses = ServiceHostSettings.Current.Hosting.BaseAddresses;
            }
            else
            {
                BaseAddresses = astrBaseAddresses;
            }
        }

        public IEnumerable<string> BaseAddresses { get; private set; }

        public CompositionHost Container { get; set; } = null;



    }

}
