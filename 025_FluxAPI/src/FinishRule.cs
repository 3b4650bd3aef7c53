/*
 * Wraps a Flux.FinishRule value in Q and forwards the rule's properties, with enum casts and a
 * Size2 conversion. The public constructor starts a rule from an action with Size set to 9999 by
 * 9999, and the internal one wraps an existing rule.
 */
namespace Flux.API {
	public struct FinishRule {
		internal Flux.FinishRule Q;

		public EAfterCut Action {
			get {
				return (Flux.API.EAfterCut)Q.Action;
			}
			set {
				Q.Action = (Flux.EAfterCut)value;
			}
		}

		public EContourFlags ContFlags {
			get {
				return (Flux.API.EContourFlags)Q.ContFlags;
			}
			set {
				Q.ContFlags = (Flux.FinishRule.EContourFlags)value;
			}
		}

		public bool Disabled {
			get {
				return Q.Disabled;
			}
			set {
				Q.Disabled = value;
			}
		}

		public Size2 Size {
			get {
				return new Size2(Q.Size);
			}
			set {
				Q.Size = value.Q;
			}
		}

		public FinishRule(EAfterCut action) {
			Q = new Flux.FinishRule {
				Action = (Flux.EAfterCut)action,
				Size = new Flux.Size2(9999.0, 9999.0)
			};
		}

		internal FinishRule(Flux.FinishRule q) {
			Q = q;
		}

		public override string ToString() {
			return Q.ToString();
		}
	}
}
