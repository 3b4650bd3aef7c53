// Stand-in for Autofac.WebApi2's AutofacWebApiDependencyResolver (not served): lets ASP.NET Web API resolve
// controllers and their dependencies from the served Autofac container, with one lifetime scope per request.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Http.Dependencies;

namespace Autofac.Integration.WebApi
{
	public class AutofacWebApiDependencyResolver : IDependencyResolver
	{
		internal const string RequestLifetimeScopeTag = "AutofacWebRequest";

		private readonly ILifetimeScope mContainer;
		private readonly IDependencyScope mRootScope;

		public AutofacWebApiDependencyResolver(ILifetimeScope container)
		{
			mContainer = container ?? throw new ArgumentNullException(nameof(container));
			mRootScope = new AutofacWebApiDependencyScope(container, false);
		}

		public object GetService(Type serviceType) => mRootScope.GetService(serviceType);

		public IEnumerable<object> GetServices(Type serviceType) => mRootScope.GetServices(serviceType);

		public IDependencyScope BeginScope()
		{
			return new AutofacWebApiDependencyScope(mContainer.BeginLifetimeScope(RequestLifetimeScopeTag), true);
		}

		public void Dispose()
		{
			mContainer.Dispose();
		}

		private sealed class AutofacWebApiDependencyScope : IDependencyScope
		{
			private readonly ILifetimeScope mScope;
			private readonly bool mOwnsScope;

			public AutofacWebApiDependencyScope(ILifetimeScope scope, bool ownsScope)
			{
				mScope = scope;
				mOwnsScope = ownsScope;
			}

			public object GetService(Type serviceType) => mScope.ResolveOptional(serviceType);

			public IEnumerable<object> GetServices(Type serviceType)
			{
				if (!mScope.IsRegistered(serviceType))
				{
					return Enumerable.Empty<object>();
				}
				var enumerableType = typeof(IEnumerable<>).MakeGenericType(serviceType);
				return ((IEnumerable<object>)mScope.Resolve(enumerableType)).ToList();
			}

			public void Dispose()
			{
				if (mOwnsScope)
				{
					mScope.Dispose();
				}
			}
		}
	}
}
