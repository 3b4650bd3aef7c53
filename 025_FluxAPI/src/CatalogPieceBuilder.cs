/*
 * Holds catalog piece fields and turns them into a wrapped Flux.BTool.CatalogPiece.
 */
using System.Linq;
using Flux;

namespace Flux.API;

/// <summary>
/// Builder class for BTool.CatalogPiece.
/// </summary>

public class CatalogPieceBuilder
{
  public BTool.EFinish Finish;
  public float InsertLength;
  public BTool.EPiece Kind;
  public float Length;
  /// <summary>
  /// Marked non-null without a default, so assign it before Create.
  /// </summary>
  public string OrderNo = null!;
  public Pline[]? Shapes;
  public int Qty;
  public int CustomCounter;

  /// <summary>
  /// Creates a BTool.CatalogPiece instance.
  /// </summary>

  public BTool.CatalogPiece Create()
  {
    // Enum fields are cast by numeric value, and null Shapes stay null.
    var q = new Flux.BTool.CatalogPiece()
    {
      Finish = (Flux.BTool.EFinish)Finish,
      InsertLength = InsertLength,
      Kind = (Flux.BTool.EPiece)Kind,
      Length = Length,
      OrderNo = OrderNo,
      Shapes = Shapes?.Select(a => a.Q).ToArray(),
      Qty = Qty,
      CustomCounter = CustomCounter,
    };

    return new BTool.CatalogPiece(q);
  }
}
