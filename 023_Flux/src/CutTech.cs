/*
 * Keeps the cutting steps of a drawing in two forms: FlatTech stores them directly, one chain per
 * entity, and ModFTech lays a list of added and hidden steps over another step collection.
 * FlatTech follows the drawing's entity list while TrackDrawing is on. It marks the outline and
 * polylines dirty when entities are removed or inserted, and it can clone itself under a new
 * configuration. ModFTech only changes its lists inside constructors that set Editable. It can
 * merge identical steps into shared instances and can fold a chain of overlays down to one.
 * CutTechVM redraws the sequence lines when cut settings or step lists change.
 */
using Flux.Hula;
using System.Collections.Immutable;
using static Flux.ModFTech;

namespace Flux
{
public class FlatTech : IStepCollection
{
    private int         _loadVersion;
    /// <summary>
    /// Generation indices in source order, set only inside Clone so DoSequencing can repeat the
    /// source sequence; null otherwise.
    /// </summary>
    private int[]?      _byGenIndex;
    /// <summary>
    /// Maps an entity UID to the newest step for that entity; older steps for the same entity hang
    /// off it through CutStep.Next.
    /// </summary>
    private Dictionary<int, CutStep> mData;
    /// <summary>
    /// An opaque slot that this class stores and returns but never reads.
    /// </summary>
    private object?     _agentState;

    #region ctors
    
    public FlatTech( Drawing2 dwg, CutConfig config ) : base( dwg, config )
    {
        mData = new Dictionary<int, CutStep>();
    }

    /// <summary>
    /// Builds the configuration from the part's material, thickness, film and treatment, using the
    /// given machine.
    /// </summary>
    public FlatTech( Part part, CutMachine mac ) : this(
        part.Dwg,
        new CutConfig( part.Info.MatlName,
                       part.Info.Thickness, 
                       mac,
                       part.Settings.Info.Film,
                       part.Settings.Info.Treatment ) )
    {}

    protected FlatTech() {}

    [Flags]
    public enum EFlagsMCAM
    {
        SkipClampCheck            = 1,
        SkipOvertravelCheck       = 2,
        DontAutomoveClamp         = 4,
        NoProgrammedClampMove     = 8,
        LayerUseComputed          = 0x20,
        TrivialYXSequence         = 0x40,
    };
    public EFlagsMCAM    Flags;
    public short         HeadType;    

    [PostLoad]
    protected void PostLoad()
    {
        base.PostLoad();
        // Keeps the loaded object version so PostLoadCleanup can decide whether old data must be
        // migrated.
        _loadVersion = AuType.ObjVersion;
    }

    #endregion
    #region accessors


    public object? AgentState
    {
        get => _agentState;
        set => _agentState = value;
    }
    public enum EFlip
    {
        None,
        Rotate180,
        FlipX,
        FlipY,
    }

    /// <summary>
    /// Yields each entity's chain from newest to oldest, one chain after another in dictionary
    /// order.
    /// </summary>
    public override IEnumerable<CutStep> AllSteps {
        get {
            foreach( CutStep head in mData.Values )
            {
                for( CutStep? walker = head; walker != null; walker = walker.Next )
                {
                    yield return walker;
                }
            }
        }
    }

    public override void Add( CutStep step )
    {
        // Pushes the step onto the front of its entity's chain, so the last step added becomes the
        // head.
        step.Next = mData.TryGetValue( step.Entity.UID, out CutStep? prev ) ? prev : null!;
        mData[step.Entity.UID] = step;
        base.Add( step );
    }

    protected override void DoSequencing(CutAtom[] seq, EDir9 seqDirection)
    {
        // When Clone has stored the source order and the count still matches, position i gets the
        // atom whose GenerationIndex equals _byGenIndex[i]. For example, stored [7,3] and atoms
        // with indices 3 and 7 give the sequence 7, 3. ToDictionary throws on duplicate generation
        // indices, and the lookup throws when an index is missing.
        if( _byGenIndex != null && _byGenIndex.Length == seq.Length )
        {
            var indexMap = seq .ToDictionary( a => a.GenerationIndex );
            for( int i=0; i < seq.Length; i++ )
            {
                CutAtom atom = indexMap[_byGenIndex[i]];
                atom.Done();
                seq[i] = atom;
            }
        }
        else
            base.DoSequencing( seq, seqDirection );
    }

