/*
 * Builds the OWIN pipeline for the server in a fixed order: CORS for all origins, then an OAuth
 * token endpoint and bearer-token authentication, then SignalR hubs, then Web API. Web API is set
 * up with JSON-only camel-cased output, a debug logging message handler, shared exception
 * registration, and both attribute and conventional routes. Token lifetime and the SignalR message
 * buffer size come from VideoOSACMServerSettings. GetModel describes an OData entity model (plugin
 * definitions, plugins, icons, property definitions and property values) and the navigation links
 * between those sets.
 */
using Calbevia.ACMServer.Controllers;
using Calbevia.ACMServer.Exceptions;
using Calbevia.ACMServer.Identity;
using Calbevia.ACMServer.Plugins;
using Calbevia.ACMServer.Settings;
using Microsoft.AspNet.SignalR;
using Microsoft.Owin.Security.OAuth;
using Newtonsoft.Json.Serialization;
using Owin;
using System.Linq;
using System.Web.Http;

namespace Calbevia.ACMServer
{
    /// <summary>
    /// WebAPI and OData configuration
    /// </summary>
    class OwinWebApiStartup
    {
        private System.Type pluginDefinitionsControllerType = typeof(PluginDefinitionsController);

        /// <summary>
        /// Declares each OData entity set, its key and the properties it exposes, then links the
        /// sets together before building the EDM model.
        /// </summary>
        private static Microsoft.Data.Edm.IEdmModel GetModel()
        {
            var builder = new System.Web.Http.OData.Builder.ODataModelBuilder();
            // The model's schema namespace is taken from the CLR namespace of
            // ACMSPluginDefinition.
            builder.Namespace = typeof(ACMSPluginDefinition).Namespace;

            // The strings given here are the entity set names that appear in OData URLs, for
            // example "PluginDefs" or "Plugins".
            var pluginEntity = builder.EntitySet<ACMSPluginDefinition>("PluginDefs");
            var pluginInstanceEntity = builder.EntitySet<ACMSPlugin>("Plugins");
            var iconEntity = builder.EntitySet<ACMSIcon>("Icons"); //Image
            var propertyDefEntity = builder.EntitySet<ACMSPropertyDefinition>("PropertyDefs");
            var propertyInstanceEntity = builder.EntitySet<ACMSProperty>("Properties");

            #region ACMSPluginDefinition EntityType
            var pluginEntityType = pluginEntity.EntityType;
            pluginEntityType.HasKey(p => p.Id);

            // Matches the Name property.
            pluginEntityType.Property(p => p.Name);
            pluginEntityType.Property(p => p.Manufacturer);
            pluginEntityType.Property(p => p.Version);

            #endregion

            #region ACMSPlugin EntityType

            var pluginInstanceEntityType = pluginInstanceEntity.EntityType;
            pluginInstanceEntityType.HasKey(p => p.Id);

            pluginInstanceEntityType.Property(p => p.PluginDefId);
            pluginInstanceEntityType.Property(p => p.Name);
            pluginInstanceEntityType.Property(p => p.Version);

            #endregion

            #region ACMSIcon EntityType

            var iconEntityType = iconEntity.EntityType;
            // Icons are keyed by Key rather than Id, so Id is exported only as an ordinary
            // property.
            iconEntityType.HasKey(p => p.Key);

            iconEntityType.Property(p => p.Id);
            iconEntityType.Property(p => p.MediaType);
            iconEntityType.Ignore(p => p.Icon); //Do not export raw stream as member property
            #endregion

            #region ACMSPropertiesDefinition EntityType
            var propertyDefEntityType = propertyDefEntity.EntityType;
            // Property definitions and property values are both keyed by Key.
            propertyDefEntityType.HasKey(p => p.Key);

            propertyDefEntityType.Property(p => p.DefaultValue);
            propertyDefEntityType.Property(p => p.DisplayName);
            propertyDefEntityType.Property(p => p.Importance);
            propertyDefEntityType.Property(p => p.RequireReconnect);
            propertyDefEntityType.Property(p => p.ToolTip);
            propertyDefEntityType.Property(p => p.ValueType);
            #endregion

            #region ACMSProperty EnityType
            var propertyInstanceEntityType = propertyInstanceEntity.EntityType;
            propertyInstanceEntityType.HasKey(p => p.Key);
            propertyInstanceEntityType.Property(p => p.Value);

            #endregion

            // Navigation bindings make a plugin's Icons and PropertyDefinitions resolve to
            // entities in the Icons and PropertyDefs sets.
            pluginInstanceEntity.HasManyBinding<ACMSIcon>(p => p.Icons, iconEntity);
            pluginInstanceEntity.HasManyBinding<ACMSPropertyDefinition>(p => p.PropertyDefinitions, propertyDefEntity);

            // Links each property definition's ValueTypeProperties to entities in the Properties
            // set.
            propertyDefEntity.HasManyBinding<ACMSProperty>(p => p.ValueTypeProperties, propertyInstanceEntity);

            return builder.GetEdmModel();
        }

