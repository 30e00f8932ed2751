/*
 * Keeps an inbox of pending mobile app notifications in MongoDB, one document per subscriber type,
 * subscriber id and app type. The constructor looks up the mobile push server id in a global
 * parameter and builds the data access object only when that id is positive; otherwise dbAccess is
 * left unset. Adding appends to a subscriber's list and trims it to a fixed size. Reading either
 * marks the inbox viewed or filters it to entries newer than the last view. Pruning deletes empty
 * documents, then pulls entries older than the timeout from every document.
 */
using AppMgrCppSharp;
using CVEdgeNotification.Model;
using DM2WebLib;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CVEdgeNotification
{
    public class CVMobileAppNotificationCache
    {
        EvDebugDM2Wrapper logger;
        MongoDataAccess dbAccess;
        /// <summary>
        /// Age in hours past which RemoveAllExpiredNotifications pulls an entry.
        /// </summary>
        static int USER_NOTIFICATION_TIMEOUT_IN_HRS = 24;
        /// <summary>
        /// Most entries kept per subscriber document when appending to an existing one.
        /// </summary>
        static int USER_NOTIFICATION_INBOX_LIMIT = 50;
        /// <summary>
        /// Static, so it is shared by all instances: once a positive id has been read, later
        /// constructors skip the global parameter lookup.
        /// </summary>
        static int mobileServerId = -1;

        public CVMobileAppNotificationCache()
        {
            logger = Logger.GetLogger();
            if (mobileServerId <= 0)
            {
                // A return of 0 from get is treated as the parameter existing; a positive value
                // must still be checked separately.
                if (new CVGlobalParamCppSharp().get("mobilePushServerId", ref mobileServerId) == 0)
                {
                    if (mobileServerId <= 0)
                    {
                        logger.DebugLvl("CVEdgeNotification::CVMobileAppNotificationCache", 1, "Mobile notification server at commcell is Invalid. Skipping initialization of CVMobileAppNotificationCache");
                        return;
                    }
                }
                else
                {
                    logger.DebugLvl("CVEdgeNotification::CVMobileAppNotificationCache", 1, "No Mobile Notification server found in GlobalParam. Skipping initialization of CVMobileAppNotificationCache");
                    return;
                }
            }
            Initialize(mobileServerId);
        }

        private void Initialize(int clientId)
        {
            dbAccess = new MongoDataAccess(clientId);
        }

        /// <summary>
        /// Skips a null or empty outer list, null items, and items whose lists are null or empty.
        /// Each remaining item costs one read and one write through the per-subscriber overload.
        /// </summary>
        public void AddNotifications(List<MobileAppPendingNotification> subscriberNotifications)
        {
            
            if(subscriberNotifications != null && subscriberNotifications.Count > 0 )
            {
                foreach (var item in subscriberNotifications)
                {
                    if(item != null && item.pendingNotificationList != null && item.pendingNotificationList.Count > 0)
                    {
                        AddNotifications(item.subcriberType, item.subscriberId, item.mobileAppType, item.pendingNotificationList);
                    }
                }
            }
        }

        public void AddNotifications(int _subscriberType, int _subscriberId, int mobileAppType, List<MobileAppNotificationData> _notifications)
        {
            // The same three-field key filter selects the document for both the read and the later
            // update.
            var filter = Builders<MobileAppPendingNotification>.Filter.Where(d => d.subcriberType == _subscriberType && d.subscriberId == _subscriberId && d.mobileAppType== mobileAppType);
            var doc = dbAccess.MobileAppPendingNotification.Find(filter).FirstOrDefault();
            // A document whose list is null takes the else branch, and a new document is inserted
            // for the same key.
            if (doc != null && doc.pendingNotificationList!= null)
            {
                //update 
                doc.pendingNotificationList.AddRange(_notifications);
                // Example: 45 stored plus 10 new gives 55, so count is 5 and the first five
                // entries are removed. These are the earliest appended, because new entries go on
                // the end.
                if(doc.pendingNotificationList.Count > USER_NOTIFICATION_INBOX_LIMIT)
                {
                    //delete extra element list from head
                    int count = doc.pendingNotificationList.Count - USER_NOTIFICATION_INBOX_LIMIT;
                    doc.pendingNotificationList.RemoveRange(0, count);
                }


                // The whole trimmed list replaces the stored list; the update does not push
                // individual entries.
                var update = Builders<MobileAppPendingNotification>.Update.Set(x => x.pendingNotificationList, doc.pendingNotificationList);

                dbAccess.MobileAppPendingNotification.UpdateOne(filter, update);
            }
            else
            {
                //New notification object 
                MobileAppPendingNotification createObj = new MobileAppPendingNotification
                {
                    _id = dbAccess.GetNextUniqueId("MobileAppPendingNotification"),
                    subcriberType = _subscriberType,
                    subscriberId= _subscriberId, mobileAppType = mobileAppType,
                    lastViewed = DateTime.MinValue,
                    pendingNotificationList = _notifications
                };

                // The caller's list is stored as given, without the inbox limit applied.
                // lastViewed starts at DateTime.MinValue so every entry counts as new for
                // getNewOnly.
                dbAccess.MobileAppPendingNotification.InsertOne(createObj);
            }
        }

        /// <summary>
        /// With no matching document, this returns a fresh object with none of its fields set here.
        /// With getNewOnly, old entries are removed only from the in-memory copy and lastViewed is
        /// not touched. Otherwise lastViewed is set to now in the database, but the returned
        /// lastViewed is the earlier value, because the document was read first.
        /// </summary>
        public MobileAppPendingNotification GetPendingNotificationsForSubscriber(int _subscriberType, int _subscriberId, int mobileAppType, bool getNewOnly = false)
        {
            var filter = Builders<MobileAppPendingNotification>.Filter.Where(d => d.subcriberType == _subscriberType && d.subscriberId == _subscriberId && d.mobileAppType == mobileAppType);
            var doc = dbAccess.MobileAppPendingNotification.Find(filter).FirstOrDefault();
            MobileAppPendingNotification notification = new MobileAppPendingNotification();

            if (doc != null)
            {
                if (getNewOnly == true)
                {
                    //start from End and delete the notification older than lastviewed
                    for (int i = (doc.pendingNotificationList.Count - 1) ; i >= 0; i--)
                    {
                        // Example: lastViewed 10:00; entries at 09:00 and 10:00 are dropped, an
                        // entry at 10:01 stays.
                        if (DateTime.Compare(doc.pendingNotificationList.ElementAt(i).createdTime, doc.lastViewed) <= 0)
                        {
                            doc.pendingNotificationList.RemoveAt(i);
                        }
                    }
                }
                else
                {
                    //Update Audit lastviewed time
                    var update = Builders<MobileAppPendingNotification>.Update.Set(x => x.lastViewed, DateTime.UtcNow);

                    dbAccess.MobileAppPendingNotification.UpdateOne(filter, update);
                }

                notification.lastViewed = doc.lastViewed;
                // Result is ordered newest first, whatever the stored order.
                notification.pendingNotificationList = doc.pendingNotificationList.OrderByDescending(x => x.createdTime).ToList();
            }

            return notification;            
        }

        public int GetPendingNotificationCountForSubscriber(int _subscriberType, int _subscriberId, int mobileAppType, bool getNewOnly = false)
        {
            // With getNewOnly false, counting also moves the stored lastViewed to now.
            MobileAppPendingNotification notification = GetPendingNotificationsForSubscriber(_subscriberType, _subscriberId, mobileAppType, getNewOnly);
            if (notification == null)
            {
                return 0;
            }

            if (notification.pendingNotificationList == null)
            {
                return 0;
            }

            return notification.pendingNotificationList.Count();
        }

        public void RemoveAllNotificationsForSubscriber(int _subscriberType, int _subscriberId, int mobileAppType)
        {
            var filter = Builders<MobileAppPendingNotification>.Filter.Where(d => d.subcriberType == _subscriberType && d.subscriberId == _subscriberId && d.mobileAppType == mobileAppType);

            dbAccess.MobileAppPendingNotification.DeleteMany(filter);
        }


        public void RemoveAllExpiredNotifications()
        {
            // Example: run at 12:00 UTC, entries created before 12:00 the previous day are pulled.
            DateTime expiryTime = DateTime.UtcNow.AddHours(-USER_NOTIFICATION_TIMEOUT_IN_HRS);
            var update = Builders<MobileAppPendingNotification>.Update.PullFilter(x => x.pendingNotificationList, n => n.createdTime < expiryTime);

            // The empty filter applies the pull to every document. Documents emptied this way are
            // not deleted here.
            dbAccess.MobileAppPendingNotification.UpdateMany(Builders<MobileAppPendingNotification>.Filter.Empty, update);
        }

        public void PruneOldPendingNotifications()
        {
            var query = Builders<MobileAppPendingNotification>.Filter.Or(Builders<MobileAppPendingNotification>.Filter.Where(x => x.pendingNotificationList == null),
                Builders<MobileAppPendingNotification>.Filter.Where(x => x.pendingNotificationList.Count <= 0));

            // Empty or list-less documents are deleted before expired entries are pulled. A
            // document emptied by the pull therefore stays until the next run.
            dbAccess.MobileAppPendingNotification.DeleteMany(query);

            RemoveAllExpiredNotifications();
        }

    }
}