    public override IEnumerable<CutStep> GetAllStepsOf( Entity2 ent )
    {
        if( mData.TryGetValue( ent.UID, out CutStep head ) )
            return head.Ns;

        return Enumerable.Empty<CutStep>();
    }

    public override void Remove( CutStep step )
    {
        if( !mData.TryGetValue( step.Entity.UID, out CutStep head ) )
        {
            Debug.Suspicious(11);
            return;
        }
        // Removing the head either promotes its successor or, when it was the only step, drops the
        // UID key so HasSteps turns false.
        if( head == step )
        {
            if( step.Next == null )
                mData.Remove( step.Entity.UID );
            else
                mData[step.Entity.UID] = step.Next;
        }
        else
        {
            bool found = false;
            // Walks the chain to find the predecessor and splices the step out by linking past it.
            for( CutStep? p = head; p != null; p = p.Next )
            {
                if( p.Next == step )
                {
                    p.Next = step.Next;
                    found = true;
                    break;
                }
            }
            if( !found )
                Debug.Warn( "Step not found"  );
        }
        base.Remove( step );
    }

    public override bool HasSteps( Entity2 ent )
    {
        return mData.ContainsKey( ent.UID );
    }
    #endregion
    #region modification

    /// <summary>
    /// The new collection shares this drawing; the steps are cloned under newConfig.
    /// </summary>
    public FlatTech Clone( CutConfig newConfig )
    {
        if( Config.Machine.IdN != newConfig.Machine.IdN )
            Debug.Suspicious(47);
        
        FlatTech clone = new FlatTech( Dwg, newConfig );
        // The walk runs in reverse because Add pushes to the front, so re-adding a chain A→B as B
        // then A gives back A→B.
        foreach( CutStep step in AllSteps.Reverse() )
            clone.Add( step.Clone( newConfig ) );

        if( RetainNativeSeq )
        {
            //We need gen-indices of current Seqs before Drawing aspects invalidate them.
            clone._byGenIndex = Sequence.Select( a => a.GenerationIndex ).ToArray();
            clone.SequenceDirty();

            // Routing is copied position by position, and only when both sequences have the same
            // length.
            if( Sequence.Length == clone.Sequence.Length )
            {
                for( int i=0, lth = Sequence.Length; i < lth; i++ )
                    clone.Sequence[i].CopyRoutingFrom( Sequence[i] );
            }
            clone._byGenIndex = null;
            clone.RetainNativeSeq = true;
        }
        return clone;
    }
    #endregion

    public Estimates EstimateTimes()
    {
        Estimates results = new Estimates();
        EstAccumulator ea = new EstAccumulator( Config.Machine, results );
        ea.Do(Sequence, null, null);
        return results;
    }

    internal void PostLoadCleanup()
    {
        // Zero means nothing needs migrating or migration has already run; a version of 2 or more
        // is left untouched.
        if( _loadVersion == 0 )
            return;

        if( _loadVersion < 2 )
        {
            //Visit all steps. Migrate old-style LineCut.Scrap(s) to proper multi-structure, remove Scrap steps.
            foreach( CutStep s in AllSteps.ToArray() )
            {
                if( s is ScrapCut scr )
                    Remove( scr );
                else if( s is PlineCut lc && lc.Scrap != null )
                    lc.Scrap.Owner = lc;
            }
            // Reset so the migration runs only once, even if RelinkDwg calls this again.
            _loadVersion = 0;
        }
    }
    #region output API

    public void SaveSummary( TextWriter tw )
    {
        tw.WriteLine( "[Cutting]" );
        tw.WriteLine("MCID={0}\nMCName={1}", Config.Machine.Id, Config.Machine.Name );
    }
    #endregion
    #region maintenance
    /// <summary>
    /// Each call with false adds one more subscription, so calls need to be paired to avoid
    /// handling each change twice.
    /// </summary>
    public void TrackDrawing( bool iStopTrackingInstead )
    {
        if( iStopTrackingInstead )
            Dwg.Entities.Changed -= DwgEntitiesChangedHandler;
        else
            Dwg.Entities.Changed += DwgEntitiesChangedHandler;
    }

