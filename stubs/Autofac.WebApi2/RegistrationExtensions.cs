// Stand-in for Autofac.WebApi2's RegistrationExtensions (not served): registers the Web API controllers of the given
// assemblies with the served Autofac container, one instance per request scope.
using System;
using System.Reflection;
using System.Web.Http.Controllers;
using Autofac.Builder;
using Autofac.Features.Scanning;

namespace Autofac.Integration.WebApi
{
	public static class RegistrationExtensions
	{
		public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle>
			RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
		{
			return builder.RegisterAssemblyTypes(controllerAssemblies)
				.Where(t => typeof(IHttpController).IsAssignableFrom(t) && !t.IsAbstract &&
							t.Name.EndsWith("Controller", StringComparison.Ordinal))
				.InstancePerMatchingLifetimeScope(AutofacWebApiDependencyResolver.RequestLifetimeScopeTag);
		}
	}
}
