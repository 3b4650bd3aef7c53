namespace Valdano.Analytics.MessageSenderClient
{
    /// <summary>
    /// One way to reach the collector: where the proxy setting was found and the proxy URL (null for a
    /// direct connection).
    /// </summary>
    public class TcProxy
    {
        public string Source { get; set; }
        public string Value { get; set; }
    }
}