    public void DelinkDwg()
    {
        foreach( CutStep cs in AllSteps )
            cs.DelinkEntity();
        Dwg = null!;
    }
    public FlatTech RelinkDwg( Drawing2 dwg )
    {
        Dwg = dwg;
        // Steps find their entities again by UID; ToDictionary throws if two entities share a UID.
        var byUid = dwg.Entities.ToDictionary( a => a.UID );
        foreach( CutStep cs in AllSteps )
            cs.RelinkEntity( byUid );

        PostLoadCleanup();
        return this;
    }

    private void DwgEntitiesChangedHandler( object? sender, AListEventArgs e )
    {
        if( e.Action == AListAction.REMOVED )
        {
            Entity2    ent = Dwg.Entities[e.Index];
            
            int ouid = ent.UID;
            // An entity with UID 0 cannot be found in mData directly. It borrows the key of a step
            // that owns it, either directly or as one of a StitchCut's polylines, so ClearStepsOf
            // can find its steps, and then it is set back to 0.
            if( ouid == 0 )
            {
                foreach( KeyValuePair<int, CutStep> p in mData )
                {
                    if( p.Value.Entity == ent )
                        ent.UID = p.Key;
                    else if( p.Value is StitchCut sc && ent is E2Pline e2p && sc.E2Plines.Contains( e2p ) )
                        ent.UID = p.Key;
                }
            }

            ClearStepsOf( ent );

            if( ouid == 0 )
                ent.UID = 0;

            // Only outer polylines dirty the outline on removal, while any closed polyline dirties
            // it on insertion; the polyline cache is dirtied in both cases.
            if( ent is E2Pline e2p2 && e2p2.Pline.IsOuter )
                OutlineDirty();

            PlinesDirty();
        }
        else if( e.Action == AListAction.INSERTED )
        {
            Entity2 ent = Dwg.Entities[e.Index];
            if( ent is E2Pline pl && pl.Pline.IsClosed )
                OutlineDirty();

            PlinesDirty();
        }
    }
    #endregion
}

#region ModFTech

/// <summary>
/// A set of step edits (added and skipped steps) applied to an original step collection.
/// </summary>
public sealed class ModFTech : IStepCollection
{
    #region ctors
    /// <summary>
    /// Steps of Original hidden by this overlay.
    /// </summary>
    private List<CutStep>      mSkipped = new List<CutStep>();
    /// <summary>
    /// Steps that exist only in this overlay, listed after Original's visible steps.
    /// </summary>
    private List<CutStep>      mAdded   = new List<CutStep>();
    /// <summary>
    /// Add and Remove call Except.Unexpected unless this is true; the constructors set it only for
    /// the length of their try blocks.
    /// </summary>
    internal bool Editable;

    public readonly IStepCollection Original;

    //Basic overlay ctor.
    public ModFTech( IStepCollection original ) : base( original.Dwg, original.Config )
    {
        Original = original;
        // Copies the coverage map so that changes here do not reach the original's map.
        mCoverageMap = new Dictionary<int, EEntityCoverage>( original.CoverageMap );
    }

    /// <summary>
    /// Hides every original step and adds a clone in its place. A step already in stepMap reuses
    /// that clone, so overlays built with the same map share clone instances.
    /// </summary>
    public ModFTech( IStepCollection original, Dictionary<CutStep, CutStep>? stepMap ) : this( original )
    {
        try { Editable = true;
            foreach( CutStep cs in original.AllSteps )
            {
                Remove( cs );
                if( stepMap != null )
                {
                    if( !stepMap.TryGetValue( cs, out CutStep? clone ) )
                        stepMap.Add( cs, clone = cs.Clone( Config ) );

                    Add( clone );
                }
                else
                    Add( cs.Clone( Config ) );
            }
        }
        finally { Editable = false; }
    }

    /// <summary>
    /// Replays the given lists, which Merged and Reduced use to rebuild an overlay.
    /// </summary>
    private ModFTech( IStepCollection original, List<CutStep> added, List<CutStep> skipped ) : this( original )
    {
        try { Editable = true;
            foreach( CutStep cs in skipped )
                Remove( cs );
            foreach( CutStep cs in added )
                Add( cs );
        }
        finally { Editable = false; }
    }

    private ModFTech() {}

    [PostLoad]
    private void PostLoad()
    {
        // Hooks change notification again on the steps this overlay owns after loading; Original's
        // steps are not watched here.
        foreach( CutStep step in mAdded )
            step.PWatch( OnStepChanged );
    }
    #endregion

    protected override bool CanModifyStepsWhileSeqOrRouting => false;

