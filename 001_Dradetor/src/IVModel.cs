using System.Collections.Generic;

namespace Dradetor
{
    /// <summary>
    /// Observable element that can be refreshed (model or list).
    /// </summary>
    public interface IVElement
    {
        /// <summary>
        /// Re-reads the element's state and updates observers.
        /// </summary>
        void Refresh();
    }

    /// <summary>
    /// A list of models.
    /// </summary>
    public interface IVList : IVElement
    {
        IVModel Selection { get; }

        /// <summary>
        /// Moves the selection by delta positions. The bool reports whether it moved.
        /// </summary>
        bool GoTo(int delta);
        /// <summary>
        /// Flags default to Nil, so only the given model is selected.
        /// </summary>
        void Select(IVModel vm, ESelect flags = ESelect.Nil);
    }

    /// <summary>
    /// Observable model (supports delta-notifications with EProp selector).
    /// </summary>
    public interface IVModel : IVElement, System.ComponentModel.INotifyPropertyChanged
    {
        string Title { get; }
        /// <summary>
        /// The underlying property bag that the model presents.
        /// </summary>
        Bag Obj { get; }
        IVList List { get; }

        //select state
        bool IsSelected { get; set; }

        //state machine for idents
        bool CanApplyTransition(TArgs args);
    }
}
