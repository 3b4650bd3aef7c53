/*
 * Contract for building an analytics message from a received product message.
 */
using Valdano.Analytics.MessageReceiverEndpoint.Models;

namespace Valdano.Analytics.MessageModel
{
    public interface TiAnalyticsMessageFactory
    {
        TcAnalyticsMessage GetAnalyticsMessage(TcProductMessage productMessage);
    }
}
