using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Valdano.Installation.DependencyResolver.SatSolver;
using Valdano.Installation.Interfaces.Exceptions;
using Valdano.Installation.Interfaces.Services.Inventory;

namespace Valdano.Installation.DependencyResolver
{
	/// <summary>
	/// The resolver front end: numbers every known package version, turns the inventory, the
	/// dependencies and the request into solver clauses, solves them and reads the plan back.
	/// Installed packages are the solver's preinstalled packages (those installed only because
	/// another package needed them are autoinstalled), newer known versions are their upgrade
	/// alternatives.
	/// </summary>
	public class TcDependencyResolver : TiDependencyResolver
	{
		private readonly TiInventoryService inventoryService;

		public TcDependencyResolver(TiInventoryService inventoryService)
		{
			this.inventoryService = inventoryService;
		}

		public IEnumerable<TcInventoryPlanItem> GetPlanFor(IEnumerable<TcInventoryPlanItem> request, bool forceReinstallation = false)
		{
			return Resolve(request.ToList(), forceReinstallation, false);
		}

		public IEnumerable<TcInventoryPlanItem> GetPlanForDestroyingConsistency(IEnumerable<TcInventoryPlanItem> request, bool forceReinstallation = false)
		{
			return Resolve(request.ToList(), forceReinstallation, true);
		}

		private static bool IsInstalled(TcInventoryItem item)
		{
			return item.Status.HasFlag(TeInventoryItemStatus.Installed)
				&& !item.Status.HasFlag(TeInventoryItemStatus.Obsolete)
				&& !item.Status.HasFlag(TeInventoryItemStatus.Uninstalled);
		}

		private static bool IsAvailable(TcInventoryItem item)
		{
			return !IsInstalled(item) && (item.Status == TeInventoryItemStatus.None || item.Status == TeInventoryItemStatus.UpdateAvailable);
		}

		private List<TcInventoryItem> GetInstalled()
		{
			return inventoryService.GetInventory().Where(IsInstalled).ToList();
		}

