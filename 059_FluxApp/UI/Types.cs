namespace Flux.UI
{
	/// <summary>Detail of the meshes made from imported 3D models (names as the model reader expects).</summary>
	public enum EMeshDetail
	{
		ExtraLow,
		Low,
		Medium,
		High,
		ExtraHigh,
	}
}
