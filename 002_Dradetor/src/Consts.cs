/*
 * Holds named constants used across the program: application and service names, numeric
 * identifiers, timing and geometry values, tolerances and angle conversions.
 */
namespace Dradetor;

public static class Consts {
    public const double LytDrawScale = 0.080;
    public const int AutoClearDelay = 30000;
    public const string PXServer = "PServer";
    public const string PXMonitor = "PMonitor";
    public const string PXEngine = "PEngine";
    public const string PXApp = "Dradetor";
    public const string PXService = "FennozaServer";
    public const string FXPlugin = "FXPlugin";
    public const string MCAMPlugin = "MCAMPlugin";
    public const string PXSyncStation = "SyncStation";
    public const string PXAPI = "API";
    public const string PXSWAddin = "FenmeFen.Addin";

    /// <summary>
    /// This list mixes some of the constants above with extra names that have no constant of their
    /// own.
    /// </summary>
    public static readonly string[] PXApps = new string[] {
        PXApp, PXMonitor, PXEngine, "Trek", "Flux", "MetaCAM", PXAPI,
    };

    public const string Remnant = "_Remnant-";

    public static class Env {
        public const string MCAMEngineID = "Dradetor.MCAM.EngineID";
    }

    public const Int32 MetaCAM = 100;
    public const Int32 Flux = 500;
    public const Int32 FluxPost = 501;
    public const Int32 Fennoza = 1000;
    public const Int32 MCAMPost = 1001;

    public const int ExpiryWarningInDays = 15;
    public const double PartAnimationSize = 500;
    public const string PartRotation = "Rotate";
    public const string TextMarking = "TextMarking";

    public const double Coarse = 1.0;                                             // used for rounding
    public const int EDigits = 6;
    public const double Epsilon = 1e-6;
    public const float EpsilonF = 1e-6f;
    /// <summary>
    /// This equals 1e-12, the square of Epsilon.
    /// </summary>
    public const double EpSquared = Epsilon * Epsilon;
    public const double Delta = 0.001;
    public const double ThkFactor = 0.0255;

    public const double PI = Math.PI;
    public const double QuarterPI = Math.PI * 0.25;
    public const double TwoPI = Math.PI * 2.0;
    public const double HalfPI = Math.PI / 2.0;
    /// <summary>
    /// This is the number of radians in one degree, so 90 * OneDegree equals HalfPI.
    /// </summary>
    public const double OneDegree = Math.PI / 180.0;
}
