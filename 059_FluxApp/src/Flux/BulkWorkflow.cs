/*
 * Applies a reference part's settings to a batch of part editors and records a status-coloured
 * thumbnail for each. Apply walks the editors, and for each one ProcessPart may fill in the
 * material, build a 3D model, switch the part to the reference part's bending or folding machine,
 * and generate outputs. After each part, the shared counter mcTodo is decremented under a lock and
 * copied into PartsLeft, which notifies handlers registered through PWatch. FX.BulkWorkflowRunning
 * stays set while Apply runs and is cleared in a finally block.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;

namespace Flux;

/// <summary>
/// A single-use bulkworkflow object, which is where the bag items are bent/folded/etc.
/// </summary>
public sealed class BulkWorkflow : INotifyPropChanged
{
    /// <summary>
    /// Backs PartsLeft and starts at the number of editors passed to the constructor.
    /// </summary>
    private int mPartsLeft;
    private PropChangedHandler? mPCHandler;
    /// <summary>
    /// Work queue for ThreadMain workers; TryTake hands each editor to exactly one worker.
    /// </summary>
    private  readonly ConcurrentBag<PartEditor> mTodo = [];
    /// <summary>Creates a work item for the given editors. These may be executed in parallel.</summary>
    /// <param name="editors">The editors to process.</param>
    public BulkWorkflow(List<PartEditor> editors)
    {
        // Keeps the caller's list as mEdits, which Apply iterates, and seeds the count from it.
        mPartsLeft = (mEdits = editors).Count;

        foreach (var pe in editors)
            mTodo.Add(pe);
    }
    public int PartsLeft
    {
        get => mPartsLeft;
        // Fires only when the value changes, so assigning the same count again raises no event.
        set { if (mPartsLeft == value) return; mPartsLeft = value; PFire(EProp.PartsLeft); }
    }

#region Public
    private readonly ConcurrentDictionary<PartEditor, Figure> mThumbnails = new();
    /// <summary>
    /// Returns null for an editor until ProcessPart has stored its thumbnail, and for parts that
    /// end without a Model.
    /// </summary>
    public Figure? GetThumbnail(PartEditor pe) => mThumbnails.TryGetValue(pe, out var dwg) ? dwg : null;

    /// <summary>
    /// refpart supplies the material, machines and output settings; flags choose which of the
    /// material/geometry, bending and folding steps run.
    /// </summary>
    public void Apply(Part refpart, EWFHistory flags)
    {
        mPart = refpart;
        mFlag = flags;

        const bool parallel = false;
        mcTodo = mEdits.Count;
        FX.BulkWorkflowRunning = true;
        FX.BulkWorkflowFlags = 0;

        try
        {
            // Each editor is processed on the calling thread, and messages are pumped between
            // parts so watchers of PartsLeft see progress.
            if (!parallel) for (int i = 0; i < mEdits.Count; i++)
                {
                    ProcessPart(mEdits[i]);
                    BA.PumpMessages(); PartsLeft = mcTodo;
                }
            else
            {
                int cores = Debug.GetInt(EDbg.BulkFoldThreads);
                // A setting below 1 becomes 99, then the value is capped at processor count minus
                // two, with a floor of one: on 8 processors this gives min(99, 6) = 6; on 2
                // processors it gives 1.
                if (cores < 1) cores = 99; cores = Math.Min(cores, Math.Max(Environment.ProcessorCount - 2, 1));
                for (int i = 0; i < cores; i++) BA.BgrdExec(ThreadMain);
                // Polls under the lock until the workers have driven mcTodo to zero.
                for (; ; ) { lock (_locker) if (mcTodo <= 0) break; BA.PumpMessages(); PartsLeft = mcTodo; }
            }
        } finally { FX.BulkWorkflowRunning = false; }
    }
    static readonly object _locker = new();

    public void PWatch(PropChangedHandler? handler, [CallerFilePath] string file = "", [CallerLineNumber] int line = 0) => BA.PWatch(ref mPCHandler, handler, file, line);
    public void PUnwatch(PropChangedHandler? handler) => BA.PUnwatch(ref mPCHandler, handler);
    public void PFire(EProp prop) { mPCHandler.Fire(this, prop); }
#endregion
#region Internal
    Part mPart; List<PartEditor> mEdits; EWFHistory mFlag;
    int mcTodo; EDoFlags mDoFlags;

    void ProcessPart(PartEditor pe)
    {
        EPartView pv = 0;
        try
        {
            var part = pe.Part;
            var type = Model3.ECategory.Undefined;
            if (part.SurfaceModel is { } sm) type = sm.Category;
            if (part.Model is { } mod) type = mod.Category;
            // Category comes from Model when present, otherwise from SurfaceModel; skipped
            // categories bypass the edits but still get a thumbnail if they have a Model.
            bool skip = type is Model3.ECategory.Laser or Model3.ECategory.Tube or Model3.ECategory.Header or Model3.ECategory.Water or Model3.ECategory.Leak or Model3.ECategory.Material;
            if (!skip)
            {
                if (mFlag.HasFlag(EWFHistory.Material) || mFlag.HasFlag(EWFHistory.Geometry))
                {
                    // Parts whose material is "NONE" take the reference part's material.
                    if (part.Info.MatlName.EqualsIC("NONE")) part.Info.MatlName = mPart.Info.MatlName;
                    // Either a flat drawing is folded to 3D or a surface model is sheet-metalized;
                    // success shows both views.
                    if (part.Dwg != null && part.Model == null && part.DoFoldTo3D(0, null) == EResult.OK)
                        pv = EPartView.Both;
                    if (!skip && part.SurfaceModel != null && part.Model == null && part.DoSheetMetalize(0) == EResult.OK)
                        pv = EPartView.Both;
                }
                if (mFlag.HasFlag(EWFHistory.BendTech))
                {
                    bool flat = false;
                    if (part.Model != null && mPart.BendTech != null)
                        if (part.BendTech == null || part.BendTech.BMachine != mPart.BendTech.BMachine)
                        {
                            // Drops the old bending setup and copies only the Fold, Cage and Print
                            // bits from the reference part.
                            part.BendTech = null; part.Flags |= mPart.Flags & (Part.EFlags.Fold | Part.EFlags.Cage | Part.EFlags.Print);
                            if (part.DoSwitchToBending(0, mPart.BendTech.BMachine) == EResult.OK)
                            {
                                pv = EPartView.Bend;
                                if (mFlag.HasFlag(EWFHistory.FlatGen) && part.BendTech.QStatus != EQStatus.Error)
                                {
                                    part.BendTech.GenAllOutputs(true); flat = true;
                                }
                            }
                        }
                    // When the machine switch did not generate outputs, for example because the
                    // part already used that machine, the flat is saved using the reference part's
                    // output settings.
                    if (!flat && mFlag.HasFlag(EWFHistory.FlatGen))
                    {
                        var set = mPart.BendTech!.Settings.Outputs;
                        ProgOutput.SaveFlat(part, set.BendFlatFormat, mPart.BendTech.BMachine!.Id, set.BendFlatDestination, part.Info.RootFileName);
                    }
                }
                if (mFlag.HasFlag(EWFHistory.FoldTech) && part.Model != null && mPart.FoldTech != null)
                    if (part.FoldTech == null || part.FoldTech.FMachine != mPart.FoldTech.FMachine)
                    {
                        // mDoFlags is rebuilt from scratch from the reference part's flags before
                        // the switch.
                        part.FoldTech = null; mDoFlags = 0; SetDoFlags(mPart);
                        if (part.DoSwitchToFolding(mDoFlags | EDoFlags.DoKeepDwg | EDoFlags.EEAsk1, mPart.FoldTech.FMachine) == EResult.OK)
                        {
                            var qs = EQStatus.OK; pv = EPartView.Fold; SetDoFlags(part);
                            // Errors give Error and skip output generation; warnings or any
                            // skipped operation give Warning but outputs are still generated.
                            if (part.FoldTech.ErrorCount > 0) qs = EQStatus.Error;
                            else
                            {
                                if (part.FoldTech.WarningCount > 0 || part.FoldTech.Ops.Any(a => a.IsSkipped)) qs = EQStatus.Warning;
                                part.FoldTech.GenAllOutputs(null);
                            }
                            part.FoldTech.QStatus = qs;
                        }
                    }
            }
            if (part.Model is { } model)
            {
                var col = Color32.Nil;
                switch (part.QStatus)
                {
                    case EQStatus.Warning: col = Color32.Yellow; break;
                    case EQStatus.Error: col = Color32.Red; break;
                }
                // Cyan, for parts with neither bending nor folding tech, overrides the status
                // colour.
                if (part.BendTech == null && part.FoldTech == null) col = Color32.Cyan;
                model.Entities.ForEach(a => a.Color = col);
                var thum = model.GetThumbnail(Color32.Transparent, 276, 276, -60, 45);
                // Resets the colours after rendering so the model is not left tinted.
                model.Entities.ForEach(a => a.Color = Color32.Nil);
                // TryAdd keeps the first thumbnail stored for an editor.
                mThumbnails.TryAdd(pe, thum);
            }
            if (pv != 0)
                pe.Skin = pv;
        }
        finally
        {
            // Decrementing in finally lets the count reach zero even when a part throws, so the
            // waiting loop can end.
            lock (_locker) mcTodo--;
        }
    }

    /// <summary>
    /// Fold takes precedence over Cage, and Cage over Print; at most one bit is OR-ed into the
    /// accumulated mDoFlags.
    /// </summary>
    private void SetDoFlags(Part part)
    {
        if ((part.Flags & Part.EFlags.Fold) != 0)
            mDoFlags |= EDoFlags.FtRam;
        else if ((part.Flags & Part.EFlags.Cage) != 0)
            mDoFlags |= EDoFlags.FtAttach;
        else if ((part.Flags & Part.EFlags.Print) != 0)
            mDoFlags |= EDoFlags.FtAnnot;
    }

    void ThreadMain()
    {
        // Exceptions are swallowed per part so that one failing part does not stop the worker from
        // draining the queue.
        while (mTodo.TryTake(out var pe))
        {
            try
            {
                ProcessPart(pe);
            }
            catch (Exception) { }
        }
    }
    #endregion
}
