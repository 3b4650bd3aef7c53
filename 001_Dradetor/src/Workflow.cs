using Dradetor;

namespace Aegis
{
    /// <summary>
    /// Workflow transitions. Each member is one transition of the state machine (FSM reads the
    /// members and their TransitionAttribute); members without an attribute go from any state to
    /// any state.
    /// </summary>
    public enum T : short
    {
        None = 0,
        [Transition(Flags = TFlag.HasCallback)] View,
        [Transition(Flags = TFlag.HasCallback)] Checkout,
        [Transition(Flags = TFlag.HasCallback)] ViewReport,
        [Transition(Flags = TFlag.Prompt, To = S.Deleted)] Delete,
        Rename,
        Copy,
        Refresh,
        [Transition(Flags = TFlag.Prompt)] Abort,
        [Transition(Flags = TFlag.HasCallback)] MarkCompleted,
        [Transition(Flags = TFlag.Prompt)] RejectLayout,
        [Transition(Flags = TFlag.HasCallback)] ExportPartOutputs,
        [Transition(Flags = TFlag.HasCallback)] ExportToolingOutputs,
        [Transition(Flags = TFlag.HasCallback)] CheckTooling,
        [Transition(Flags = TFlag.HasCallback | TFlag.SetIgnoreError)] IgnoreToolingError,
        [Transition(Flags = TFlag.HasCallback)] SuppressTooling,
        [Transition(Flags = TFlag.HasCallback)] UnsuppressTooling,
        // Transitions whose work is done by callbacks the applications register.
        [Transition(Flags = TFlag.HasCallback)] AdaptLayouts,
        [Transition(Flags = TFlag.HasCallback)] AddParts,
        [Transition(Flags = TFlag.HasCallback)] AddRemnant,
        [Transition(Flags = TFlag.HasCallback)] AssignCAD,
        [Transition(Flags = TFlag.HasCallback)] Begin,
        [Transition(Flags = TFlag.HasCallback)] BeginBend,
        [Transition(Flags = TFlag.HasCallback)] BeginBending,
        [Transition(Flags = TFlag.HasCallback)] BeginCut,
        [Transition(Flags = TFlag.HasCallback)] BeginItem,
        [Transition(Flags = TFlag.HasCallback)] ChangeLTT,
        [Transition(Flags = TFlag.HasCallback)] CheckinChanges,
        [Transition(Flags = TFlag.HasCallback)] ConvertToSM,
        [Transition(Flags = TFlag.HasCallback)] CreateNestJob,
        [Transition(Flags = TFlag.HasCallback)] DiscardChanges,
        [Transition(Flags = TFlag.HasCallback)] DiscardSheets,
        [Transition(Flags = TFlag.HasCallback)] ExportAndSend,
        [Transition(Flags = TFlag.HasCallback)] ExportJobs,
        [Transition(Flags = TFlag.HasCallback)] ForceRerun,
        [Transition(Flags = TFlag.HasCallback)] GoToNewJob,
        [Transition(Flags = TFlag.HasCallback)] IssueCode,
        [Transition(Flags = TFlag.HasCallback)] ItemQC,
        [Transition(Flags = TFlag.HasCallback)] MarkJobComplete,
        [Transition(Flags = TFlag.HasCallback)] MarkProduction,
        [Transition(Flags = TFlag.HasCallback)] Name,
        [Transition(Flags = TFlag.HasCallback)] NestJob,
        [Transition(Flags = TFlag.HasCallback)] NestParts,
        [Transition(Flags = TFlag.HasCallback)] NewJob,
        [Transition(Flags = TFlag.HasCallback)] Number,
        [Transition(Flags = TFlag.HasCallback)] Plan,
        [Transition(Flags = TFlag.HasCallback)] PlanParts,
        [Transition(Flags = TFlag.HasCallback)] RefreshRun,
        [Transition(Flags = TFlag.HasCallback)] RefreshRuns,
        [Transition(Flags = TFlag.HasCallback)] RemoveRemnant,
        [Transition(Flags = TFlag.HasCallback)] ResetJob,
        [Transition(Flags = TFlag.HasCallback)] ResetPlan,
        [Transition(Flags = TFlag.HasCallback)] SplitLayout,
        // Transitions the code applies itself; they are not offered as buttons.
        [Transition(Flags = TFlag.Auto)] Approve,
        [Transition(Flags = TFlag.Auto)] CancelCheckout,
        [Transition(Flags = TFlag.Auto)] Checkin,
        [Transition(Flags = TFlag.Auto, To = S.MarkedCompleted)] CompleteJob,
        [Transition(Flags = TFlag.Auto, To = S.MarkedCompleted)] CompleteLayout,
        [Transition(Flags = TFlag.Auto)] Edit,
        [Transition(Flags = TFlag.Auto)] EditLayoutName,
        [Transition(Flags = TFlag.Auto)] Material,
        [Transition(Flags = TFlag.Auto)] RenameParts,
        [Transition(Flags = TFlag.Auto)] RenameVMs,
        [Transition(Flags = TFlag.Auto)] Validate,
        // Commands of the tool strip and the nesting wizard.
        [Transition(Flags = TFlag.Internal)] CancelEdit,
        [Transition(Flags = TFlag.Internal)] NestCmdCreatePrints,
        [Transition(Flags = TFlag.Internal)] Open,
        [Transition(Flags = TFlag.Internal)] OpenNestJob,
        [Transition(Flags = TFlag.Internal)] OpenReport,
        [Transition(Flags = TFlag.Internal)] Save,
        [Transition(Flags = TFlag.Internal)] SendProductionMessage,
        // The name the engine uses for CompleteLayout.
        [Transition(Flags = TFlag.Auto, To = S.MarkedCompleted)] Complete = CompleteLayout,
        // The names some pages use for Delete and Edit.
        [Transition(Flags = TFlag.Prompt, To = S.Deleted)] DELETE = Delete,
        [Transition(Flags = TFlag.Auto)] EDIT = Edit,
        [Transition(Flags = TFlag.HasCallback)] Queue4Nest = 71,
        [Transition(Flags = TFlag.Auto)] AssignMaterial = 72,
        [Transition(Flags = TFlag.Auto)] AssignCustomer = 73,
        [Transition(Flags = TFlag.Auto)] Modified = 74,
    }