		private List<TcInventoryPlanItem> Resolve(List<TcInventoryPlanItem> request, bool forceReinstallation, bool ignoreMissing)
		{
			var inventory = inventoryService.GetInventory().ToList();

			// variable numbers 1..n, one per package version
			var items = new List<TcInventoryItem> { null };
			int Number(TcInventoryItem item)
			{
				var index = items.FindIndex(1, x => x.IsSamePackage(item));
				if (index > 0)
					return index;
				items.Add(item);
				return items.Count - 1;
			}

			var installed = inventory.Where(IsInstalled).ToList();
			foreach (var item in installed.Concat(inventory.Where(IsAvailable)).Concat(request.Select(r => r.Item)))
				Number(item);

			var requested = request.ToDictionary(r => Number(r.Item), r => r);
			var installedNumbers = new HashSet<int>(installed.Select(Number));
			var problem = new Problem();

			foreach (var r in request)
			{
				var v = Number(r.Item);
				problem.AddClause(new UnaryClause(r.Action.HasFlag(TeInventoryAction.Install) ? v : -v));
			}

			var universe = Enumerable.Range(1, items.Count - 1).ToList();
			foreach (var p in universe)
			{
				var item = items[p];
				foreach (var dependency in item.Dependencies)
				{
					var matches = universe.Where(q => q != p && dependency.Matches(items[q])).OrderByDescending(q => items[q].SemanticVersion).ToList();
					switch (dependency.Kind)
					{
						case TeDependencyKind.Requires:
						case TeDependencyKind.Fixes:
							if (!matches.Any())
							{
								if (!ignoreMissing)
									problem.AddClause(new MissingDependency(-p));
							}
							else if (dependency.Kind == TeDependencyKind.Fixes && matches.Count == 1)
							{
								problem.AddClause(new Fixes(-p, matches[0]));
							}
							else
							{
								problem.AddClause(new Requires(-p, new[]
								{
									matches.Where(q => !installedNumbers.Contains(q)).ToArray(),
									matches.Where(installedNumbers.Contains).ToArray(),
								}));
							}
							break;
						case TeDependencyKind.Conflicts:
							foreach (var q in matches)
								problem.AddClause(new Conflicts(-p, -q));
							break;
						case TeDependencyKind.Replaces:
							foreach (var q in matches)
								problem.AddClause(new Excludes(-p, -q));
							break;
					}
				}
			}

			// only one version of a package can be installed
			foreach (var group in universe.GroupBy(v => items[v].Id, StringComparer.OrdinalIgnoreCase))
			{
				var versions = group.ToList();
				for (var i = 0; i < versions.Count; i++)
					for (var j = i + 1; j < versions.Count; j++)
						problem.AddClause(new Excludes(-versions[i], -versions[j]));

				// an installed version is not replaced by an older one unless that was asked for
				foreach (var current in versions.Where(installedNumbers.Contains))
				{
					foreach (var older in versions.Where(v => items[v].SemanticVersion < items[current].SemanticVersion && !requested.ContainsKey(v)))
						problem.AddClause(new PreventDowngrade(-older));
				}
			}

			foreach (var v in installedNumbers)
			{
				var upgrades = universe.Where(u => !installedNumbers.Contains(u) && items[u].EqualsId(items[v].Id, true) && items[u].SemanticVersion > items[v].SemanticVersion)
					.OrderByDescending(u => items[u].SemanticVersion);
				var entry = new[] { v }.Concat(upgrades).ToArray();
				if (items[v].Status.HasFlag(TeInventoryItemStatus.Forced))
					problem.AddAutoinstalled(entry);
				else
					problem.AddPreinstalled(entry);
			}

			var solution = problem.Solve();
			if (solution == null)
				throw new TcDependencyViolationException(Explain(problem, items));

			var result = new Dictionary<int, bool>();
			foreach (var level in solution.AsEnumerable().Reverse())
			{
				foreach (var literal in level.Where(l => l != 0))
					result[Math.Abs(literal)] = literal > 0;
			}

			var installs = result.Where(r => r.Value && (!installedNumbers.Contains(r.Key) || (forceReinstallation && requested.ContainsKey(r.Key))))
				.Select(r => r.Key).ToList();
			var uninstalls = result.Where(r => !r.Value && installedNumbers.Contains(r.Key)
					&& !installs.Any(i => items[i].EqualsId(items[r.Key].Id, true)))
				.Select(r => r.Key).ToList();

			var plan = new List<TcInventoryPlanItem>();
			foreach (var v in OrderByDependencies(uninstalls, items).AsEnumerable().Reverse())
				plan.Add(new TcInventoryPlanItem(TeInventoryAction.Uninstall, items[v]));
			foreach (var v in OrderByDependencies(installs, items))
			{
				TeInventoryAction action;
				if (requested.TryGetValue(v, out var r))
					action = r.Action;
				else if (installed.Any(i => i.EqualsId(items[v].Id, true) && !i.Status.HasFlag(TeInventoryItemStatus.Forced)))
					action = TeInventoryAction.Install;
				else
					action = TeInventoryAction.Forced;
				plan.Add(new TcInventoryPlanItem(action, items[v]));
			}
			return plan;
		}

		/// <summary>Orders the packages so that each comes after the packages of the list it needs.</summary>
		private static List<int> OrderByDependencies(List<int> numbers, List<TcInventoryItem> items)
		{
			var ordered = new List<int>();
			var visiting = new HashSet<int>();
			void Visit(int v)
			{
				if (ordered.Contains(v) || !visiting.Add(v))
					return;
				foreach (var dependency in items[v].Dependencies.Where(d => d.Kind == TeDependencyKind.Requires || d.Kind == TeDependencyKind.Fixes))
				{
					foreach (var w in numbers.Where(w => w != v && dependency.Matches(items[w])))
						Visit(w);
				}
				ordered.Add(v);
			}
			foreach (var v in numbers)
				Visit(v);
			return ordered;
		}

