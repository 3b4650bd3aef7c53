/*
 * Combines a progress readout (value, maximum, indeterminate mode and a set-only prompt) with
 * IProgress<int>, change notification, disposal and a CancellationToken. Cancel takes a bool and
 * returns a bool.
 */
using System;
using System.ComponentModel;
using System.Threading;

namespace Dradetor
{
    public interface IProgressMeter : INotifyPropertyChanged, IDisposable, IProgress<int>
    {
        CancellationToken CT { get; }

        int Value { get; set; }
        int Maximum { get; set; }
        bool IsIndeterminate { get; set; }
        bool IsOpen { get; set; }
        bool Cancellable { get; set; }
        string Prompt { set; }

        bool Cancel (bool iExec);
    }

}
