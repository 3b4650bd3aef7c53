/*
 * Provides the view models for documents and assemblies. ItemVM keeps the Selected, Dirty and
 * Picked bits with change notifications. Its property lookup goes to the wrapped Obj first,
 * through ObjProp wrappers, and falls back to the view model's own bag. DocVM<T> holds one
 * document, reloads it from DB when it is read while dirty and blocks nested refreshes. AssyVM
 * adds tree-node data, lazily built layouts, BOM quantities for its parts and selection moves
 * through layouts or parts.
 */
using System.Collections;

namespace Dradetor;

/// <summary>   Item view model. </summary>
public abstract class ItemVM :Bag,  IVModel
{
   [Flags]
   public enum EFlag
   {
      None     = 0,
      Selected = 0x01,
      Dirty    = 0x02,
      Picked   = 0x04
   }
   
   /// <summary>
   /// When no callback is set, CanApplyTransition returns true.
   /// </summary>
   public Func<TArgs, bool> CanApplyTransitionCB;

   public bool    IsLoaded { get; protected set; }

   public abstract Id ID { get; }
   
   public abstract string Title { get; }

   public abstract Bag    Obj   { get;  }

   public abstract void Refresh( bool silent );

   public bool    IsSelected { 
      get => mFlags.HasFlag( EFlag.Selected ); 
      set => SetFlag(EFlag.Selected, value, nameof(IsSelected)); 
   }
   public bool IsDirty { 
      get => mFlags.HasFlag( EFlag.Dirty); 
      // Setting the flag sends a change for "Item", and clearing it sends none. A binding that
      // reads Item after that reload the document.
      set => SetFlag(EFlag.Dirty, value, value ? "Item" : null); 
   }

   public bool IsPicked { 
      get => mFlags.HasFlag( EFlag.Picked); 
      set => SetFlag(EFlag.Picked, value, nameof(IsPicked)); 
   }

   public IVList List { get; set; }

#region Methods

   /// <summary>   Refreshes this object. </summary>
   public void Refresh ()
   {
      Refresh(false);
   }
   
   /// <summary>   Determine if we can apply transition. </summary>
   ///
   /// <param name="args"> The arguments. </param>
   ///
   /// <returns>   True if we can apply transition, false if not. </returns>
   public virtual bool CanApplyTransition( TArgs args )
   {
      return CanApplyTransitionCB?.Invoke(args) ?? true;
   }
#endregion

#region Implementation
   private EFlag mFlags;
   
   /// <summary>
   /// Returns false, with no notification, when the bit already has the value. The property name is
   /// announced only when it isn't blank.
   /// </summary>
   private bool SetFlag(EFlag what, bool value, string notprop)
   {
      if (mFlags.HasFlag(what) == value)
         return false;
    
      if (value)
         mFlags |= what;
      else
         mFlags &= ~what;

      if (!notprop.IsBlank())
         Changed(notprop);

      return true;
   }
   
   // Look the property up on our Obj first, and if we can't find it, 
   // check our own bag.
   public override IProperty GetProp(string property)
   {
      return GetProp(Obj, property) ?? base.GetProp(property);
   }  
   
   public override bool TryGet(IProperty prop, out object value)
   {
      // Values of properties found on Obj are read and written on Obj; all others go to the bag.
      if (prop is ObjProp op)
         return op.Get(out value);

      return base.TryGet(prop, out value);
   }

   public override bool TrySet(IProperty prop, object value)
   {
      if (prop is ObjProp op)
         return op.Set(value);
      return base.TrySet(prop, value);
   }

   public override IEnumerable<string> GetDynamicMemberNames()
   {
      // Union drops a name that is found on Obj and also in the own bag, so it is listed once.
      return Obj == null ? base.GetDynamicMemberNames() : Obj.GetDynamicMemberNames().Union(base.GetDynamicMemberNames());
   }

   /// <summary>
   /// Binds a property to the bag it was found on. GetValue and SetValue ignore target and always
   /// use the stored Obj.
   /// </summary>
   private record ObjProp(object Obj, IProperty Prop) : IProperty
   {
      
      public string    Name      => Prop.Name;       
      public bool      CanRead   => Prop.CanRead;    
      public bool      CanWrite  => Prop.CanWrite;   
      public bool      IsProperty => Prop.IsProperty; 
      public Type      Type      => Prop.Type;

      public bool Get( out object value )
      {
         value = Prop.GetValue( Obj );
         return true;
      }
      
      public bool Set( object value )
      {
         Prop.SetValue( Obj, value );
         return true;
      }
      
      public object GetValue( object target ) => Prop.GetValue( Obj );

      public void SetValue( object target, object value )
      {
         Prop.SetValue( Obj, value );
      }
   }
   public override string ToString() => Title;

