/*
 * Declares a selectable object type that adds no members.
 */
namespace Flux
{
	internal class TraversalPostureCorrection : SelectableObjBase
	{
	}
}
