/*
 * Exposes the ACM systems held by the plugin manager as an authorized HTTP API under the "systems"
 * prefix. Each per-system action takes the same path: it flattens PluginManager.ACMPlugins into
 * their plugins and then their systems, picks the single system whose Id equals the route Guid,
 * and forwards the body or query values to that system or to one of its managers (configuration,
 * command, credential holder, state). A missing system produces a not-found response from
 * ResourceNotFoundResponse. A found one produces 200, carrying the forwarded call's return value
 * as the body when there is one. Exceptions are logged through Helper.LogUnexpectedException and
 * rethrown, and the controller reads only static, process-wide data: the plugin registry, its
 * logger and one shared state type.
 */
using Calbevia.ACMServer.Plugins;
using Calbevia.DotNet.Logging;
using Calbevia.DotNet.Net;
using Calbevia.DotNet.WebApi;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using static Calbevia.ACMServer.VideoOSACMServer;

namespace Calbevia.ACMServer.Controllers
{
    /// <summary>
    /// Authorization applies to every action of the controller, so a request that fails the
    /// configured authentication is rejected with 401 before any action body runs; that is the 401
    /// listed in each action's response docs.
    /// </summary>
    [Authorize]
    [RoutePrefix("systems")]
    [Route("{action=Get}")]
    public class SystemsController : ApiController
    {
        /// <summary>
        /// Static and created once per process, so all requests share one logger; it is only used
        /// when an unexpected exception is logged before being rethrown.
        /// </summary>
        private static ILog Logger { get; } = LogManager.GetLogger(typeof(SystemsController));

        #region Routing

        // GET systems

        /// <summary>
        /// Gets all loaded systems
        /// </summary>
        /// <returns>Systems</returns>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>   
        public IEnumerable<ACMSSystem> Get()
        {
            // No Route or verb attribute here: the controller-level "{action=Get}" route supplies
            // the path, and the Web API naming convention maps a method starting with "Get" to
            // HTTP GET.
            try
            {
                // Two SelectMany steps flatten the registry: each ACMPlugins entry's value holds
                // plugins keyed by id, and each plugin holds systems keyed by id. The result is a
                // lazy LINQ query, so the dictionaries are actually walked when the response is
                // serialized after this method returns, not inside this try block.
                return PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values).SelectMany(p => p.SystemsById.Values);
            }
            catch (Exception ex)
            {
                // Logs with this controller's logger before the exception leaves the action, so
                // the failure is recorded even though the client only sees the framework's error
                // response.
                Helper.LogUnexpectedException(ex, Logger);
                // A bare throw rethrows the same exception with its original stack trace, and Web
                // API turns the unhandled exception into a 500 Internal Server Error response.
                throw;
            }
        }

