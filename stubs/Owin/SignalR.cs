// Replacement for SignalR 2 (Microsoft.AspNet.SignalR.Core, not served): server-to-client calls only. A client connects to
// {base}/signalr with a GET and keeps the streaming response open; each call made through a hub context reaches every
// connected client as one event-stream line: data: {"H":hub,"M":method,"A":[arguments]}.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;

namespace Microsoft.AspNet.SignalR
{
    /// <summary>
    /// Hubs carry no server methods or client-to-server calls here. Hub is empty, and a hub context
    /// offers only Clients.All. Each dynamic call on Clients.All is serialized to JSON and queued
    /// on every open /signalr stream, with none of the real SignalR negotiation, transports, groups
    /// or connection events.
    /// </summary>
    public abstract class Hub
    {
    }

    public class HubConfiguration
    {
        public bool EnableDetailedErrors { get; set; }
        public bool EnableJavaScriptProxies { get; set; }
    }

    public class HostConfiguration
    {
        /// <summary>
        /// How many undelivered messages a client may hold; older ones are dropped
        /// </summary>
        public int DefaultMessageBufferSize { get; set; } = 1000;
    }

    public interface IHubContext
    {
        dynamic Clients { get; }
    }

    public static class GlobalHost
    {
        public static HostConfiguration Configuration { get; } = new HostConfiguration();

        public static ConnectionManager ConnectionManager { get; } = new ConnectionManager();
    }

    /// <summary>
    /// The clients connected to the hubs
    /// </summary>
    public class ConnectionManager
    {
        private readonly ConcurrentDictionary<ClientConnection, byte> m_oConnections = new ConcurrentDictionary<ClientConnection, byte>();

        public IHubContext GetHubContext<THub>() where THub : Hub
        {
            var strHubName = typeof(THub).GetCustomAttribute<HubNameAttribute>()?.HubName ?? typeof(THub).Name;
            return new HubContext(this, strHubName);
        }

        internal void Add(ClientConnection oConnection) => m_oConnections[oConnection] = 0;

        internal void Remove(ClientConnection oConnection) => m_oConnections.TryRemove(oConnection, out _);

        internal void Broadcast(string strMessage)
        {
            foreach (var oConnection in m_oConnections.Keys)
            {
                oConnection.Enqueue(strMessage, GlobalHost.Configuration.DefaultMessageBufferSize);
            }
        }

        internal void CloseAll()
        {
            foreach (var oConnection in m_oConnections.Keys)
            {
                oConnection.Close();
            }
        }

        private class HubContext : IHubContext
        {
            public HubContext(ConnectionManager oManager, string strHubName)
            {
                Clients = new HubClients(new ClientProxy(oManager, strHubName));
            }

            public dynamic Clients { get; }
        }
    }

    public class HubClients
    {
        internal HubClients(ClientProxy oAll)
        {
            All = oAll;
        }

        public dynamic All { get; }
    }

    /// <summary>
    /// Any method called on it is sent to every client
    /// </summary>
    public class ClientProxy : DynamicObject
    {
        private readonly ConnectionManager m_oManager;
        private readonly string m_strHubName;

        internal ClientProxy(ConnectionManager oManager, string strHubName)
        {
            m_oManager = oManager;
            m_strHubName = strHubName;
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            m_oManager.Broadcast(JsonConvert.SerializeObject(new { H = m_strHubName, M = binder.Name, A = args }));
            // The task is already complete and does not wait for the message to be sent, unlike
            // SignalR, whose call returns the task of sending it.
            result = Task.CompletedTask;
            return true;
        }
    }

    internal class ClientConnection
    {
        private readonly Queue<string> m_aMessages = new Queue<string>();
        private readonly SemaphoreSlim m_oSignal = new SemaphoreSlim(0);
        private volatile bool m_fClosed;

        public void Enqueue(string strMessage, int nBufferSize)
        {
            lock (m_aMessages)
            {
                m_aMessages.Enqueue(strMessage);
                while (m_aMessages.Count > Math.Max(1, nBufferSize))
                {
                    m_aMessages.Dequeue();
                }
            }
            m_oSignal.Release();
        }

        public void Close()
        {
            m_fClosed = true;
            m_oSignal.Release();
        }

        /// <summary>
        /// The messages waiting, after waiting for one; empty once closed
        /// </summary>
        public async Task<string[]> NextAsync()
        {
            await m_oSignal.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            lock (m_aMessages)
            {
                var astrMessages = m_aMessages.ToArray();
                m_aMessages.Clear();
                return m_fClosed ? null : astrMessages;
            }
        }
    }
}

namespace Microsoft.AspNet.SignalR.Hubs
{
    [AttributeUsage(AttributeTargets.Class)]
    public class HubNameAttribute : Attribute
    {
        public HubNameAttribute(string strHubName)
        {
            HubName = strHubName;
        }

        public string HubName { get; }
    }
}

namespace Owin
{
    public static class SignalRAppBuilderExtensions
    {
        /// <summary>
        /// Keeps each GET of /signalr open as an event stream of the hub calls
        /// </summary>
        public static IAppBuilder MapSignalR(this IAppBuilder app, HubConfiguration oConfiguration)
        {
            // The HubConfiguration is ignored, and any GET whose path starts with /signalr opens a
            // stream. When no message arrives within ten seconds, a keep-alive comment line is
            // written instead.
            return app.Use(async (oContext, fnNext) =>
            {
                if (!oContext.Request.Path.StartsWith("/signalr", StringComparison.OrdinalIgnoreCase) || oContext.Request.Method != "GET")
                {
                    await fnNext();
                    return;
                }
                var oConnection = new ClientConnection();
                GlobalHost.ConnectionManager.Add(oConnection);
                try
                {
                    oContext.Response.StatusCode = 200;
                    oContext.Response.ContentType = "text/event-stream";
                    oContext.Response.SendChunked = true;
                    var oStream = oContext.Response.OutputStream;
                    var abHello = Encoding.UTF8.GetBytes(": connected\n\n");
                    await oStream.WriteAsync(abHello, 0, abHello.Length);
                    await oStream.FlushAsync();
                    string[] astrMessages;
                    while ((astrMessages = await oConnection.NextAsync()) != null)
                    {
                        var abData = Encoding.UTF8.GetBytes(astrMessages.Length == 0 ? ": keep-alive\n\n" : string.Concat(astrMessages.Select(m => "data: " + m + "\n\n")));
                        await oStream.WriteAsync(abData, 0, abData.Length);
                        await oStream.FlushAsync();
                    }
                }
                catch (Exception)
                {
                    // the client went away
                }
                finally
                {
                    GlobalHost.ConnectionManager.Remove(oConnection);
                }
            });
        }
    }
}
