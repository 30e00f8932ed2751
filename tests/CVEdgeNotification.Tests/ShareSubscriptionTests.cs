using System.Collections.Generic;
using System.Linq;
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using CVEdgeNotification.Model;
using XmlManagedMsg;
using Xunit;

namespace CVEdgeNotification.Tests
{
    public class ShareSubscriptionTests : StandInCommcell
    {
        CVShareSubscriptionCache cache => new CVShareSubscriptionCache();

        /// <summary>
        /// Gives (user, share, option) tuples for both the Docs and Photos guids, with an empty
        /// list standing in for the null that no match returns, and sorts them so they can be
        /// compared.
        /// </summary>
        List<(int user, int share, NotificationOption option)> Cached() =>
            (cache.GetShareSubscriptions(new List<string> { "guid-docs", "guid-photos" }) ?? new List<ShareSubscription>())
                .Select(s => (s.user.id, s.entityId, s.notificationOption)).OrderBy(s => s).ToList();

        [Fact]
        public void ShareActivityCachesTheShareFromTheCommServDatabase()
        {
            // The share owner must be given along with the share id. Users 4 and 5 get
            // subscriptions, and the sharees are user 4 and group 101.
            new CVShareActivityHandler().ProcessShareActivity(new EdgeActivity { shareId = 50, shareOwnerId = 3 });

            Assert.Equal(new[] { (4, 50, NotificationOption.INDIVIDUAL), (5, 50, NotificationOption.SUMMARY) }, Cached());
            SharingUserInfo share = cache.GetShareInfoForIds(new List<int> { 50 }).Single();
            Assert.Equal(new[] { (ShareUserType.ShareUserUser, 4), (ShareUserType.ShareUserUserGroup, 101) }, share.users.Select(u => (u.sharedToUserType, u.sharedToId)));
        }

        [Fact]
        public void DeletedShareIsOnlyLoggedAndAMissingShareOrOwnerIsLoggedAsAnException()
        {
            var handler = new CVShareActivityHandler();
            // A delete activity is only logged, and nothing is cached.
            handler.ProcessShareActivity(new EdgeActivity { shareId = 50, shareOwnerId = 3, type = EdgeActivityType.EA_Edge_DeleteShare });
            // An owner id of 0 fails the check that both values are present, and the message is
            // logged.
            handler.ProcessShareActivity(new EdgeActivity { shareId = 51, shareOwnerId = 0 });

            Assert.Empty(Cached());
            Assert.Contains("Share will be deleted by Edge Notification", Log);
            Assert.Contains("Share ID and ownerId are mandatory.shareId:[51],ownerId:[0]", Log);
        }

        [Fact]
        public void SubscribeByShareForOneUserOrByUser()
        {
            cache.AddShareSubscriptionByShareId(50);
            // Renaming the share in the database does not reach share info already cached, as the
            // next call shows: 50's name stays Docs.
            Commcell.Share(50).name = "Renamed";
            // Subscribes only user 6 to share 51.
            cache.AddShareSubscriptionByShareId(51, 6);
            cache.AddShareSubscriptionByShareId(50, 4);

            Assert.Equal("Docs", cache.GetShareInfoForIds(new List<int> { 50 }).Single().shareName);
            Assert.Equal(new[] { (4, 50, NotificationOption.INDIVIDUAL), (5, 50, NotificationOption.SUMMARY), (6, 51, NotificationOption.INDIVIDUAL) }, Cached());

            cache.RemoveShareSubscriptionByShareId(51);
            // Subscribing by user brings back user 6's subscription to share 51, but does not
            // rebuild share 51's share info.
            cache.AddShareSubscriptionByUserId(6);
            Assert.Equal((6, 51, NotificationOption.INDIVIDUAL), Cached().Last());
            Assert.Null(cache.GetShareInfoForIds(new List<int> { 51 }));
        }

        [Fact]
        public void ShareeRemovedFromTheShareLosesItsSubscriptionAndARerunUpdatesInPlace()
        {
            cache.AddShareSubscriptionByShareId(50);
            // Keeps user 4's document id so the rerun can be checked for updating in place instead
            // of inserting.
            int bobsId = cache.GetShareSubscriptions(new List<string> { "guid-docs" }).Single(s => s.user.id == 4)._id;

            // User 5 reaches the share only through a group, so clearing the groups takes away
            // user 5's access. User 4's option is changed as well.
            Commcell.Share(50).userGroups.Clear();
            Commcell.subscriptions.Single(s => s.userId == 4).option = NotificationOption.SUMMARY;
            cache.AddShareSubscriptionByShareId(50);

            Assert.Equal(new[] { (4, 50, NotificationOption.SUMMARY) }, Cached());
            Assert.Equal(bobsId, cache.GetShareSubscriptions(new List<string> { "guid-docs" }).Single()._id);
        }

        [Fact]
        public void ShareWithShareesButNoSubscriptionsIsStillCachedAndDropsFormerSharees()
        {
            cache.AddShareSubscriptionByShareId(50);
            // User 6 becomes the only direct sharee but has no subscription. The share info is
            // still written, and it drops the former sharees.
            Commcell.Share(50).users = new List<int> { 6 };
            Commcell.Share(50).userGroups.Clear();

            new CVShareActivityHandler().ProcessShareActivity(new EdgeActivity { shareId = 50, shareOwnerId = 3 });

            Assert.Empty(Cached());
            SharingUserInfo share = cache.GetShareInfoForIds(new List<int> { 50 }).Single();
            Assert.Equal(("Docs", "guid-docs", 10), (share.shareName, share.itemGuid, share.appId));
            Assert.Equal(new[] { (ShareUserType.ShareUserUser, 6) }, share.users.Select(u => (u.sharedToUserType, u.sharedToId)));
        }

        /// <summary>
        /// Encodes a user along with the groups that user belongs to, as UpdateUserGroupInCache
        /// expects.
        /// </summary>
        static string Groups(int userId, params int[] groupIds) => XMLEncoder.encode(new UserInfo
        {
            userEntity = new UserEntity { userId = userId },
            associatedUserGroups = groupIds.Select(id => new UserGroupEntity { userGroupId = id }).ToList()
        });

        [Fact]
        public void UserGroupChangeKeepsDirectAndStillSharedGroupSubscriptionsAndSwitchesOffTheRest()
        {
            cache.AddShareSubscriptionByShareId(50);

            // User 4 has no groups but keeps the subscription through the direct share. User 5's
            // groups are stored as given.
            Assert.True(CVShareSubscriptionCache.UpdateUserGroupInCache(Groups(4)));
            Assert.True(CVShareSubscriptionCache.UpdateUserGroupInCache(Groups(5, 100, 101)));
            Assert.Equal(new[] { (4, new int[0]), (5, new[] { 100, 101 }) },
                cache.GetShareSubscriptions(new List<string> { "guid-docs" }).OrderBy(s => s.user.id).Select(s => (s.user.id, s.groupIds.ToArray())));

            // Without group 101, through which share 50 reached user 5, that subscription is
            // removed and user 5's option in the database becomes NONE.
            Assert.True(CVShareSubscriptionCache.UpdateUserGroupInCache(Groups(5, 100)));
            Assert.Equal(new[] { (4, 50, NotificationOption.INDIVIDUAL) }, Cached());
            Assert.Equal(NotificationOption.NONE, Commcell.subscriptions.Single(s => s.userId == 5).option);

            // With the option now NONE, subscribing by user adds nothing back for user 5.
            cache.AddShareSubscriptionByUserId(5);
            Assert.Single(Cached());
        }
    }
}