        /// <summary>
        /// Gets a system
        /// </summary>
        /// <param name="id">System id</param>
        /// <returns>System</returns>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}")]
        [HttpGet]
        [ResponseType(typeof(ACMSSystem))]
        public HttpResponseMessage GetSystemById(Guid id)
        {
            try
            {
                // The lookup keeps only plugins whose SystemsById has the key, then filters their
                // systems by Id. Example: if plugin A holds {g1, g2} and plugin B holds {g3}, id
                // g2 yields A's two systems, and the Where leaves just g2. SingleOrDefault returns
                // null when nothing matches and throws InvalidOperationException when two systems
                // match, for example the same Guid in two plugins; that exception goes to the
                // catch block. The same query is repeated in every per-system action below.
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                // A null here means no plugin holds a system with this Guid; only then is the
                // not-found branch taken.
                if (system != null)
                {
                    // The system object itself is the response body, serialized by the configured
                    // formatter.
                    return Request.CreateResponse(HttpStatusCode.OK, system);
                }
                // GetCurrentMethod().Name gives the action's own name (here "GetSystemById"),
                // which is passed with the requested id so the not-found response can report which
                // call and which system failed.
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <param name="acConfig">Configuration</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/Init")]
        [HttpPost]
        [ResponseType(typeof(void))]
        public HttpResponseMessage Init(Guid id, [FromBody] ACMSConfiguration acConfig)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // The posted configuration goes straight to the system. Only a 200 with no
                    // body follows, so the client learns of a failure only through a thrown
                    // exception.
                    system.Init(acConfig);
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>              
        [Route("{id:Guid}/Close")]
        [HttpGet]
        [ResponseType(typeof(void))]
        public HttpResponseMessage Close(Guid id)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Close is exposed as a GET, and always calls the system's Close with true;
                    // the caller cannot choose the flag.
                    system.Close(true);
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <param name="acProps">Properties</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/SetProperties")]
        [HttpPost]
        [ResponseType(typeof(void))]
        public HttpResponseMessage SetProperties(Guid id, [FromBody] IEnumerable<ACMSProperty> acProps)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // The posted property collection is handed over unchanged. A missing body
                    // reaches SetProperties as null, and how that is handled is up to the system.
                    system.SetProperties(acProps);
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>         
        [Route("{id:Guid}/PersonalizedLoginSupportedGet")]
        [HttpGet]
        [ResponseType(typeof(bool))]
        public HttpResponseMessage PersonalizedLoginSupportedGet(Guid id)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Reads a property rather than calling a method; the boolean is returned as
                    // the body of the 200 response.
                    var res = system.PersonalizedLoginSupported;
                    return Request.CreateResponse(HttpStatusCode.OK, res);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <param name="credentials">Login credentials</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>       
        [Route("{id:Guid}/ValidateUserCredentials")]
        [HttpPost]
        [ResponseType(typeof(bool))]
        public HttpResponseMessage ValidateUserCredentials(Guid id, [FromBody] ACMSLoginCredentials credentials)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Only the username and password are taken from the body. If the body is
                    // absent, credentials is null, and reading its members throws, which is logged
                    // and rethrown like any other failure.
                    var res = system.ValidateUserCredentials(credentials.Username, credentials.Password);
                    return Request.CreateResponse(HttpStatusCode.OK, res);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>         
        [Route("{id:Guid}/StartFetchPersonalizedConfiguration")]
        [HttpPost]
        [ResponseType(typeof(bool))]
        public HttpResponseMessage StartFetchPersonalizedConfiguration(Guid id, [FromBody] ACMSFetchRequest fetchRequest, string configVersion)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // configVersion is a simple type without FromBody, so Web API binds it from
                    // the query string, while credentials and RequestStart come from the nested
                    // fields of the posted fetch request. The manager's boolean result becomes the
                    // response body.
                    var res = system.ConfigurationManager.StartFetchPersonalizedConfiguration(fetchRequest.Credentials.Username, fetchRequest.Credentials.Password, configVersion, fetchRequest.RequestStart);
                    return Request.CreateResponse(HttpStatusCode.OK, res);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <param name="userName">Username</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>               
        [Route("{id:Guid}/CancelFetchPersonalizedConfiguration")]
        [HttpGet]
        [ResponseType(typeof(void))]
        public HttpResponseMessage CancelFetchPersonalizedConfiguration(Guid id, string userName)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // The userName query value passes through UriEncoding.DecodeUriParameter
                    // before use, so the manager receives the decoded name rather than the raw
                    // string from the URL.
                    system.ConfigurationManager.CancelFetchPersonalizedConfiguration(UriEncoding.DecodeUriParameter(userName)); 
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>         
        [Route("{id:Guid}/AlarmChanged")]
        [HttpPost]
        [ResponseType(typeof(void))]
        public HttpResponseMessage AlarmChanged(Guid id, [FromBody] ACMSAlarmChangedEventArgs e)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // The posted event arguments are forwarded as a notification; nothing from the
                    // system is returned to the caller beyond the 200.
                    system.AlarmChanged(e);
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/ExecutePersonalizedCommand/{cmdType}")]
        [HttpPost]
        [ResponseType(typeof(ACMSCommandResult))]
        public HttpResponseMessage ExecutePersonalizedCommand(Guid id, [FromBody] ACMSPersonalizedExecCmdInfo cmdInfo)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // The "{cmdType}" segment in this route has no matching parameter, so the
                    // command type that is used comes from cmdInfo.CommandTypeId in the body,
                    // together with the instance id and the user's name and password.
                    var res = system.CommandManager.ExecutePersonalizedCommand(cmdInfo.OperationalInstanceId, cmdInfo.CommandTypeId, cmdInfo.UserName, cmdInfo.Password);
                    return Request.CreateResponse(HttpStatusCode.OK, res);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/ExecuteCommand/{cmdType}")]
        [HttpPost]
        [ResponseType(typeof(ACMSCommandResult))]
        public HttpResponseMessage ExecuteCommand(Guid id, [FromBody] string strOperationableInstanceId, string cmdType)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Here the body is a single string, the operationable instance id, while
                    // cmdType is bound from the route segment; the command manager's result object
                    // is returned as the body.
                    var res = system.CommandManager.ExecuteCommand(strOperationableInstanceId, cmdType);
                    return Request.CreateResponse(HttpStatusCode.OK, res);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <param name="acConfig">Configuration</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>     
        [Route("{id:Guid}/ApplyConfiguration")]
        [HttpPost]
        [ResponseType(typeof(void))]
        public HttpResponseMessage ApplyConfiguration(Guid id, [FromBody] ACMSConfiguration acConfig)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Unlike Init, which hands the configuration to the system itself, this route
                    // sends it to the system's configuration manager.
                    system.ConfigurationManager.ApplyConfiguration(acConfig);
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>       
        [Route("{id:Guid}/StartFetchConfiguration")]
        [HttpPost]
        [ResponseType(typeof(void))]
        public HttpResponseMessage StartFetchConfiguration(Guid id, [FromBody] ACMSFetchRequest fetchRequest)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Of the posted fetch request only RequestStart is used; its credentials are
                    // not read on this route, unlike the personalized fetch above.
                    system.ConfigurationManager.StartFetchConfiguration(fetchRequest.RequestStart);
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/CancelFetchConfiguration")]
        [HttpGet]
        [ResponseType(typeof(void))]
        public HttpResponseMessage CancelFetchConfiguration(Guid id)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Takes no arguments beyond the system id and is exposed as a GET, as is the
                    // personalized cancel route.
                    system.ConfigurationManager.CancelFetchConfiguration();
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>         
        [Route("{id:Guid}/OnConfigurationUpdate")]
        [HttpGet]
        [ResponseType(typeof(void))]
        public HttpResponseMessage OnConfigurationUpdate(Guid id)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Triggered by a GET with no body; the route only signals the system, and any
                    // data it needs must come from the system's own state.
                    system.OnConfigurationUpdate();
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>         
        [Route("{id:Guid}/Connect")]
        [HttpGet]
        [ResponseType(typeof(void))]
        public HttpResponseMessage Connect(Guid id)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Connect and Disconnect both use GET, take only the system id, and return an
                    // empty 200 once the call returns.
                    system.Connect();
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>         
        [Route("{id:Guid}/Disconnect")]
        [HttpGet]
        [ResponseType(typeof(void))]
        public HttpResponseMessage Disconnect(Guid id)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Mirrors Connect: the call is made synchronously inside the request, so a
                    // slow disconnect holds the HTTP response until it finishes.
                    system.Disconnect();
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>                   
        [Route("{id:Guid}/OperationableInstanceEnabledStateChanged/")]
        [HttpPost]
        [ResponseType(typeof(void))]
        public HttpResponseMessage OperationableInstanceEnabledStateChanged(Guid id, [FromBody] ACMSBooleanList data)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // The posted ACMSBooleanList is converted with its Get method, and only that
                    // converted value reaches the configuration manager. A null body makes this
                    // call throw, which ends in the catch block.
                    var dataObj = data.Get();
                    system.ConfigurationManager.OperationableInstanceEnabledStateChanged(dataObj);
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/EventTypeEnabledStateChanged/")]
        [HttpPost]
        [ResponseType(typeof(void))]
        public HttpResponseMessage EventTypeEnabledStateChanged(Guid id, [FromBody] IEnumerable<Tuple<string, bool>> data)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // The posted sequence of (string, bool) pairs is passed through as is, without
                    // conversion or validation here.
                    system.ConfigurationManager.EventTypeEnabledStateChanged(data);
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/CreateCredentialHolder/")]
        [HttpPost]
        [ResponseType(typeof(void))]
        public HttpResponseMessage CreateCredentialHolder(Guid id, [FromBody] IEnumerable<string> data)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // ToList turns the posted sequence into a list once, so it can be both counted
                    // and indexed; a null body stays null through the null-conditional operator.
                    var dataList = data?.ToList();
                    // The body must hold at least two strings, used by position: for ["x", "y",
                    // "z"] the call receives "x" and "y", and "z" is ignored. With fewer than two,
                    // or no body, nothing is created but the response is still 200.
                    if (dataList != null && dataList.Count >= 2)
                    {
                        system.CredentialHolderManager.CreateCredentialHolder(dataList[0], dataList[1]);
                    }
                    return Request.CreateResponse(HttpStatusCode.OK);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }


        /// <param name="id">System id</param>
        /// <param name="credId">CrendetialHolder</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/GetCredentialHolder/{credId}")]
        [HttpGet]
        [ResponseType(typeof(ACMSCredentialHolder))]
        public HttpResponseMessage GetCredentialHolder(Guid id, string credId)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // The credential holder id comes from a route segment and is decoded with
                    // UriEncoding.DecodeUriParameter before lookup; whatever the manager returns,
                    // including null, is sent with status 200.
                    var res = system.CredentialHolderManager.GetCredentialHolder(UriEncoding.DecodeUriParameter(credId));
                    return Request.CreateResponse(HttpStatusCode.OK, res);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <param name="filter">Filter</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/SearchCredentialHolders")]
        [HttpPost]
        [ResponseType(typeof(ACMSCredentialHolderSearchResults))]
        public HttpResponseMessage SearchCredentialHolders(Guid id, [FromBody] ACMSSearchCredentialHoldersFilter filter)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {  
                    // The posted filter goes unchanged to the credential holder manager, and its
                    // search results object becomes the body.
                    var res = system.CredentialHolderManager.SearchCredentialHolders(filter);
                    return Request.CreateResponse(HttpStatusCode.OK, res);

                }
                
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>              
        [Route("{id:Guid}/GetSystemConnectionState")]
        [HttpGet]
        [ResponseType(typeof(ACMSState))]
        public HttpResponseMessage GetSystemConnectionState(Guid id)
        {
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Asks the state manager for the server connection state of this system,
                    // returned as the body of a 200 response.
                    var res = system.StateManager.GetServerConnectionState();
                    return Request.CreateResponse(HttpStatusCode.OK, res);
                }
                return Request.ResourceNotFoundResponse(MethodBase.GetCurrentMethod().Name, id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        #endregion

        /// <param name="id">System id</param>
        /// <response code="200">Ok</response>
        /// <response code="401">Unauthorized</response>        
        [Route("{id:Guid}/GetStates")]
        [HttpPost]
        [ResponseType(typeof(IEnumerable<ACMSState>))]
        public async Task<HttpResponseMessage> GetStates(Guid id, [FromBody] IEnumerable<string> operationableInstanceIds)
        {
            // This is the only asynchronous action. It is outside the Routing region but is still
            // routed by its own Route attribute, and the try block also covers the awaited call,
            // so its faults are logged the same way.
            try
            {
                var system = PluginManager.ACMPlugins.SelectMany(p => p.Value.PluginsById.Values)
                    .SelectMany(p => p.SystemsById.ContainsKey(id) ? p.SystemsById.Values : Enumerable.Empty<ACMSSystem>())
                    .Where(p => p.Id == id)
                    .SingleOrDefault();

                if (system != null)
                {
                    // Awaiting frees the request thread while the state manager collects the
                    // states for the posted operationable instance ids.
                    var res = await system.StateManager.GetStatesAsync(operationableInstanceIds);
                    // A null result is replaced by an empty sequence, so the client always
                    // receives a JSON array: [] rather than null when no states come back.
                    return Request.CreateResponse(HttpStatusCode.OK, res ?? Enumerable.Empty<ACMSState>());
                }
                // nameof is used instead of MethodBase.GetCurrentMethod(), because inside an async
                // method that call reports the compiler-generated state machine method rather than
                // "GetStates".
                return Request.ResourceNotFoundResponse(nameof(GetStates), id.ToString());
            }
            catch (Exception ex)
            {
                Helper.LogUnexpectedException(ex, Logger);
                throw;
            }
        }

        /// <summary>
        /// A single instance is created when the class is initialized and shared by all code in the
        /// assembly through this internal static field. It is built with an empty ACMSProperty list
        /// and an empty string list.
        /// </summary>
        internal static ACMSStateType StateGenericUnknown = new ACMSStateType("StateMipPluginGenericUnknown", "Device State Unknown", "GenericDevice.png", new List<ACMSProperty>(), new List<string>());
    }
}
