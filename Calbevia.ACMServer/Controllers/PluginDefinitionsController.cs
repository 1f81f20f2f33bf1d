/*
 * Serves the definitions of the loaded plugins to authorized callers: the full list at the route
 * prefix, and one definition looked up by its Guid. Both actions read
 * VideoOSACMServer.PluginManager.ACMPlugins. Any exception thrown inside an action body is logged
 * through Helper and then rethrown.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using Calbevia.DotNet.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Web.Http;
using System.Web.Http.Description;

namespace Calbevia.ACMServer.Controllers
{
    [Authorize]
    [RoutePrefix("plugindefinitions")]
    [Route("{action=Get}")]
    public class PluginDefinitionsController : ApiController
    {
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(PluginDefinitionsController));

        /// <summary>
        /// Gets the definitions of the loaded plugins
        /// </summary>
        public IEnumerable<ACMSPluginDefinition> Get()
        {
            try
            {
                // Select is deferred, so the plugins are read only when the result is enumerated
                // for serialization, after this method has returned.
                return VideoOSACMServer.PluginManager.ACMPlugins.Select(p => p.Value.PluginDefinition);
            }
            catch (Exception e)
            {
                Helper.LogUnexpectedException(e, Logger);
                // A bare throw keeps the original stack trace of the exception after it has been
                // logged.
                throw;
            }
        }

        /// <summary>
        /// Gets a plugin definition by id.
        /// </summary>
        [Route("{id:Guid}")]
        [ResponseType(typeof(ACMSPluginDefinition))]
        public HttpResponseMessage GetPluginDefinitionById(Guid id)
        {
            try
            {
                // FirstOrDefault takes the first definition with this Id in enumeration order, or
                // null when none matches.
                var definition = VideoOSACMServer.PluginManager.ACMPlugins.Select(p => p.Value.PluginDefinition).Where(d => d.Id == id).FirstOrDefault();
                if (definition != null)
                {
                    return Request.CreateResponse(HttpStatusCode.OK, definition);
                }
                // With no match, the response comes from ResourceNotFoundResponse, given the
                // action name and the id as text.
                return Request.ResourceNotFoundResponse("GetPluginDefinitionById", id.ToString());
            }
            catch (Exception e)
            {
                Helper.LogUnexpectedException(e, Logger);
                throw;
            }
        }
    }
}
