/*
 * Declares an empty Web API controller that defines no actions of its own.
 */
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using Calbevia.DotNet.Logging;
using Calbevia.ACMServer.Plugins;

namespace Calbevia.ACMServer.Controllers
{
    public class PropertiesController : ApiController
    {
    }
}
