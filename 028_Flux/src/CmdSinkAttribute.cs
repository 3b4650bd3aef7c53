/*
 * Marks classes or methods as command sinks for the tags passed to its constructor.
 */
using JetBrains.Annotations;

namespace Flux {
	[AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
	[MeansImplicitUse]
	public sealed class CmdSinkAttribute : Attribute {
		public CmdSinkAttribute(params string[] cmdtag) {
			CmdTag = cmdtag;
		}
		internal readonly string[] CmdTag;
	}
}