    public bool HasModifications => mAdded.Count > 0 || mSkipped.Count > 0;
    /// <summary>
    /// Unlike HasModifications, this ignores pure replacements. When the stepMap constructor hides
    /// N steps and adds N identical clones, every added step matches a hidden one, so the result is
    /// false.
    /// </summary>
    public bool HasUserChanges
    {
        get
        {
            if( mAdded.Count != mSkipped.Count )
                return true;

            for( int i=0; i < mAdded.Count; i++ )
            {
                CutStep c = mAdded[i];
                bool identical = false;
                for( int j=0; j < mSkipped.Count; j++ )
                    if( c.IsIdentical( mSkipped[j], true ) )
                    {
                        identical = true;
                        break;
                    }
                if( !identical )
                    return true;
            }
            return false;
        }
    }

    /// <summary>
    /// Same Original and same counts, then each list is matched by reference as a multiset: matched
    /// entries are removed from a copy of other's list, so a duplicate step needs a duplicate
    /// partner.
    /// </summary>
    public bool IsIdentical( ModFTech? other )
    {
        if( other == null 
         || Original != other.Original 
         || mAdded.Count != other.mAdded.Count
         || mSkipped.Count != other.mSkipped.Count)
        {
            return false;
        }
        for( int straddle=0; straddle < 2; straddle++ )
        {
            List<CutStep>? mine      = (straddle==0) ? mAdded : mSkipped ;
            if( mine != null && mine.Count > 0 )
            {
                List<CutStep>? another = (straddle == 0) ? other.mAdded.ToList() : other.mSkipped.ToList();
                foreach( CutStep st in mine )
                {
                    bool foundIt = false;
                    for( int i=0; i < another.Count; i++ )
                        if( another[i] == st )
                        {
                            foundIt = true;
                            another.RemoveAt( i );
                            break;
                        }
                    if( !foundIt )
                        return false;
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Any added step equal to one in the shared list is replaced by that instance; the others are
    /// appended to the shared list, which therefore grows. A new overlay is returned only if a
    /// replacement happened, and otherwise this one is returned.
    /// </summary>
    internal ModFTech Merged( List<CutStep> steps )
    {
        bool madeMerge = false;
        
        //Where an identical step already exists in the shared list, use that instance instead.

        List<CutStep> adds = mAdded.ToList();
        for( int i=0; i < adds.Count; i++ )
        {
            CutStep added = adds[i];
            CutStep? equal = steps.FirstOrDefault( a => a.IsIdentical( added, false ) );
            if( equal != null )
            {
                adds[i] = equal;
                madeMerge = true;
            }
            else 
                steps.Add( added );
        }
        if( madeMerge )
            return new ModFTech( Original, adds, mSkipped.ToList() ) { };
        return this;
    }
    /// <summary>
    /// Collects the added and hidden steps of every ModFTech level down to the first collection
    /// that is not a ModFTech, then cancels equal add/hide pairs. If every pair cancels, the base
    /// collection itself is returned and no overlay is kept.
    /// </summary>
    public IStepCollection Reduced( bool ignoreAutos )
    {
        List<CutStep> @add   = mAdded.ToList();
        List<CutStep> @skip  = mSkipped.ToList();

        IStepCollection? ancestor = Original;
        while(  ancestor is ModFTech mft )
        {
            @add.AddRange(  mft.mAdded );
            @skip.AddRange( mft.mSkipped );
            ancestor = mft.Original;
        }
        Reduce( @add, @skip, ignoreAutos );
        if( @add.Count > 0 || @skip.Count > 0 )
            return new ModFTech( ancestor, @add, @skip );
        return ancestor;
    }

    public override IEnumerable<CutStep> AllSteps
    {
        get
        {
            // Hidden steps are found with List.Contains, so each original step costs a linear scan
            // of mSkipped.
            foreach( CutStep cs in Original.AllSteps )
                if( !mSkipped.Contains( cs ) )
                    yield return cs;

            foreach( CutStep cs in mAdded )
                yield return cs;
        }
    }

    public override void Add( CutStep step )
    {
        if( !Editable ) 
            Except.Unexpected();

        // Adding a hidden step un-hides it instead of recording it as added, so a Remove followed
        // by an Add of the same step leaves no change.
        if( !mSkipped.Remove( step ) )
            mAdded.Add( step );

        base.Add( step );
    }

    public override IEnumerable<CutStep> GetAllStepsOf( Entity2 ent )
    {
        foreach( CutStep cs in Original.GetAllStepsOf( ent ) )
            if( !mSkipped.Contains( cs ) )
                yield return cs;


        foreach( CutStep cs in mAdded )
            if( cs.Entity == ent )
                yield return cs;
    }

    internal override NestOutline ComputeNestOutline( bool includeOffset, bool includeKerfWidthOffset, bool includeTooling )
    {
        // Without real user changes the original's outline is reused, so this overlay's own steps
        // play no part.
        if( HasUserChanges )
            return base.ComputeNestOutline( includeOffset, includeKerfWidthOffset, includeTooling );
        return Original.ComputeNestOutline( includeOffset, includeKerfWidthOffset, includeTooling );
    }

    public override IEnumerable<PlineItem> CollectPlines( double minHoleSize = 0 )
    {
        if( HasUserChanges )
            return base.CollectPlines( minHoleSize );
        return Original.CollectPlines( minHoleSize );
    }
    /// <summary>
    /// Always asks the original, whatever has been added or hidden here.
    /// </summary>
    public override bool Contains( Point2 pt ) => Original.Contains( pt );

    public override void Remove( CutStep step )
    {
        if( !Editable ) 
            Except.Unexpected();

        // Removing a step this overlay added simply forgets it; any other step is recorded as
        // hidden.
        if (!mAdded.Remove( step ))
            mSkipped.Add( step );

        base.Remove( step );
    }

    /// <summary>
    /// Delinks only this level's added steps, then repeats down the chain of ModFTech originals.
    /// </summary>
    internal void DelinkDwg()
    {
        foreach( CutStep cs in mAdded )
            cs.DelinkEntity();
        Dwg = null!;

        if( Original is ModFTech modOrig )
            modOrig.DelinkDwg();
    }
    internal void RelinkDwg( Drawing2 dwg, Dictionary<int, Entity2> entMap )
    {
        // A non-null Dwg means this level is already linked, so shared ancestors are relinked only
        // once.
        if( Dwg != null ) //Run once per top-level Dwg for ModFTech. But, independent ModFTechs will each handle themselves.
            return;

        // Ancestors are relinked first, before this level sets Dwg and relinks its own added
        // steps.
        if( Original is ModFTech modOrig )
            modOrig.RelinkDwg( dwg, entMap );

        Dwg = dwg;
        foreach( CutStep ccs in mAdded )
            ccs.RelinkEntity( entMap );
    }

    private static void Reduce( List<CutStep> add, List<CutStep> skip, bool ignoreAutos )
    {
        //Reduce the lists to parts that differ
        for( int i=0; i < add.Count; i++ )
        {
            CutStep acs = add[i];
            for( int j=0; j < skip.Count; j++ )
                if( acs.IsIdentical( skip[j], ignoreAutos ) )
                {
                    skip.RemoveAt( j );
                    add .RemoveAt( i );
                    i--;
                    break;
                }
        }
    }
}

#endregion


/// <summary>
/// Normal/editable cam sequence.
/// 
/// This is the visual part of Tech.
/// </summary>
class CutTechVM : FlatTechVM
{
    public CutTechVM( IStepCollection tech ) : base( tech, null )
    {}
   
    /// <summary>
    /// Sequence lines are drawn before the base drawing, and only when the configuration's view
    /// settings ask for them.
    /// </summary>
    public override void Draw()    
    {
        if( Tech.Config.Settings.View.ShowSequenceLines )
            DrawSequenceLines();

        base.Draw();
    }

    protected override void OnConfigPropChanged( object config, EProp prop )
    {
        base.OnConfigPropChanged( config, prop );
        switch( prop )
        {
            // Any change to the cut settings triggers a full redraw.
            case EProp.CutSettings:
                Redraw();
                break;
        }
    }

    protected override void OnPropChanged( object ent, EProp prop )
    {
        base.OnPropChanged( ent, prop );
        switch( prop )
        {
            case EProp.Restendered:
            case EProp.StepbackChanged:
            case EProp.StepListRebuilt:
                // These step events redraw only when DisplaySettings shows sequence lines; Draw
                // reads Config.Settings.View instead.
                if( Tech.DisplaySettings.ShowSequenceLines )
                    Redraw();
                break;
        }
    }
}
}