   /// <summary>
   /// Returns null when there is no bag or no such property, which lets GetProp fall back to the
   /// base lookup.
   /// </summary>
   protected IProperty GetProp( Bag bag, string property )
   {
      if (bag == null)
         return null;
      var prop = bag.GetProp(property);
      if (prop == null)
         return null;
      return new ObjProp(bag, prop);
   }
   
#endregion
} // class ItemVM

/// <summary>   Base class for doc vms. </summary>
public abstract class DocVM : ItemVM
{
   public DocVM()
   {
      IsLoaded = false;
   }
   
   public override string Title => ((Document)Obj).Name;

}
/// <summary>   A document VM. </summary>
///
/// <typeparam name="T">   Generic type parameter. </typeparam>
public class DocVM<T> : DocVM, IEquatable<DocVM<T>>
   where T : Document
{
   protected T mItem;

   /// <summary>
   /// When set, Refresh clears the dirty flag and notifies Item without loading from DB.
   /// </summary>
   public bool NoReload;
   /// <summary>
   /// Set while Refresh runs, so a nested call, for example from a change handler, returns at once.
   /// </summary>
   private bool mRefreshing;
   
#region Props
   public DocVM( T doc )
   {
      mItem = doc;
   }

   /// <summary>
   /// Reads mItem directly, so reading ID never starts a reload. Without a document it is 0.
   /// </summary>
   public override Id ID => mItem?.ID ?? 0;

   public      override Bag Obj => Item;
   public T Item {
      get
      {
         if (IsDirty)
            Refresh();

         return mItem;
      }
   }

#endregion
#region Methods

   /// <summary>Renames the document and saves it; a name in use fails in the save (duplicate item).</summary>
   public void SetName(string name)
   {
      // Does nothing when the name is unchanged or the Rename trigger can't apply. If the save
      // throws, the old name is restored and the exception is rethrown.
      if (name == Item.Name || !Trigger.Rename.CanApply(Item, this)) return;
      var old = Item.Name;
      Item.Name = name;
      try { DB.Save(Item); }
      catch { Item.Name = old; throw; }
   }
    
   public override void Refresh( bool silent )
   {
      if (mRefreshing)
         return;
      try
      {
         mRefreshing = true;
         if (NoReload)
         {
            IsDirty = false;
            Changed(nameof(Item));
            return;
         }
         // The flag is cleared before the load, so a failed load isn't retried on the next read of
         // Item until the view model is marked dirty again.
         IsDirty = false;
         var docid = this.ID;
         // When the load fails the document held so far is kept, so ID stays and a later reload
         // can still find it; IsLoaded is left unchanged.
         var item = Act.Try(() => DB.Load<T>(docid));
         if (item == null)
            return;
         mItem = item;
         IsLoaded = true;
         // With silent set, the reload happens without an Item change notification.
         if (!silent)
            Changed(nameof(Item));
      } finally
      {
         mRefreshing = false;
      }
   }

   public override bool Equals( object obj ) => Equals( obj as DocVM<T> );
   /// <summary>
   /// Equality and hash code use only the document ID, so two view models of the same document are
   /// equal.
   /// </summary>
   public          bool Equals( DocVM<T> obj ) => obj != null && obj.ID == ID;
   public override int  GetHashCode() => ID.GetHashCode();

   /// <summary>   Convert this object into a string representation. </summary>
   ///
   /// <returns>   A string that represents this object. </returns>
   public override string ToString() => Title;

#endregion methods
} // class DocVM<T>

/// <summary>   An assy vm. </summary>
public class AssyVM : DocVM<Assy>, ITreeNode, IVList
{
   public bool IsEnabled { get; set; } = true;
   public string Background { get; set; } = "Transparent";
   private IList<PartVM> mParts; 

   public AssyVM( Assy assy )
      : base(assy)
   {
   }

   public override string Title => Item.Title;
   
#region Props
   private List<AssyVM> mChildren = new();

   public object Tip
   {
      get
      {
         // For example, title "Frame" with comments "steel" gives "*Frame*" and "steel" on the
         // next line.
         string str = "*" + Item.Title + "*";
         if (!Item.Comments.IsBlank())
            str += "\n" + Item.Comments;
         return str;
      }
   }
   public string Description => Item.Comments.IsBlank()? "" : "`" + Item.Comments + "`";
   public string Label => IsHighlighted ? "*" + Item.Title + "*" : Item.Title;
   public bool CanPick { get; set; }
   public bool IsExpanded { get; set; }
   public IList Children => mChildren;
   public ITreeNode Parent { get; set; }
   public IList<PartVM>   Parts
   {
      get => mParts;
      set => mParts = value;
   }

   private Layouts mLyts;
   /// <summary>
   /// Layouts from an earlier load. When a new layout has the same ID and RV, its drawing is
   /// reused; when this is null, nothing is carried over.
   /// </summary>
   private Layouts mOldLyts;