        public void ConfigureOAuth(IAppBuilder app)
        {
            // Because AllowInsecureHttp is false, the /token endpoint requires HTTPS. Issued
            // access tokens expire after the configured TokenEndpointPath lifetime, and
            // SimpleAuthorizationServerProvider decides whether credentials are accepted.
            var oAuthServerOptions = new OAuthAuthorizationServerOptions()
            {
                AllowInsecureHttp = false,
                TokenEndpointPath = new Microsoft.Owin.PathString("/token"),
                AccessTokenExpireTimeSpan = VideoOSACMServerSettings.Current.TokenSettings.TokenExpiresAfter,
                Provider = new SimpleAuthorizationServerProvider()
            };

            // Token Generation
            app.UseOAuthAuthorizationServer(oAuthServerOptions);

            // Registers bearer authentication so later middleware sees the identity from the
            // access token in the Authorization header; it must be added before SignalR and Web
            // API for them to see that identity.
            app.UseOAuthBearerAuthentication(new OAuthBearerAuthenticationOptions());
        }

        public void ConfigureWebAPI(IAppBuilder appBuilder)
        {
            var webApiconfig = new HttpConfiguration();

            // Removing the XML formatter means content negotiation cannot pick XML, so object
            // responses are serialized as JSON.
            webApiconfig.Formatters.Remove(webApiconfig.Formatters.XmlFormatter);
            // Every Web API request and response passes through this handler, which logs them only
            // when debug logging is enabled.
            webApiconfig.MessageHandlers.Add(new Calbevia.DotNet.WebApi.NLogApiUsageHandler());

            //Register Calbevia common exceptions
            WebApiExceptionConfig.RegisterExceptions(webApiconfig);

            // Web API routes
            webApiconfig.MapHttpAttributeRoutes();

            // Conventional route with no prefix and an optional id; for example, GET
            // /CalbeviaACMTest/5 reaches Get(int id) and GET /CalbeviaACMTest reaches Get().
            // Attribute routes are mapped first.
            webApiconfig.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "{controller}/{id}",
                defaults: new { id = System.Web.Http.RouteParameter.Optional }
            );

            // First() throws if no JSON formatter is registered; the default HttpConfiguration
            // includes one.
            var jsonFormatter = webApiconfig.Formatters.OfType<System.Net.Http.Formatting.JsonMediaTypeFormatter>().First();
            jsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();//Camel case format return value

            appBuilder.UseWebApi(webApiconfig);

        }

        public void ConfigureSignalR(IAppBuilder appBuilder)
        {
            HubConfiguration config = new HubConfiguration();
            // Detailed errors send exception details from hub methods to clients. With JavaScript
            // proxies disabled, clients must use hubs without a generated proxy script.
            config.EnableDetailedErrors = true;
            config.EnableJavaScriptProxies = false;
            appBuilder.MapSignalR(config);

            // Sets the default message buffer size on the global SignalR configuration, after the
            // hubs are mapped.
            GlobalHost.Configuration.DefaultMessageBufferSize = VideoOSACMServerSettings.SignalRDefaultMessageBufferSize;
        }

        /// <summary>
        /// OWIN startup entry point. CORS comes first so cross-origin and preflight requests are
        /// answered before authentication, and OAuth comes before SignalR and Web API so both
        /// receive authenticated requests.
        /// </summary>
        public void Configuration(IAppBuilder appBuilder)
        {
            appBuilder.UseCors(Microsoft.Owin.Cors.CorsOptions.AllowAll);
            ConfigureOAuth(appBuilder);
            ConfigureSignalR(appBuilder);
            ConfigureWebAPI(appBuilder);
        }


    }

}
