/*
 * Undo target that captures snapshots against a basis, applies them, and keeps done and undone
 * lists.
 */
using System.Collections.Generic;

namespace Flux
{
    public interface IUndoSite
    {
        IUndoSnapshot Capture(IUndoSnapshot basis, string description, object param);
        void Apply(IUndoSnapshot frame, IUndoSnapshot historical);
        List<IUndoSnapshot> Done { get; }
        List<IUndoSnapshot> Undone { get; }
    } // IUndoSite
}