   public IList<LytVM> Lyts
   {
      get
      {
         LoadLayouts();
         return mLyts;
      }
   }
   
   /// <summary>   Loads the layouts. </summary>
   private void LoadLayouts()
   {
      // Layouts are built only once; later reads of Lyts return the same instance.
      if (mLyts != null)
         return;

      mLyts = new Layouts( Item.Lyts );
      var dic = mOldLyts.ToDict( x => x.ID, x => x );
      // Runs when layout view models are loaded. Each one gets this assembly as its List and takes
      // the old Dwg when the ID and RV match.
      mLyts.ItemsLoaded += items =>
      {
         foreach (var vm in items)
         {
            vm.List = this;
            if (dic?.TryGetValue( vm.ID, out var old ) == true && old.Item.RV == vm.Item.RV)
            {
               vm.Dwg = old.Dwg;
            }
         }
      };
   }


#endregion Props
   
#region IVElement
   private bool mHighlighted;
   public  bool IsHighlighted
   {
      // A highlighted node that is also selected doesn't count as highlighted, so its Label isn't
      // starred.
      get => mHighlighted  && !IsSelected;
      set
      {
         mHighlighted = value;
         Changed( nameof(Label) );
      }
   }
   /// <summary>
   /// Loads the document if needed. It collects the IDs of the dirty parts in the layouts that are
   /// marked dirty, read from a new DBSet. Each part found in the BOM gets the BOM quantity. When
   /// layouts exist, that part is replaced in the list by a BOMPart, which is marked dirty if its
   /// ID was collected. The part left in each slot gets this assembly as its List.
   /// </summary>
   public void UpdateQty( IList<PartVM> parts )
   {
      if (parts.IsBlank())
         return;
      if (!IsLoaded) Refresh();
      var nums = new DBSet(true).Lyts[ Lyts.Where(x => x.Item.Dirty).Select(x => x.ID) ].ToList()
                           .SelectMany( x => x.Parts ).Where( x => x.Dirty )
                           .Select( x => x.PartID ).ToList();
      for (var i = 0; i < parts.Count; i++)
      {
         var part = parts[i];
         var bomItem = Item.BOM.FirstOrDefault( x => x.ItemID == part.ID );
         if (bomItem != null)
         {

            part.Qty = bomItem.Qty;
            if (!Lyts.IsBlank())
            {
               var part1 = new BOMPart( part.Item, bomItem );
               parts[i] = part1;
               if (nums.Contains(part1.ID) )
                  part1.Dirty = true;
               // so that it recalculates parts tip.
               part = part1;
            }
         }

         part.List = this;

      }
   }

   public bool Dirty { get; set; }
#endregion
   
#region Layout
   IVModel mSelected;

   /// <summary>
   /// Setting the same value does nothing. Otherwise the old view model is deselected before the
   /// new one is selected, and Selection is announced.
   /// </summary>
   public IVModel Selection
   {
      get => mSelected;
      set
      {
         if (mSelected == value)
            return;
         if (mSelected != null)
            mSelected.IsSelected = false;
         mSelected    = value;
         if (value != null)
           mSelected.IsSelected = true;
         Changed(nameof(Selection));
      }
   }

   public IEnumerable<IVModel> Selections
   {
      get
      {
         // Returns selected layouts only while the selection is a layout; otherwise, including
         // with no selection, it returns selected parts.
         return Selection is LytVM ? Lyts.Where(x => x.IsSelected) : Parts.Where(x => x.IsSelected);
      } 
   }

   /// <summary>
   /// Returns false for an empty list. With no selection it starts from the first selected entry,
   /// and IndexOf gives -1 when there is none. It moves by delta through Wrap, then passes the new
   /// selections to Hub.
   /// </summary>
   public bool GoTo( int delta )
   {
      var l = Selection is LytVM ? (IList)Lyts : (IList)Parts;
      if (l.Count == 0)
         return false;
      var  sel   = Selection ?? l.OfType<IVModel>().FirstOrDefault((x) => x.IsSelected);
      int  i     = l.IndexOf( sel );
      int  index = i.Wrap( l.Count, delta );
      Selection = (DocVM) l[ index ];
      Hub.SetSelection(Selections.Cast<object>().ToList(), EModifiers.None );
      return true;
   }

   public void Select( IVModel vm, ESelect flags = ESelect.Nil )
   {
      if (vm is LytVM)
         Lyts.Select( vm, flags );
      else
         Parts.Select( vm, flags );
   }
   
   
#endregion
} // AssyVM

/// <summary>   A component vm. </summary>
public class ComponentVM : DocVM<Component>
{

   public ComponentVM( Component comp )
      : base( comp )
   {
   }
   public int Qty { get; set; }
} // class CompVM
