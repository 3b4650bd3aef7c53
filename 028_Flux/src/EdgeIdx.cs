/*
 * Packs an entity, contour and curve index into three 16-bit fields.
 */
using System.Diagnostics;

namespace Flux; 

[DebuggerDisplay("{Ent}:{Contour}:{Curve}")]
public readonly struct EdgeIdx {
  public readonly ushort Ent;
  public readonly ushort Contour;
  public readonly ushort Curve;
  /// <summary>
  /// The casts keep only the low 16 bits, so 70000 becomes 4464.
  /// </summary>
  public EdgeIdx(int ent, int contour, int curve) {
    var e = (ushort)ent;
    var c = (ushort)contour;
    var cv = (ushort)curve;
    Ent = e;
    Contour = c;
    Curve = cv;
  }

  public override string ToString() => $"{Ent}:{Contour}:{Curve}";
}
