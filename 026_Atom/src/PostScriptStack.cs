/*
 * A last-in-first-out stack of untyped values with typed peeks, where depth 0 is the top element,
 * pushes append to the list, and pops or trims remove from its end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Atom
{
  public sealed class PostScriptStack
  {
    List<Object> Data = new List<object>();

    int TopOfStack = 0;

    public int Depth 
    { get { return Data.Count(); }
    }

    public Object Peek(int depth)
    {
      return Data[TopOfStack - depth - 1];
    }

    public double PeekD(int depth)
    {
      return (double)Peek(depth);
    }

    public int PeekN(int depth)
    {
      return (int)Peek(depth);
    }

    public string PeekS(int depth)
    {
      string s = (string)Peek(depth);
      return s.Trim('(',')');
    }

    public void Push(Object o)
    {
      Data.Add(o);
      TopOfStack++;
    }

    public void TrimPush(Object o, int trimDepth)
    {
      Trim(trimDepth);
      Data.Add(o);
      TopOfStack++;
    }

    public void Trim(int depth)
    {
      // Decrements TopOfStack first and then removes depth items starting there; e.g. with 5
      // items, Trim(2) sets TopOfStack to 3 and removes indices 3 and 4.
      Data.RemoveRange(TopOfStack-=depth, depth);
    }

    public Object Pop()
    {
      Object r = Peek(0);
      Trim(1);
      return r;
    }
  }

}
