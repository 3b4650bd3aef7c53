/*
 * Starts a self-hosted OWIN Web API at the given URL and returns a handle whose Dispose stops it.
 * Inside the start callback it maps attribute routes and turns on Swagger documentation with Basic
 * auth and XML comments. It also builds an Autofac container that supplies controllers with a
 * message storage bound to the storage file path and with the one factory instance passed in.
 */
using System;
using System.Reflection;
using Microsoft.Owin.Hosting;
using Autofac;
using Autofac.Integration.WebApi;
using Owin;
using System.Web.Http;
using Swashbuckle.Application;

using Valdano.Analytics.MessageModel;
using Valdano.Analytics.MessageStorage;
using Valdano.Analytics.MessageReceiverEndpoint.Authentication;

namespace Valdano.Analytics.MessageReceiverEndpoint
{
    public static class TcMessageReceiverStartup
    {
        public static IDisposable StartEndpoint(TiAnalyticsMessageFactory messageFactory, string endpointUrl, string storageFilePath)
        {
            return WebApp.Start(endpointUrl, (IAppBuilder appBuilder) =>
            {
                var httpConfiguration = new HttpConfiguration();
                httpConfiguration.MapHttpAttributeRoutes();
                httpConfiguration
                    .EnableSwagger(c =>
                        {
                            c.SingleApiVersion("v1", "VALDANO Analytics endpoint API");
                            c.BasicAuth("Basic").Description("Basic HTTP Authentication");
                            c.IncludeXmlComments(GetXmlCommentsPath());
                        })
                    .EnableSwaggerUi();

                var containerBuilder = new ContainerBuilder();
                containerBuilder.RegisterApiControllers(Assembly.GetExecutingAssembly());
                // TypedParameter fills the storage's string constructor argument with the file
                // path. Every storage built this way shares the one lock that TcMessageStorage
                // keeps for that path.
                containerBuilder.RegisterType<TcMessageStorage>().As<TiMessageStorage>().WithParameter(new TypedParameter(typeof(string), storageFilePath));
                containerBuilder.RegisterInstance(messageFactory);
                var container = containerBuilder.Build();

                httpConfiguration.DependencyResolver = new AutofacWebApiDependencyResolver(container);
                // EnsureInitialized finishes route and service setup before the configuration is
                // handed to the OWIN pipeline.
                httpConfiguration.EnsureInitialized();

                appBuilder.UseWebApi(httpConfiguration);
            });
        }

        private static string GetXmlCommentsPath()
        {
            // The assembly's full name is cut at the first comma, so "Name, Version=...,
            // Culture=..." becomes BaseDirectory\Name.xml.
            return $@"{AppDomain.CurrentDomain.BaseDirectory}\{Assembly.GetExecutingAssembly().GetName().ToString().Split(',')[0]}.xml";
        }
    }
}
