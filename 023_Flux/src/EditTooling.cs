/*
 * Runs an edit session over a set of placements of one arranger. Start gives each distinct tech
 * among them one shared editable ModFTech wrapper and disables every other child. Step additions
 * and removals made in one wrapper are mirrored onto other wrappers that have the same drawing and
 * the same original steps for the entity. Finish reduces and merges the wrappers, gives placements
 * with identical results one shared instance, re-enables all children and re-points sequence atoms
 * through the shared step map. Dispose calls Finish if it has not run, and the optional undo frame
 * is closed last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Flux;

public partial class FlatArranger
{
    public sealed class EditTooling : IDisposable
    {
        /// <summary>
        /// The owner is read from the first element, so construction with an empty array fails and
        /// the whole set is treated as children of that one arranger.
        /// </summary>
        private readonly HashSet<Placement> mPcmts;

        /// <summary>
        /// The undo frame is created before Start, so the tech swaps Start makes happen while it is
        /// open.
        /// </summary>
        public EditTooling(Placement[] pcmts, bool setupUndoFrame = false)
        {
            if (setupUndoFrame)
                mUndoFrame = new Undo.Frame(6468.XL());
            mPcmts = new HashSet<Placement>(pcmts);
            Start();
        }

        private Undo.Frame? mUndoFrame;

        /// <summary>
        /// Holds one wrapper per distinct tech reference among the edited placements, so placements
        /// that shared a tech keep sharing the wrapper while editing.
        /// </summary>
        private List<ModFTech> mNewTechs = [];

        public bool AutoExit = true;

        public bool Finished { get; private set; }

        public IEnumerable<Placement> Pcmts => mPcmts;

        public void Dispose()
        {
            if (!Finished) Finish();
        }

        /// <summary>
        /// Runs once: a second call, including the one from Dispose, returns immediately because
        /// Finished is set only after everything else is done.
        /// </summary>
        public void Finish()
        {
            if (Finished) return;
            var owner = mPcmts.First().Owner;
            // The PropMemo targets IgnoreSeqDirtyCalls, which OnChildrenListModified checks, so
            // the many Supplant remove-and-reinsert cycles below do not each mark the arranger
            // dirty.
            using (new PropMemo(owner, nameof(owner.IgnoreSeqDirtyCalls), true))
            {
                foreach (var modTech in mNewTechs)
                {
                    // Unhooked before reducing so that nothing done to this wrapper from here on
                    // is copied into other wrappers.
                    modTech.CollectionChanged -= StepsAddRemoveHandler;
                    var red = modTech.Reduced(false);
                    foreach (var pcmt in mPcmts.Where(a => a.Tech == modTech))
                        pcmt.Supplant(red);
                }

                var origTechs = mPcmts.Select(a => a.OriginalTech).ToHashSet();

                var newTechs = new HashSet<ModFTech>();
                var changes = new List<CutStep>();
                // Iterates a copy because Supplant removes and reinserts the placement in
                // Children. Children outside the edited set are also merged when their root
                // original matches one that was edited.
                foreach (var pcmt in owner.Children.ToList())
                {
                    var tech = pcmt.Tech;
                    if (tech is ModFTech modTech && origTechs.Contains(pcmt.OriginalTech))
                    {
                        pcmt.Supplant(modTech = modTech.Merged(changes));
                        if (!newTechs.Contains(modTech))
                        {
                            // Example: if placements A, B and C all end with edited techs and C's
                            // is identical to A's, C is switched to A's instance, so identical
                            // results end up as one object.
                            var match = newTechs.FirstOrDefault(a => a.IsIdentical(modTech));
                            if (match != null)
                                pcmt.Supplant(match); // unified with existing valid edited tech
                            else
                                newTechs.Add(modTech);
                        }
                    }

                    // Undoes the disabling done in Start. Every child is re-enabled, not only
                    // those disabled there.
                    pcmt.IsDisabled = false;
                }

                owner.EditToolingMode = null;
            }

            // Atoms are patched only when they will not be regathered anyway, replacing a step
            // with its mapped edited step unless the two are already identical.
            if (!owner.NeedsGatherAtoms)
            {
                foreach (var atom in owner.Sequence)
                {
                    if (mPcmts.Contains(atom.Entity.Pcmt) && mStepMap.TryGetValue(atom.Step, out var step))
                    {
                        if (!atom.Step.IsIdentical(step))
                            atom.Step = step;
                    }
                }
            }

            mUndoFrame?.Dispose();
            Finished = true;
        }

        /// <summary>
        /// Compares the entity's steps in both wrappers' original techs by reference, position by
        /// position. A different count returns false at once.
        /// </summary>
        bool HasSameOriginalToolingOnEntity(ModFTech tech1, ModFTech tech2, Entity2 entity)
        {
            var seq1 = tech1.Original.GetAllStepsOf(entity).ToArray();
            var seq2 = tech2.Original.GetAllStepsOf(entity).ToArray();

            if (seq1.Length != seq2.Length) return false;

            for (int i = 0; i < seq1.Length; i++)
            {
                if (seq1[i] != seq2[i]) return false;
            }

            return true;
        }


        /// <summary>
        /// Sets EditToolingMode before swapping techs and gives every wrapper created here the same
        /// fresh step map, which Finish later reads.
        /// </summary>
        void Start()
        {
            var owner = mPcmts.First().Owner;
            owner.EditToolingMode = this;
            mNewTechs.Clear();
            using (new PropMemo(owner, nameof(owner.IgnoreSeqDirtyCalls), true))
            {
                mStepMap = new();
                foreach (var pcmt in mPcmts)
                {
                    // A wrapper is reused when its Original is the very tech this placement
                    // currently uses, so two placements of one tech share a wrapper.
                    var newTech = mNewTechs.FirstOrDefault(a => a.Original == pcmt.Tech);
                    if (newTech == null)
                    {
                        mNewTechs.Add(newTech = new ModFTech(pcmt.Tech, mStepMap) { Editable = true });
                        newTech.CollectionChanged += StepsAddRemoveHandler;
                    }

                    pcmt.Supplant(newTech);
                }

                foreach (var pcmt in owner.Children.Except(mPcmts))
                {
                    pcmt.IsDisabled = true;
                }
            }
        }

        /// <summary>
        /// Copies a step add or remove into every other wrapper on the same drawing whose original
        /// steps for that entity match the sender's. The handler is detached from each target
        /// during the copy so that wrapper's own event does not bounce the change back.
        /// </summary>
        private void StepsAddRemoveHandler(IStepCollection? sender, CutStep child, bool iRemoved)
        {
            if (mNewTechs.Contains(sender))
            {
                foreach (var its in mNewTechs)
                {
                    if (its.Dwg == child.Entity.Dwg && its != sender &&
                        HasSameOriginalToolingOnEntity(its, sender as ModFTech, child.Entity))
                    {
                        its.CollectionChanged -= StepsAddRemoveHandler;
                        if (iRemoved)
                            its.Remove(child);
                        else
                            its.Add(child);

                        its.CollectionChanged += StepsAddRemoveHandler;
                    }
                }
            }
        }

        /// <summary>
        /// Shared by all wrappers of the session. Finish looks up an atom's current step here to
        /// find the edited step that should replace it.
        /// </summary>
        private Dictionary<CutStep, CutStep> mStepMap;
    }
}
