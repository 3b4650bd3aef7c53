/*
 * Describes a bindable tree node: a non-generic children list, a parent link, selection,
 * expansion, pick and enable flags, and a string label with an object tooltip.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace Dradetor
{
    public interface ITreeNode : System.ComponentModel.INotifyPropertyChanged
    {
        //core interface
        IList Children { get; }

        //selected related
        bool CanPick { get; set; }
        bool IsSelected { get; set; }
        bool IsExpanded { get; set; }
        bool IsPicked { get; set; }
        bool IsEnabled { get; set; }

        //label (short minimal text) & tip (tooltip)
        String Label { get; }
        Object Tip { get; }
        ITreeNode Parent { get; }
    }
}
