/*
 * Checks the store of detected notifications: ids drawn from a counter, lookups by creation time
 * and by option, removal by id, and summaries grouped by share and activity type. Option 1 marks
 * individual notifications and option 2 marks summary ones, going by what the assertions pick out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ApiMsg;
using CVEdgeNotification.Model;
using Xunit;

namespace CVEdgeNotification.Tests
{
    public class DetectedNotificationsTests : StandInCommcell
    {
        /// <summary>
        /// Each access builds a new object, so everything the tests read back has passed through
        /// the store behind it, not through instance state.
        /// </summary>
        CVNotificationDetectectedData detected => new CVNotificationDetectectedData();

        static DetectedNotificationsInfo Info(int shareId, int option, EdgeActivityType type) =>
            new DetectedNotificationsInfo { shareId = shareId, notificationOption = option, edgeActivityType = type, shareName = "share " + shareId };

        [Fact]
        public void AddedNotificationsTakeIdsFromTheCounterAndCanBeFoundAndRemoved()
        {
            DateTime before = DateTime.UtcNow.AddSeconds(-1);
            detected.AddDetectedNotificationInfo(Info(50, 1, EdgeActivityType.EdgeActivityUploadFile));
            detected.AddDetectedNotificationsInfo(new List<DetectedNotificationsInfo> { Info(50, 2, EdgeActivityType.EdgeActivityDeleteFile), Info(51, 1, EdgeActivityType.EdgeActivityCopyFile) });

            // The three adds take ids 1, 2 and 3 whether they were added one at a time or as a
            // list. The cutoff returns only notifications created before it, so a cutoff taken
            // before the adds returns none.
            Assert.Equal(new[] { 1, 2, 3 }, detected.GetDetectedNotifications(DateTime.UtcNow.AddSeconds(1)).Select(d => d._id).OrderBy(id => id));
            Assert.Empty(detected.GetDetectedNotifications(before));
            // Only the option-1 entries come back: id 1 on share 50 and id 3 on share 51.
            Assert.Equal(new[] { 1, 3 }, detected.GetIndividualNotification().Select(d => d._id).OrderBy(id => id));

            // Id 9 does not exist, so the count reports only the two notifications that were
            // really removed.
            Assert.Equal(2, detected.RemoveDetectedNotifications(new List<int> { 1, 3, 9 }));
            Assert.Equal(2, detected.GetDetectedNotifications(DateTime.UtcNow.AddSeconds(1)).Single()._id);
        }

        [Fact]
        public void AddsAtTheSameTimeTakeDistinctIds()
        {
            // Eight adds at the same time must yield exactly ids 1 to 8, with no duplicates and no
            // gaps.
            Parallel.For(0, 8, i => detected.AddDetectedNotificationInfo(Info(50, 1, EdgeActivityType.EdgeActivityUploadFile)));

            Assert.Equal(Enumerable.Range(1, 8), detected.GetDetectedNotifications(DateTime.UtcNow.AddSeconds(1)).Select(d => d._id).OrderBy(id => id));
        }

        [Fact]
        public void SummaryGroupsSummaryNotificationsByShareAndActivityType()
        {
            detected.AddDetectedNotificationInfo(Info(50, 2, EdgeActivityType.EdgeActivityUploadFile));
            detected.AddDetectedNotificationInfo(Info(50, 2, EdgeActivityType.EdgeActivityUploadFile));
            detected.AddDetectedNotificationInfo(Info(50, 2, EdgeActivityType.EdgeActivityDeleteFile));
            detected.AddDetectedNotificationInfo(Info(51, 1, EdgeActivityType.EdgeActivityUploadFile));
            DateTime first = detected.GetDetectedNotifications(DateTime.UtcNow.AddSeconds(1)).Single(d => d._id == 1).createdTime;

            // Only option-2 notifications are summarised, so share 51's entry is left out.
            // Ordering by activity type puts Upload before Delete here.
            List<NotificationSummary> summary = detected.GetNotificationSummary().OrderBy(s => s.edgeActivityType).ToList();

            Assert.Equal(new[] { (50, (int)EdgeActivityType.EdgeActivityUploadFile, 2), (50, (int)EdgeActivityType.EdgeActivityDeleteFile, 1) },
                summary.Select(s => (s.shareId, s.edgeActivityType, s.count)));
            // A group's minCreatedTime is the earliest createdTime in it, which for the upload
            // group is the createdTime of id 1.
            Assert.Equal(first, summary[0].minCreatedTime);
            Assert.Equal(new[] { 1, 2 }, summary[0].detectedNotificationList.Select(d => d._id));
        }
    }
}
