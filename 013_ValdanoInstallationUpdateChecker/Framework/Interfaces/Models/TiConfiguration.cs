using Valdano.Installation.Interfaces.XmlHelpers;
using Valdano.SemanticVersioning;

namespace Valdano.Installation.Interfaces.Models.Package
{
	/// <summary>What a package script says about its package.</summary>
	public interface TiConfiguration
	{
		TcLocalizedString CompleteName { get; }
		TcLocalizedString Name { get; }
		[System.Obsolete("Use SemanticVersion instead")]
		System.Version Version { get; }
		TcSemanticVersion SemanticVersion { get; }
	}
}