		/// <summary>
		/// The conflict as text: the clause that failed and, for each of its packages, the
		/// clauses that decided it.
		/// </summary>
		private static string Explain(Problem problem, List<TcInventoryItem> items)
		{
			string Name(int v) => v > 0 && v < items.Count ? items[v].ToString() : v.ToString();

			var sb = new StringBuilder("The package dependencies cannot be fulfilled.");
			if (problem.Deductions.Any())
			{
				var failure = problem.Deductions.Last();
				sb.AppendLine().Append("Conflict: ").Append(failure.Reason.ToString(Name));
				foreach (var literal in failure.Reason.AllLiterals)
				{
					foreach (var step in problem.Deductions.Where(d => d.Partner == -literal || d.Partner == literal).Select(d => d.Reason).Distinct())
					{
						if (step != failure.Reason)
							sb.AppendLine().Append("  because of ").Append(step.ToString(Name));
					}
				}
			}
			return sb.ToString();
		}

		public IDictionary<TcInventoryItem, List<TcDependency>> CheckDependencies(IEnumerable<TcInventoryPlanItem> plan)
		{
			var present = GetInstalled();
			foreach (var step in plan)
			{
				if (step.Action.HasFlag(TeInventoryAction.Install))
				{
					present.RemoveAll(i => i.EqualsId(step.Item.Id, true));
					present.RemoveAll(i => step.Item.Dependencies.Any(d => d.Kind == TeDependencyKind.Replaces && d.Matches(i)));
					present.Add(step.Item);
				}
				else if (step.Action.HasFlag(TeInventoryAction.Uninstall))
				{
					present.RemoveAll(i => i.IsSamePackage(step.Item));
				}
			}

			var violations = new Dictionary<TcInventoryItem, List<TcDependency>>();
			foreach (var item in present)
			{
				foreach (var dependency in item.Dependencies)
				{
					var fulfilled = true;
					switch (dependency.Kind)
					{
						case TeDependencyKind.Requires:
						case TeDependencyKind.Fixes:
							fulfilled = present.Any(i => i != item && dependency.Matches(i));
							break;
						case TeDependencyKind.Conflicts:
							fulfilled = !present.Any(i => i != item && dependency.Matches(i));
							break;
					}
					if (fulfilled)
						continue;
					if (!violations.TryGetValue(item, out var list))
						violations[item] = list = new List<TcDependency>();
					list.Add(dependency);
				}
			}
			return violations;
		}

		/// <summary>
		/// Removes the requested packages and, repeatedly, every installed package whose needs
		/// are no longer met by what stays (fixes of removed packages included). Dependent
		/// packages come first in the plan.
		/// </summary>
		public IEnumerable<TcInventoryPlanItem> AutoRemovePackagesWithProtection(IEnumerable<TcInventoryPlanItem> request, IEnumerable<string> protectedPackageIds)
		{
			var protectedIds = new HashSet<string>(protectedPackageIds ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);
			var present = GetInstalled();
			var removed = new List<TcInventoryItem>();

			void Remove(TcInventoryItem item)
			{
				if (protectedIds.Contains(item.Id) || inventoryService.IsPermanent(item))
					throw new TcDependencyViolationException(string.Format("The package {0} is protected and cannot be removed.", item));
				present.RemoveAll(i => i.IsSamePackage(item));
				removed.Add(item);
			}

			foreach (var step in request)
			{
				var item = present.FirstOrDefault(i => i.IsSamePackage(step.Item));
				if (item != null)
					Remove(item);
			}

			bool changed;
			do
			{
				changed = false;
				foreach (var item in present.ToList())
				{
					var broken = item.Dependencies.Any(d => (d.Kind == TeDependencyKind.Requires || d.Kind == TeDependencyKind.Fixes)
						&& removed.Any(d.Matches) && !present.Any(i => i != item && d.Matches(i)));
					if (!broken)
						continue;
					Remove(item);
					changed = true;
				}
			} while (changed);

			// a package goes after the packages that need it
			var numbers = Enumerable.Range(1, removed.Count).ToList();
			var list = new List<TcInventoryItem> { null }.Concat(removed).ToList();
			return OrderByDependencies(numbers, list).AsEnumerable().Reverse()
				.Select(v => new TcInventoryPlanItem(TeInventoryAction.Uninstall, list[v])).ToList();
		}
	}
}
