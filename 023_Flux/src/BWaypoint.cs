/*
 * Records a robot pose for one step phase: wrist coordinate system, axis values, kinematic mode,
 * speed, tolerance and the regrip station positions. A waypoint can be built from a stage's step,
 * duplicated with Clone, shifted along X, and patched after loading.
 */
namespace Flux;

using static BendExtensions;
using jc = System.Text.Json.Serialization.JsonConverterAttribute;
using jh = System.Text.Json.Serialization.JsonIgnoreAttribute;
using jp = System.Text.Json.Serialization.JsonPropertyNameAttribute;

public class BWaypoint {
    public EBPhase Phase;
    /// <summary>
    /// NaN marks a regrip position that has not been set.
    /// </summary>
    public float RegripL = float.NaN;
    public float RegripR = float.NaN;
    private double[]? mAxes;
    private CoordSystem mWCS;

    public EKinematic Kinematic;
    public int Speed;
    public int Tolerance;

    private BWaypoint() {}

    public BWaypoint(IBSimStage stage, IBSimStep step) {
        Phase = step.Phase;
        var pose = step.RobotPose();
        WCS = pose.WristCS;
        Kinematic = pose.Kinematic;

        Axes = pose.Axes.ToArray();
        Speed = pose.Speed;
        Tolerance = pose.Tolerance;
        // Index 0 is used as the left regrip position and index 1 as the right.
        var tab = step.RegripStnPos(stage);
        RegripL = tab[0];
        RegripR = tab[1];
    }

    public void CopyAxesFrom(BRobotPose pose) {
        WCS = pose.WristCS;
        mAxes = pose.Axes.ToArray();
    }

    public double[]? Axes {
        get => mAxes;
        // The init accessor copies the array, so a waypoint never shares its axes with its source
        // or with a clone.
        private init => mAxes = value?.ToArray();
    }

    public CoordSystem WCS {
        get => mWCS;
        private set => mWCS = value;
    }

    public EBPhase Anchor;
    public short Delta;

    public string? DisplayPhase {
        // With Anchor X and Delta 2 this reads "X+2", using XL formatting. With Delta 0 it shows
        // the waypoint's own phase.
        get => Delta != 0 ? $"{Anchor.XL()}+{Delta}" : Phase.XL();
    }

    /// <summary>
    /// Moves the wrist frame by dx along X and adds dx to the first axis value.
    /// </summary>
    public void ShiftX(double dx) {
        mWCS += Geo.V3(dx, 0, 0);
        mAxes[0] += dx;
    }

    public override string ToString() {
        var s = $"Waypoint: {Phase}";
        if (Delta != 0)
            s += $" ({DisplayPhase})";
        return s;
    }

    [Used]
    public BWaypoint Clone() {
        return new BWaypoint() {
            Phase = Phase,
            WCS = WCS,
            Kinematic = Kinematic,
            Speed = Speed,
            Tolerance = Tolerance,
            Anchor = Anchor,
            Delta = Delta,
            Axes = Axes,
            RegripL = RegripL,
            RegripR = RegripR
        };
    }

    [PostLoad]
    void PostLoad(Dictionary<string, object>? dict) {
        // Runs only when the loaded data has an "Interp" entry. Kinematic is set to Forward or
        // Inverse depending on whether that integer equals IMode.Axes.
        if (dict?.TryGetValue("Interp", out var o) == true)
            Kinematic = ((int) o == (int) BRobotPose.IMode.Axes).eq(EKinematic.Forward, EKinematic.Inverse);
    }

}
