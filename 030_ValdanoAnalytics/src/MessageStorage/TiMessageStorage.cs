/*
 * Defines the contract for a store of analytics messages: adding, removing, listing and counting
 * them, with filters passed as expression trees rather than compiled delegates.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using Valdano.Analytics.MessageModel;

namespace Valdano.Analytics.MessageStorage
{
    public interface TiMessageStorage
    {
        void AddMessage(TcAnalyticsMessage message);

        bool RemoveMessage(TcAnalyticsMessage message);

        int RemoveMessages(Expression<Func<TcAnalyticsMessage, bool>> predicate);

        /// <summary>
        /// Omitting limit passes int.MaxValue, so the call sets no practical cap.
        /// </summary>
        List<TcAnalyticsMessage> GetMessages(int limit = int.MaxValue);

        List<TcAnalyticsMessage> GetMessages(Expression<Func<TcAnalyticsMessage, bool>> predicate);

        int GetMessageCount();

        int GetMessageCount(Expression<Func<TcAnalyticsMessage, bool>> predicate);
    }
}
