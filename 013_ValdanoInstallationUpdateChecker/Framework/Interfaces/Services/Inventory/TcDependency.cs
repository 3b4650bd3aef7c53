using Valdano.SemanticVersioning;

namespace Valdano.Installation.Interfaces.Services.Inventory
{
	/// <summary>
	/// One dependency of a package on the packages with id Package whose version satisfies
	/// VersionSpecification (see TcVersionMatcher; empty matches every version).
	/// </summary>
	public class TcDependency
	{
		public TcDependency(TeDependencyKind kind, string package, string versionSpecification, string description)
		{
			Kind = kind;
			Package = package;
			VersionSpecification = versionSpecification ?? string.Empty;
			Description = description;
		}

		public TeDependencyKind Kind { get; }
		public string Package { get; }
		public string VersionSpecification { get; }
		public string Description { get; }

		public bool Matches(TcInventoryItem item)
		{
			return item.EqualsId(Package, true) && TcVersionMatcher.Matches(item.SemanticVersion, VersionSpecification);
		}

		public override string ToString()
		{
			return string.IsNullOrEmpty(VersionSpecification)
				? string.Format("{0} {1}", Kind, Package)
				: string.Format("{0} {1} {2}", Kind, Package, VersionSpecification);
		}
	}
}
