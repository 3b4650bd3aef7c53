namespace Dradetor
{
    /// <summary>
    /// Engine, Sync and API continue from Fennoza at 64, while Monitor and Server start at 10_000.
    /// </summary>
    public enum EApp
    {
        None = 0,
        Fennoza = 64,
        Engine = 65,
        Sync = 66,
        API = 67,

        Flux = 5000,
        MetaCAM = 5001,
        Monitor = 10_000,
        Server = 10_001,
        Agents = 68,
        PFirstNet = 69,
        MONITOR = Monitor,
    }
}
