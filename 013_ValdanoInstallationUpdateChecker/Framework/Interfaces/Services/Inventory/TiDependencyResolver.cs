using System.Collections.Generic;

namespace Valdano.Installation.Interfaces.Services.Inventory
{
	/// <summary>Turns a request into a plan that keeps the dependencies of all packages fulfilled.</summary>
	public interface TiDependencyResolver
	{
		/// <summary>The full plan for the request: adds what the requested packages need and removes what conflicts.</summary>
		IEnumerable<TcInventoryPlanItem> GetPlanFor(IEnumerable<TcInventoryPlanItem> request, bool forceReinstallation = false);

		/// <summary>Like GetPlanFor, but dependencies that no known package can fulfil are left open.</summary>
		IEnumerable<TcInventoryPlanItem> GetPlanForDestroyingConsistency(IEnumerable<TcInventoryPlanItem> request, bool forceReinstallation = false);

		/// <summary>The dependencies that are broken once the plan has run, per package.</summary>
		IDictionary<TcInventoryItem, List<TcDependency>> CheckDependencies(IEnumerable<TcInventoryPlanItem> plan);

		/// <summary>
		/// The plan that removes the requested packages and every package that needs them. The
		/// protected packages (and the permanent ones) must stay; removing them is refused.
		/// </summary>
		IEnumerable<TcInventoryPlanItem> AutoRemovePackagesWithProtection(IEnumerable<TcInventoryPlanItem> request, IEnumerable<string> protectedPackageIds);
	}
}
