/*
 * A bend simulation stage with two status sets, each having settable suppressed and raw forms. It
 * also holds its steps, which can be looked up by phase, waypoints per phase, and change
 * notification through INotifyPropChanged.
 */
using System.Collections.Generic;
using System.Collections.Immutable;

namespace Flux;

public interface IBSimStage : DorlaNiaStage, INotifyPropChanged
{
	EBStatus State { get; }
	EBStatus Suppressed { get; set; }
	EBStatus RawState { get; }

    bool StepsComputed { get; }
	ImmutableArray<IBSimStep> Steps { get; }

    EBCStatus CState { get; }
    EBCStatus CSuppressed { get; set; }
    EBCStatus CRawState { get; }

    ImmutableArray<float> RegripStnPos { get; set; }    // position of each regrip point

    BendTech Tech { get; }
    Dictionary<EBPhase, BWaypoint> Waypoints { get; }

    void Dirty(EBDirty dirty);

    int Index { get; }

    void IDirty(EBInput input);

    IBSimStep this[EBPhase phase] { get; }
}
