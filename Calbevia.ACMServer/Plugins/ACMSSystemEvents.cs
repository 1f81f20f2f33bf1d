using System.Collections.Generic;
using Calbevia.ACMServer.Controllers;
using Calbevia.DotNet.Logging;
using Microsoft.AspNet.SignalR;

namespace Calbevia.ACMServer.Plugins
{
    /// <summary>
    /// Contains helper extensions of the `ACSystem` class to fire events to SignalR hub.
    /// </summary>
    public static class ACMSSystemEvents
    {
        /// <summary>
        /// Logger private member.
        /// </summary>
        private static ILog _logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fire the `FetchConfigurationStatusChanged` event to the SignalR hub.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="args"></param>
        public static void FireFetchConfigurationStatusChanged(this ACMSSystem system, ACMSFetchConfigurationStatusChangedEventArgs args)
        {
            // Clients.All is dynamic, so the method name called below is the client-side handler
            // name and is not checked at compile time. Renaming it breaks the clients without any
            // build error.
            var hub = GlobalHost.ConnectionManager.GetHubContext<SystemsControllerEventsHub>();

            PerfLog.Execute("ACMSSystemEvents.FireFetchConfigurationStatusChanged->OnFetchConfigurationStatusChanged", _logger, () =>
            {
                // Every connected client receives this for every system. system.Id is sent so that
                // clients can tell the systems apart.
                hub.Clients.All.OnFetchConfigurationStatusChanged(system.Id, args);
            });
        }

        /// <summary>
        /// Fire the `FetchPersonalizedConfigurationStatusChanged` event to the SignalR hub.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="args"></param>
        public static void FireFetchPersonalizedConfigurationStatusChanged(this ACMSSystem system, ACMSFetchPersonalizedConfigurationStatusChangedEventArgs args)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<SystemsControllerEventsHub>();

            PerfLog.Execute("ACMSSystemEvents.FireFetchPersonalizedConfigurationStatusChanged->OnFetchPersonalizedConfigurationStatusChanged", _logger, () =>
            {
                // The personalized status also goes to all clients, and its args carry the
                // username.
                hub.Clients.All.OnFetchPersonalizedConfigurationStatusChanged(system.Id, args);
            });
        }

        /// <summary>
        /// Fire the `OnCredentialHoldersChanged` event to the SignalR hub. 
        /// </summary>
        /// <param name="system"></param>
        /// <param name="credHolders"></param>
        public static void FireCredentialHoldersChanged(this ACMSSystem system, IEnumerable<ACMSCredentialHolder> credHolders)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<SystemsControllerEventsHub>();

            PerfLog.Execute("ACMSSystemEvents.FireCredentialHoldersChanged->OnCredentialHoldersChanged", _logger, () =>
            {
                // The sequence is passed to SignalR as it is, so a lazy sequence is enumerated
                // when SignalR serializes it, not here.
                hub.Clients.All.OnCredentialHoldersChanged(system.Id, credHolders);
            });
        }

        /// <summary>
        /// Fire the `OnCredentialHoldersInvalidated` event to the SignalR hub.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="credHolderIds"></param>
        public static void FireCredentialHoldersInvalidated(this ACMSSystem system, IEnumerable<string> credHolderIds)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<SystemsControllerEventsHub>();

            PerfLog.Execute("ACMSSystemEvents.FireCredentialHoldersInvalidated->OnCredentialHoldersInvalidated", _logger, () =>
            {
                hub.Clients.All.OnCredentialHoldersInvalidated(system.Id, credHolderIds);
            });
        }

        /// <summary>
        /// Fire the `OnEventsOccured` event to the SignalR hub.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="evt"></param>
        public static void FireEventsOccured(this ACMSSystem system, ACMSEvent evt)
        {
            // A single event is wrapped in a one-element array, so clients always receive a
            // collection from OnEventsOccured.
            FireEventsOccured(system, new[] {evt});
        }

        /// <summary>
        /// Fire the `OnEventsOccured` event to the SignalR hub.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="events"></param>
        public static void FireEventsOccured(this ACMSSystem system, IEnumerable<ACMSEvent> events)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<SystemsControllerEventsHub>();

            PerfLog.Execute("ACMSSystemEvents.FireEventsOccured->OnEventsOccured", _logger, () =>
            {
                hub.Clients.All.OnEventsOccured(system.Id, events);
            });
        }

        /// <summary>
        /// Fire the `OnAlarmsChanged` event to the SignalR hub.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="alarm"></param>
        public static void FireAlarmChanged(this ACMSSystem system, ACMSAlarm alarm)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<SystemsControllerEventsHub>();

            PerfLog.Execute("ACMSSystemEvents.FireAlarmChanged->OnAlarmChanged", _logger, () =>
            {
                // The client method here is OnAlarmChanged, singular, and it takes one alarm
                // rather than a collection.
                hub.Clients.All.OnAlarmChanged(system.Id, alarm);
            });
        }
 
        /// <summary>
        /// Fire the `OnStatesChanged` event to the SignalR hub.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="state"></param>
        public static void FireStatesChanged(this ACMSSystem system, ACMSState state)
        {
            // A single state is wrapped in a one-element array, so clients always receive a
            // collection from OnStatesChanged.
            FireStatesChanged(system, new[] { state });
        }

        /// <summary>
        /// Fire the `OnStatesChanged` event to the SignalR hub.
        /// </summary>
        /// <param name="system"></param>
        /// <param name="states"></param>
        public static void FireStatesChanged(this ACMSSystem system, IEnumerable<ACMSState> states)
        {
            var hub = GlobalHost.ConnectionManager.GetHubContext<SystemsControllerEventsHub>();

            PerfLog.Execute("ACMSSystemEvents.FireStatesChanged->OnStatesChanged", _logger, () =>
            {
                hub.Clients.All.OnStatesChanged(system.Id, states);
            });
        }
    }
}
