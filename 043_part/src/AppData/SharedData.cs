namespace Orbiter.Lite.AppData;

/// <summary>
/// Settings shared by the tool: the log file sits in the common application data folder, beside
/// the stored Orbiter credentials ("..._yyyyMMdd.log" is appended by the file logger).
/// </summary>
public class SharedData
{
    public static SharedData It { get; } = new SharedData();

    public string LogFilename { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Lanmetec", "Orbiter", "Logs", "Orbiter.Lite");
}
