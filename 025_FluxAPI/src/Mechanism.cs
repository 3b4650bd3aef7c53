/*
 * Wraps a tree of mechanism nodes. Each wrapper forwards its properties and edits to one
 * underlying node, and navigation through EnumTree and Children wraps each node it reaches. A tree
 * can be loaded from a file, from a stream with a root directory, or through LoadFromStm, which
 * derives that directory from the file name. A new node can also be created empty with the public
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace Flux.API
  {
  /// <summary>
  /// Implements a tree of 3D models with markers, hooks, and kinematic set-ups
  /// </summary>
  public class Mechanism
    {
    /// <summary>
    /// Assigned either by Wrap over an existing node or by the public constructor.
    /// </summary>
    internal readonly Flux.Mechanism Q;
    
    protected internal Mechanism(Flux.Mechanism q)
      {
      this.Q= q;
      }

    internal static Mechanism Wrap(Flux.Mechanism q)
      { 
      if (q == null)
        return null;
      else
        return new Mechanism(q);
      }

    public override string ToString()
      {
      return Q.ToString();   
      }

    public override int GetHashCode()
      {
      return Q.GetHashCode();
      }

    public override bool Equals(Object obj)
      {
      return (obj is Mechanism o) && (o.Q.Equals(Q));
      }
    #region "Properties"

    public Double JMax
      {
      get { return Q.JMax; }
      }


    public Double JMin
      {
      get { return Q.JMin; }
      }


    public String Name
      {
      get { return Q.Name; }
      }


    public IEnumerable<Mechanism> EnumTree
      {
      // Lazy, and it wraps each node again on every enumeration.
      get { return Q.EnumTree.Select(Wrap); }
      }


    public Double JValue
      {
      get { return Q.JValue; }
      set { Q.JValue= value; }
      }

    public Matrix3 RootXfm
      {
      get { return Matrix3.Wrap(Q.RootXfm); }
      // Passes null through to the underlying node.
      set { Q.RootXfm= value == null ? null : value.Q; }
      }
    #endregion
    #region "Methods"
    public void AddChild(Mechanism m)
      {
      Q.AddChild(m == null ? null : m.Q);
      }

    public static Mechanism LoadFrom(Stream stm, String rootDir)
      {
      return Wrap(Flux.Mechanism.LoadFrom(stm, rootDir));
      }

    public static Mechanism LoadFrom(String file)
      {
      return Wrap(Flux.Mechanism.LoadFrom(file));
      }

    /// <summary>
    /// Returns true whenever the underlying call returns, and there is no false path.
    /// </summary>
    public Boolean ShiftModel(Vector3 shiftVec)
      {
      Q.ShiftModel(shiftVec.Q);
      return true;
      }

    public void UpdateVisibility(String childMech, Boolean visible)
      {
      Q.UpdateVisibility(childMech, visible);
      }
    #endregion
    #region "Constructors"
    public Mechanism()
      {
      Q= new Flux.Mechanism();
      }
    #endregion
    #region "Properties"
    public List<Mechanism> Children
      {
      get 
        { 
        var list= Q.Children;
        // Null when the node has no list. Otherwise each read returns a new list, so adding to
        // that list does not add a child; use AddChild for that.
        return list == null ? null : list.Select(Wrap).ToList();
        }
      }
    #endregion
    #region "Methods"
    public static Mechanism LoadFromStm(String name)
      {
      // For example, "models/press.mech" gives the directory "models", which is passed as the root
      // directory.
      var rootDir= Path.GetDirectoryName(name);
      // The stream is disposed when LoadFrom returns, so loading must finish reading before that.
      // A null stream gives null.
      using(var stm= Flux.BA.OpenRead(name))
        return stm == null ? null : LoadFrom(stm, rootDir);
      }
    #endregion
    }
  }
