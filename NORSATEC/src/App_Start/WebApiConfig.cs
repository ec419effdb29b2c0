/*
 * Configures the HttpConfiguration that the host passes to Register before it builds the
 * HttpServer on it. It sets up routes, an Autofac container behind Web API's dependency resolver,
 * and camel-case JSON names.
 */
using System.Web.Http;
using Autofac;
using Newtonsoft.Json.Serialization;
using NORSATEC.Infrastructure;
using VELRITOR.Infrastructure.Validators;
using VELRITOR.Model;
using VELRITOR.Service;

namespace NORSATEC
{
    /// <summary>
    /// The program's start, called by the host: routes, the container and the JSON settings.
    /// </summary>
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            // A request without a controller segment goes to Home, and the id may be left off. The
            // state factories build their self links by this route's name, DefaultApi.
            config.Routes.MapHttpRoute(
                name: "DefaultApi",
                routeTemplate: "api/{controller}/{id}",
                defaults: new { controller = "Home", id = RouteParameter.Optional });

            config.DependencyResolver = new AutofacDependencyResolver(buildContainer());

            config.Formatters.JsonFormatter.SerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
        }

        private static IContainer buildContainer()
        {
            var builder = new ContainerBuilder();
            // connection.dat first, then the DALLANOR connection string of the config file.
            builder.Register(c => new ConnectionDatStringProvider(new SettingsConnectionStringProvider()))
                .As<IConnectionStringProvider>();
            builder.RegisterType<DBService>().As<IDBService>();
            builder.RegisterType<ModelValidator>().As<IModelValidator>();
            // CustomerDBService is exposed only as the base class ReadWriteDBService<Customer>, so
            // a constructor must ask for that type to receive it.
            builder.RegisterType<CustomerDBService>().As<ReadWriteDBService<Customer>>();
            builder.RegisterType<VehicleDBService>().As<IVehicleDBService>();
            builder.RegisterType<UserDBService>().As<IUserDBService>();
            builder.RegisterType<CompanyDBService>().As<ICompanyDBService>();
            builder.RegisterType<AttributeDBService>().As<IAttributeDBService>();
            // Every ApiController in this assembly is registered as itself, so the container
            // builds controllers with their services injected.
            builder.RegisterAssemblyTypes(typeof(WebApiConfig).Assembly)
                .Where(t => typeof(ApiController).IsAssignableFrom(t));
            return builder.Build();
        }
    }
}
