using System;
using System.Reflection;
using System.Timers;
using log4net;

using Valdano.Analytics.MessageStorage;
using Valdano.Analytics.Properties;

namespace Valdano.Analytics.MessageHousekeeping
{
    /// <summary>
    /// Keeps the message storage from growing without bound: drops messages older than the cut-off
    /// days and, beyond the maximum count, the oldest ones; runs once on demand and then on a timer.
    /// </summary>
    internal class TcMessageHousekeeping : IDisposable
    {
        private static readonly ILog mLogger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly TcMessageStorage mStorage;
        private Timer mHousekeepingTimer;

        public TcMessageHousekeeping(string storageFilePath)
        {
            mStorage = new TcMessageStorage(storageFilePath);
        }

        public void DropOldMessages()
        {
            try
            {
                var cutOff = DateTime.UtcNow.AddDays(-Settings.Default.MessageHousekeepingCutOffDays);
                var droppedByAge = mStorage.RemoveMessages(message => message.MessageTimestampInternal < cutOff);

                var droppedByCount = 0;
                var surplus = mStorage.GetMessageCount() - Settings.Default.MessageHouseKeepingMaximumMessageCountInDatabase;
                if (surplus > 0)
                {
                    // GetMessages returns the oldest first.
                    droppedByCount = mStorage.RemoveMessages(mStorage.GetMessages(surplus));
                }

                if (droppedByAge + droppedByCount > 0)
                {
                    mLogger.Info($"Housekeeping dropped {droppedByAge} messages older than {cutOff:o} and {droppedByCount} messages over the maximum count.");
                }
            }
            catch (Exception exception)
            {
                mLogger.Error("Housekeeping failed.", exception);
            }
        }

        public void InitCyclicHousekeeping()
        {
            mHousekeepingTimer?.Stop();
            mHousekeepingTimer = new Timer
            {
                Enabled = true,
                Interval = Settings.Default.MessageHousekeepingInterval
            };
            mHousekeepingTimer.Elapsed += (sender, args) => DropOldMessages();
        }

        public void Dispose()
        {
            mHousekeepingTimer?.Stop();
            mHousekeepingTimer?.Dispose();
        }
    }
}
