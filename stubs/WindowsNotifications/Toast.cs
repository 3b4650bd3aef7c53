// Stands in for the Windows Runtime toast notifications (Windows.UI.Notifications): instead of the Action Center,
// a shown toast is written as one line to standard output: "[<app id>] <text> | <text> ...".
using System;
using System.Linq;
using Windows.Data.Xml.Dom;

namespace Windows.UI.Notifications
{
    public sealed class ToastNotification
    {
        public ToastNotification(XmlDocument content)
        {
            Content = content ?? throw new ArgumentNullException(nameof(content));
        }

        public XmlDocument Content { get; }
    }

    public sealed class ToastNotifier
    {
        readonly string mAppId;

        internal ToastNotifier(string applicationId) => mAppId = applicationId;

        public void Show(ToastNotification notification)
        {
            var texts = notification.Content.Dom.GetElementsByTagName("text").Cast<System.Xml.XmlNode>().Select(x => x.InnerText);
            Console.WriteLine($"[{mAppId}] {string.Join(" | ", texts)}");
        }
    }

    public static class ToastNotificationManager
    {
        public static ToastNotifier CreateToastNotifier(string applicationId)
        {
            if (string.IsNullOrEmpty(applicationId)) throw new ArgumentException("An application id is required.", nameof(applicationId));
            return new ToastNotifier(applicationId);
        }
    }
}
