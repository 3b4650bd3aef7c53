/*
 * Specializes Documents for parts, wrapping each Part in a PartVM by default and turning on
 * content revision lookup for every non-empty fetched page.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;

namespace Dradetor
{
public class Parts : Documents<Part, PartVM>
{
  #region =========  constructor / destructor ==========
  public          Parts() : this(new QueryBuilder<Part>()) {}
  /// <summary>
  /// The ID filter is appended to the query after construction; a blank set matches only ID 0.
  /// </summary>
  public          Parts(IEnumerable<Id> ids) : this() { SetIDs(ids); }

  public Parts(QueryBuilder<Part> query)
  : this(p => new PartVM(p), query) { }

  public Parts(Func<Part, PartVM> fnUV, QueryBuilder<Part> query) : base(fnUV, query)
  {
    mFetchContentRevs = true;
  }

  #endregion =========  constructor / destructor ==========
}
}
