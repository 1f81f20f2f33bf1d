/*
 * Exposes the plugins held by the server's plugin manager over HTTP routes under "plugins". It
 * lists every plugin, fetches one by id, and passes property validation, init, close and
 * system-creation requests on to a single plugin. Each per-plugin action repeats the same lookup
 * across every manager's id map. When nothing matches, it returns a not-found response built from
 * the action name and the id. Any exception is logged and then rethrown so that its original stack
 * trace is kept.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using Calbevia.DotNet.WebApi;
using System;
using System.ComponentModel.Composition;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;
using System.Linq;
using System.Collections.Generic;

namespace Calbevia.ACMServer.Controllers
{
    /// <summary>
    /// Every action requires an authenticated caller. The class-level route lets a bare "plugins"
    /// request fall through to Get. The action-level routes constrain ids to Guids, so a malformed
    /// id never reaches these methods.
    /// </summary>
    [Authorize]
    [RoutePrefix("plugins")]
    [Route("{action=Get}")]
    public class PluginsController : ApiController
    {
        /// <summary>
        /// Static, so one logger is shared by all controller instances and requests.
        /// </summary>
        private static ILog Logger { get; }
            = LogManager.GetLogger(typeof(PluginsController));

        /// <summary>
        /// Gets all external plugins (ipp)
        /// </summary>
        /// <returns>An <see cref="IEnumerable{ACMSPlugin}"/> of <see cref="ACMSPlugin"/>(s).</returns>
        public IEnumerable<ACMSPlugin> Get()
        {
            try
            {
                // Flattens the plugins of every manager into one sequence, keeping the order of
                // the managers and then of each manager's values.
                return VideoOSACMServer.PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values);
            }
            catch (Exception e)
            {
                // A bare rethrow follows, so Web API still turns the exception into an error
                // response after it is logged.
                Helper.LogUnexpectedException(e, Logger);
                throw;
            }
        }

        /// <summary>
        /// Gets an Acs plugin by plugin id.
        /// </summary>
        /// <param name="id">The id of the plugin to get.</param>
        /// <returns>An <see cref="HttpResponseMessage"/> containing the plugin that was found or a resource not found response if it was not found.</returns>
        [Route("{id:Guid}")]
        [ResponseType(typeof(ACMSPlugin))]
        public HttpResponseMessage GetPluginById(Guid id)
        {
            try
            {
                // Only managers whose map has the id as a key contribute their plugins, and the
                // Where then keeps those whose own Id equals it. SingleOrDefault gives null when
                // nothing matches. It throws when more than one plugin matches, for example when
                // two managers both hold the id, and that exception is logged and rethrown by the
                // catch below.
                var plugin = VideoOSACMServer.PluginManager.ACMPlugins.SelectMany(p => (p.Value.PluginsById.ContainsKey(id)) ?
                                p.Value.PluginsById.Values : Enumerable.Empty<ACMSPlugin>()).Where(p => p.Id == id).SingleOrDefault();

                // A null here means no manager holds the id, so the request takes the not-found
                // path instead of failing.
                if (plugin != null)
                {
                    return Request.CreateResponse(HttpStatusCode.OK, plugin);
                }

                // The action name and the id passed here identify which lookup failed.
                return Request.ResourceNotFoundResponse(
                    "GetPluginById",
                    id.ToString());
            }
            catch (Exception e)
            {
                Helper.LogUnexpectedException(e, Logger);
                throw;
            }
        }

        /// <summary>
        /// Validates a plugin's properties.
        /// </summary>
        /// <returns>An <see cref="HttpResponseMessage"/> containing the <see cref="ACMSPropertyValidationResult"/></returns>
        [Route("{id:Guid}/ValidateProperties")]
        [HttpPost]
        [ResponseType(typeof(ACMSPropertyValidationResult))]
        public HttpResponseMessage ValidateProperties(
            Guid id,
            [FromBody]IEnumerable<ACMSProperty> properties)
        {
            try
            {
                // Same lookup as GetPluginById, so duplicate ids across managers fail here in the
                // same way.
                var plugin = VideoOSACMServer.PluginManager.ACMPlugins.SelectMany(p => (p.Value.PluginsById.ContainsKey(id)) ?
                                p.Value.PluginsById.Values : Enumerable.Empty<ACMSPlugin>()).Where(p => p.Id == id).SingleOrDefault();

                if (plugin != null)
                {
                    // The plugin decides validity. Its result is returned with 200 whether or not
                    // the properties pass, so callers must read the result rather than rely on the
                    // status code.
                    var validationResult
                        = plugin.ValidateProperties(properties);
                    return Request.CreateResponse(
                        HttpStatusCode.OK,
                        validationResult);
                }

                return Request.ResourceNotFoundResponse(
                    "ValidateProperties",
                    id.ToString());
            }
            catch (Exception e)
            {
                Helper.LogUnexpectedException(e, Logger);
                throw;
            }
        }

        /// <summary>
        /// Send an Init Event to a plugin
        /// </summary>
        /// <param name="id">Plugin Id</param>
        /// <returns>An <see cref="HttpResponseMessage"/></returns>
        [Route("{id:Guid}/Init")]
        [HttpGet]
        [ResponseType(typeof(void))]
        public HttpResponseMessage Init(Guid id)
        {
            try
            {
                var plugin = VideoOSACMServer.PluginManager.ACMPlugins.SelectMany(p => (p.Value.PluginsById.ContainsKey(id)) ?
                                p.Value.PluginsById.Values : Enumerable.Empty<ACMSPlugin>()).Where(p => p.Id == id).SingleOrDefault();

                if (plugin != null)
                {
                    // Logged before Init runs, so the entry is written even if Init then throws.
                    Logger.Info("Initializing '{0}' : v{1} : {2}", plugin.Name, plugin.Version, plugin.BuildId);
                    plugin.Init();
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(
                    "Init",
                    id.ToString());
            }
            catch (Exception e)
            {
                Helper.LogUnexpectedException(e, Logger);
                throw;
            }
        }

        /// <summary>
        /// Send a Close Event to a plugin
        /// </summary>
        /// <param name="id">Plugin Id</param>
        /// <returns>An <see cref="HttpResponseMessage"/></returns>
        [Route("{id:Guid}/Close")]
        [HttpGet]
        [ResponseType(typeof(void))]
        public HttpResponseMessage Close(Guid id)
        {
            try
            {
                var plugin = VideoOSACMServer.PluginManager.ACMPlugins.SelectMany(p => (p.Value.PluginsById.ContainsKey(id)) ?
                                p.Value.PluginsById.Values : Enumerable.Empty<ACMSPlugin>()).Where(p => p.Id == id).SingleOrDefault();

                if (plugin != null)
                {
                    // Only the plugin's own Close runs; the plugin stays in its manager's map and
                    // can still be looked up by later requests.
                    plugin.Close();
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(
                    "Close",
                    id.ToString());
            }
            catch (Exception e)
            {
                Helper.LogUnexpectedException(e, Logger);
                throw;
            }
        }

        /// <summary>
        /// Creates a system.
        /// </summary>
        /// <param name="pluginId">The plugin id.</param>
        /// <returns>An <see cref="HttpResponseMessage"/> containing the result of creating the system.</returns>
        [Route("{pluginId:Guid}/CreateSystem")]
        [HttpPost]
        [ResponseType(typeof(Guid))]
        public HttpResponseMessage CreateSystem(
            Guid pluginId,
            [FromBody]Guid systemId)
        {
            try
            {
                var plugin = VideoOSACMServer.PluginManager.ACMPlugins.SelectMany(p => (p.Value.PluginsById.ContainsKey(pluginId)) ?
                                p.Value.PluginsById.Values : Enumerable.Empty<ACMSPlugin>()).Where(p => p.Id == pluginId).SingleOrDefault();

                if (plugin != null)
                {
                    // The system id comes from the request body, while the plugin id comes from
                    // the route. The value the plugin returns becomes the response body.
                    var systemIntegrationId = plugin.CreateSystem(systemId);

                    return Request.CreateResponse(
                        HttpStatusCode.OK,
                        systemIntegrationId);
                }

                return Request.ResourceNotFoundResponse(
                    "CreateSystem",
                    pluginId.ToString());
            }
            catch (Exception e)
            {
                Helper.LogUnexpectedException(e, Logger);
                throw;
            }
        }
    }
}
