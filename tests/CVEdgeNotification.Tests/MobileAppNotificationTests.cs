/*
 * Checks the per-subscriber mobile app inbox, which is keyed by subscriber type, subscriber id and
 * app type. It covers newest-first order, a cap of fifty entries, new-only reads since the last
 * view, removal, and pruning of expired notifications and empty inboxes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CVEdgeNotification.Model;
using Xunit;

namespace CVEdgeNotification.Tests
{
    public class MobileAppNotificationTests : StandInCommcell
    {
        /// <summary>
        /// A new object on each access, so state carries over only through the shared store.
        /// </summary>
        CVMobileAppNotificationCache inbox => new CVMobileAppNotificationCache();

        /// <summary>
        /// Message i is named "m" + i and created i seconds after the given time, so a higher
        /// number always means a newer message.
        /// </summary>
        static List<MobileAppNotificationData> Notifications(int from, int count, DateTime created) =>
            Enumerable.Range(from, count).Select(i => new MobileAppNotificationData { msgId = "m" + i, title = "t", createdTime = created.AddSeconds(i) }).ToList();

        [Fact]
        public void AddedNotificationsComeBackNewestFirstAndCanBeRemoved()
        {
            inbox.AddNotifications(new List<MobileAppPendingNotification>
            {
                new MobileAppPendingNotification { subcriberType = 1, subscriberId = 4, mobileAppType = 2, pendingNotificationList = Notifications(1, 2, DateTime.UtcNow.AddMinutes(-5)) },
                new MobileAppPendingNotification { subcriberType = 1, subscriberId = 5, mobileAppType = 2, pendingNotificationList = Notifications(3, 1, DateTime.UtcNow) }
            });

            // Subscriber 4's two messages come back newest first. Subscriber 5, with a different
            // id, keeps a count of its own.
            Assert.Equal(new[] { "m2", "m1" }, inbox.GetPendingNotificationsForSubscriber(1, 4, 2).pendingNotificationList.Select(n => n.msgId));
            Assert.Equal(1, inbox.GetPendingNotificationCountForSubscriber(1, 5, 2));

            // Removing subscriber 4's messages leaves subscriber 5's inbox as it was.
            inbox.RemoveAllNotificationsForSubscriber(1, 4, 2);
            Assert.Equal(0, inbox.GetPendingNotificationCountForSubscriber(1, 4, 2));
            Assert.Equal(1, inbox.GetPendingNotificationCountForSubscriber(1, 5, 2));
        }

        [Fact]
        public void InboxKeepsTheNewestFifty()
        {
            // Sixty messages go in over two adds. Keeping the newest fifty drops m1 to m10,
            // leaving m60 down to m11.
            inbox.AddNotifications(1, 4, 2, Notifications(1, 30, DateTime.UtcNow));
            inbox.AddNotifications(1, 4, 2, Notifications(31, 30, DateTime.UtcNow));

            List<MobileAppNotificationData> kept = inbox.GetPendingNotificationsForSubscriber(1, 4, 2).pendingNotificationList;
            Assert.Equal(50, kept.Count);
            Assert.Equal(("m60", "m11"), (kept.First().msgId, kept.Last().msgId));
        }

        [Fact]
        public void NewOnlyGivesWhatCameAfterTheLastView()
        {
            inbox.AddNotifications(1, 4, 2, Notifications(1, 2, DateTime.UtcNow.AddMinutes(-1)));
            // Nothing has been viewed yet, so new-only counts both messages.
            Assert.Equal(2, inbox.GetPendingNotificationCountForSubscriber(1, 4, 2, getNewOnly: true));

            Assert.Equal(2, inbox.GetPendingNotificationCountForSubscriber(1, 4, 2));
            inbox.AddNotifications(1, 4, 2, Notifications(3, 1, DateTime.UtcNow.AddMinutes(1)));

            // After the reads above, new-only gives just m3, which was created a minute ahead of
            // now. The plain count still covers all three messages.
            Assert.Equal(new[] { "m3" }, inbox.GetPendingNotificationsForSubscriber(1, 4, 2, getNewOnly: true).pendingNotificationList.Select(n => n.msgId));
            Assert.Equal(3, inbox.GetPendingNotificationCountForSubscriber(1, 4, 2));
        }

        [Fact]
        public void PruneDeletesEmptyInboxesAndExpiredNotifications()
        {
            // Messages 25 hours old are pruned while the fresh m3 stays. Subscriber 5's inbox is
            // empty, so it is deleted, and its read then gives a null list.
            inbox.AddNotifications(1, 4, 2, Notifications(1, 2, DateTime.UtcNow.AddHours(-25)).Concat(Notifications(3, 1, DateTime.UtcNow)).ToList());
            inbox.AddNotifications(1, 5, 2, new List<MobileAppNotificationData>());

            inbox.PruneOldPendingNotifications();

            Assert.Equal(new[] { "m3" }, inbox.GetPendingNotificationsForSubscriber(1, 4, 2).pendingNotificationList.Select(n => n.msgId));
            Assert.Null(inbox.GetPendingNotificationsForSubscriber(1, 5, 2).pendingNotificationList);
        }

        [Fact]
        public void InboxEmptiedByPruneTakesTheNextNotification()
        {
            // Pruning empties this inbox completely, and the test checks that a later add still
            // lands in it.
            inbox.AddNotifications(1, 4, 2, Notifications(1, 1, DateTime.UtcNow.AddHours(-25)));
            inbox.PruneOldPendingNotifications();
            inbox.AddNotifications(1, 4, 2, Notifications(2, 1, DateTime.UtcNow));

            Assert.Equal(new[] { "m2" }, inbox.GetPendingNotificationsForSubscriber(1, 4, 2).pendingNotificationList.Select(n => n.msgId));
        }
    }
}
