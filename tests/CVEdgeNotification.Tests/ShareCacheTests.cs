/*
 * Checks the lookups of the share subscription cache. It covers subscriptions and share info by
 * item guid or share id, null results for no match, removal by share, and filling the cache from
 * an encoded SyncShareInfoReq, including what happens when that XML is bad.
 */
using System.Collections.Generic;
using System.Linq;
using AppMsg;
using CvEntitiesMsg;
using CVEdgeNotification.Model;
using XmlManagedMsg;
using Xunit;

namespace CVEdgeNotification.Tests
{
    public class ShareCacheTests : StandInCommcell
    {
        /// <summary>
        /// A fresh object per access, so the cached documents live in the store behind it.
        /// </summary>
        CVShareSubscriptionCache cache => new CVShareSubscriptionCache();

        [Fact]
        public void QueriesReturnTheCachedDocumentsOrNull()
        {
            cache.AddShareSubscriptionByShareId(50);
            cache.AddShareSubscriptionByShareId(51);

            // Docs has subscriptions for users 4 and 5.
            Assert.Equal(new[] { 4, 5 }, cache.GetShareSubscriptions(new List<string> { "guid-docs" }).Select(s => s.user.id).OrderBy(id => id));
            Assert.Equal(51, cache.GetShareInfo(new List<string> { "guid-photos" }).Single().shareId);
            // findAll ignores the guid list, which is null here, and returns every cached share.
            Assert.Equal(new[] { 50, 51 }, cache.GetShareInfo(null, findAll: true).Select(s => s.shareId).OrderBy(id => id));
            Assert.Equal("Photos", cache.GetShareInfoForIds(new List<int> { 51 }).Single().shareName);
            // No match gives null, not an empty list, so callers must check for null.
            Assert.Null(cache.GetShareSubscriptions(new List<string> { "guid-none" }));
            Assert.Null(cache.GetShareInfo(new List<string> { "guid-none" }));
            Assert.Null(cache.GetShareInfoForIds(new List<int> { 99 }));
        }

        [Fact]
        public void RemoveShareDropsItsSubscriptionsAndShareInfoOnly()
        {
            cache.AddShareSubscriptionByShareId(50);
            cache.AddShareSubscriptionByShareId(51);

            // Removes share 50's subscriptions and its share info, and leaves share 51 in place.
            cache.RemoveShareSubscriptionByShareId(50);

            Assert.Null(cache.GetShareSubscriptions(new List<string> { "guid-docs" }));
            Assert.Null(cache.GetShareInfoForIds(new List<int> { 50 }));
            Assert.Single(cache.GetShareSubscriptions(new List<string> { "guid-photos" }));
        }

        /// <summary>
        /// One share on folder 60, subclient 10, with the path guid-reports and an expiry time. It
        /// has four sharees: a user, a group, an external group and one of unknown type with no
        /// ids.
        /// </summary>
        static string SyncRequest(string name) => XMLEncoder.encode(new SyncShareInfoReq
        {
            shares = new List<ShareInfo>
            {
                new ShareInfo
                {
                    shareFolder = new SyncWebFolderEntity { syncWebFolderId = 60, syncWebFolderName = name },
                    client = new GenericEntity { subclientId = 10 },
                    browseInfo = new ShareBrowseInfo { paths = new List<SharePath> { new SharePath { path = "guid-reports" } }, expirationTime = new CVTime { time = 1924992000 } },
                    sharedTo = new List<SharedToInfo>
                    {
                        new SharedToInfo { userType = ShareUserType.ShareUserUser, user = new UserEntity { userId = 5 } },
                        new SharedToInfo { userType = ShareUserType.ShareUserUnknown, user = new UserEntity() },
                        new SharedToInfo { userType = ShareUserType.ShareUserUserGroup, group = new UserGroupEntity { userGroupId = 100 } },
                        new SharedToInfo { userType = ShareUserType.ShareUserExternalGroup, externalGroup = new ExternalGroupEntity { groupId = 300 } }
                    }
                }
            }
        });

        [Fact]
        public void SyncShareInfoCachesEachShareWithItsShareesAndOverwrites()
        {
            // Syncing the same share twice overwrites the cached entry, so the second name wins.
            Assert.True(CVShareSubscriptionCache.SyncShareInfo(SyncRequest("Budget")));
            Assert.True(CVShareSubscriptionCache.SyncShareInfo(SyncRequest("Budget 2027")));

            SharingUserInfo share = cache.GetShareInfo(new List<string> { "guid-reports" }).Single();
            Assert.Equal(("Budget 2027", 10, 1924992000), (share.shareName, share.appId, share.expirationTime));
            // The sharee of unknown type is dropped. The other three are kept with their user,
            // group or external group id.
            Assert.Equal(new[] { (ShareUserType.ShareUserUser, 5), (ShareUserType.ShareUserUserGroup, 100), (ShareUserType.ShareUserExternalGroup, 300) },
                share.users.Select(u => (u.sharedToUserType, u.sharedToId)));
        }

        [Fact]
        public void SyncShareInfoAnswersFalseOnBadXml()
        {
            // Truncated XML makes the sync return false and log the error, without throwing.
            Assert.False(CVShareSubscriptionCache.SyncShareInfo("<SyncShareInfoReq><shares>"));
            Assert.Contains("Error while syncing share info to Mongo.", Log);
        }
    }
}
