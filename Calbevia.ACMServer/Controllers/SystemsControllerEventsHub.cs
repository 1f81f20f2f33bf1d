/*
 * Declares an empty SignalR hub that clients reach under the name SystemEvents.
 */
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Hubs;

namespace Calbevia.ACMServer.Controllers
{
    [HubName("SystemEvents")]
    public class SystemsControllerEventsHub : Hub
    {
    }
}
