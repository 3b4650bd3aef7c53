namespace Dradetor.Monitor
{
    /// <summary>
    /// Client programs that report work-state changes (EventID.DB.UpdateWorkState); the event item
    /// ends with the client's value written as EFactoryData. The value lies outside EFactoryData's
    /// catalogue bits, so it can't be taken for a catalogue.
    /// </summary>
    internal enum ClientApps : ulong
    {
        RABendManager = 1UL << 63,
    }
}
