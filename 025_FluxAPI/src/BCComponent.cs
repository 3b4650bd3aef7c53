/*
 * Wraps an inner Flux.BCComponent held in Q and exposes its data through API wrapper types.
 * MakeMesh merges the meshes of every node in the component's mechanism tree into one mesh.
 * Equality and hashing forward to Q, so two wrappers around the same inner component compare
 * equal.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using Flux;

namespace Flux.API;

//
// This class wraps a cell component in a cell building block.
//

public class BCComponent
{
  /// <summary>
  /// The inner component; every property and method here reads from or writes to it.
  /// </summary>
  internal readonly Flux.BCComponent Q;

  #region Public Interface

  public ImmutableArray<double> Args => Q.Args.ToIArray();
  public Bound3 Bound => new Bound3(Q.Bound);
  public bool ForDeposit => Q.ForDeposit;
  public bool ForPickup => Q.ForPickup;
  public bool IsInUse => Q.IsInUse;
  public bool IsOnFloor => Q.IsOnFloor;
  public BCellItem Item => BCellItem.Wrap(Q.Item)!;
  public int NHeading => Q.NHeading;
  /// <summary>
  /// The setter passes null straight through to Q.Xfm when given a null matrix.
  /// </summary>
  public Matrix3 Xfm { get => Matrix3.Wrap(Q.Xfm)!; set => Q.Xfm = value?.Q!; }

  #endregion

  #region Implementation

  //
  // Makes a single mesh from all meshes in the mechanism tree of the cell component.
  //

  public Mesh MakeMesh()
  {
    var lBuilder = new Mesh.Builder();

    foreach (var q in Q.Mech.EnumTree)
    {
      // Nodes with no meshes add nothing and are skipped.
      if (q.Meshes.IsBlank())
        continue;

      foreach (var m in q.Meshes)
      {
        // Each mesh keeps its own node's transform, so parts stay where they sit in the tree.
        lBuilder.Add(m, q.Xfm);
      }
    }

    return lBuilder.Build();
  }

  protected internal BCComponent(Flux.BCComponent q) => Q = q;

  /// <summary>
  /// A null inner component gives a null wrapper.
  /// </summary>
  internal static BCComponent? Wrap(Flux.BCComponent? q) => q == null ? null : new BCComponent(q);
  public override string ToString() => Q.ToString()!;
  public override int GetHashCode() => Q.GetHashCode();

  public override bool Equals(object? obj)
  {
    BCComponent? lThat = obj as BCComponent;
    return lThat != null && lThat.Q.Equals(Q);
  }

  #endregion
}