    /// <summary>
    /// How a transition behaves: asks first, runs callbacks, marks the item to ignore errors.
    /// </summary>
    [Flags]
    public enum TFlag
    {
        None = 0,
        Prompt = 0x01,
        HasCallback = 0x02,
        SetIgnoreError = 0x04,
        /// <summary>Applied by the code itself, never offered as a button.</summary>
        Auto = 0x08,
        /// <summary>A command of a tool strip or wizard rather than a step of the item's work.</summary>
        Internal = 0x10,
        /// <summary>Refresh every open view of the items after it runs, even for a few items.</summary>
        Lead = 0x20,
        /// <summary>Not applied when several items are selected.</summary>
        NoActionInMultiMode = 0x40,
        /// <summary>No global refresh after it runs.</summary>
        NoGlobRefresh = 0x80,
    }

    /// <summary>
    /// A transition callback: with args.ApplyNow false it tells whether the transition can run,
    /// with ApplyNow true it runs it.
    /// </summary>
    public delegate bool TCallback(TArgs args);

    /// <summary>
    /// The prompt a transition shows before it runs; Default uses the transition's own text.
    /// </summary>
    public enum TPrompt
    {
        Default = 0,
        Msg_DeleteJobsWOrder,
        Msg_DeleteJobsWOrderNo,
    }

    /// <summary>
    /// Error codes the workflow uses besides the item's own ones.
    /// </summary>
    public static class EE
    {
        public const E Any = E.Undef;
        public const E PX_AbortStep = E.OperationAbortedByUser;
    }
}

namespace Aegis.API
{
}
