/*
 * Wraps a MongoDB connection to the ShareSubscriptionsCache database, which holds share
 * subscriptions, detected notifications, sharing user info, pending mobile notifications and
 * per-model id counters. The constructor opens the connection for a client id and throws when none
 * can be made. AddSharingUserInformation inserts, or optionally overwrites, a share's user list.
 * RemoveSubscriptionsForUsersNotPartOfTheShare reads that list back to prune subscriptions.
 * AddSubscriptionInformation updates matching subscriptions in place and inserts the rest with ids
 * from GetNextUniqueId, whose counters are kept in the ModelIds collection.
 */
using CVEdgeNotification.Model;
using DM2WebLib;
using MongoDB.Bson;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CVEdgeNotification
{
    internal class MongoDataAccess
    {
        MongoClient client;

        IMongoDatabase db;
        /// <summary>
        /// Used only to look up the connection string for this client.
        /// </summary>
        private int clientId;

        /// <summary>
        /// Assigned after SetupConnection, so it is still null while the connection is being set
        /// up.
        /// </summary>
        EvDebugDM2Wrapper logger;

        /// <summary>
        /// String names of the subscription document fields for the share id and the nested user
        /// id, for filters written by field name instead of lambdas.
        /// </summary>
        internal class SubscriptionDocFields
        {
            /// <summary>
            /// "_id" field is set to ShareId in doc
            /// </summary>
            public const string ENTITY_ID = "entityId";

            /// <summary>
            /// user.id is set to userId in doc
            /// </summary>
            public const string USER_ID = "user._id";
        }

        internal const string ShareSubscriptionTbl = "ShareSubscription";
        internal const string DetectedNotificationsTbl = "DetectedNotifications";
        internal const string SharingUserInfoTbl = "SharingUserInfo";

        internal const string MobileAppPendingNotificationTbl = "MobileAppPendingNotification";
        /// <summary>
        /// The connection is made eagerly, so constructing this class throws when no connection
        /// string is configured for clientid (default 0).
        /// </summary>
        public MongoDataAccess(int clientid = 0)
        {
            this.clientId = clientid;
            SetupConnection();
            logger = Logger.GetLogger();
        }

        void SetupConnection()
        {
            // The lookup uses the client id together with the fixed instance name "Instance001".
            string mongoDBConnectionString = dmConf.GetMongoConnectionString(Convert.ToUInt32(this.clientId), "Instance001");
            if (!string.IsNullOrWhiteSpace(mongoDBConnectionString))
            {
                try
                {
                    client = new MongoClient(mongoDBConnectionString);
                    db = client.GetDatabase("ShareSubscriptionsCache");
                }
                catch (Exception ex)
                {
                    // Rethrowing as a plain Exception keeps only the message; the original
                    // exception type and stack trace are not carried along.
                    throw new Exception(ex.Message);
                }
            }
            else {
                throw new Exception("Connection string for mongodb is empty");
            }
        }

        /// <summary>
        /// Each access calls GetCollection again, and no collection handle is cached in a field.
        /// </summary>
        internal IMongoCollection<ShareSubscription> ShareSubscription => db.GetCollection<ShareSubscription>(ShareSubscriptionTbl);

        internal IMongoCollection<DetectedNotificationsInfo> DetectedNotifications => db.GetCollection<DetectedNotificationsInfo>(DetectedNotificationsTbl);

        internal IMongoCollection<SharingUserInfo> SharingUserInfo => db.GetCollection<SharingUserInfo>(SharingUserInfoTbl);

        internal IMongoCollection<ModelIdentifier> ModelIds => db.GetCollection<ModelIdentifier>("ModelIds");

        internal IMongoCollection<MobileAppPendingNotification> MobileAppPendingNotification => db.GetCollection<MobileAppPendingNotification>(MobileAppPendingNotificationTbl);

        /// <summary>
        /// Inserts when no document has the share id; otherwise it overwrites the listed fields on
        /// the first match, but only when toOverWriteExistingDoc is true. A null argument does
        /// nothing, and errors are logged and swallowed, so the caller gets no failure signal.
        /// </summary>
        internal void AddSharingUserInformation(SharingUserInfo sharingUserInfo, bool toOverWriteExistingDoc)
        {
            if (sharingUserInfo != null)
            {
                try {

                    var sharingUserInfoDoc = Builders<SharingUserInfo>.Filter.Eq(e => e.shareId, sharingUserInfo.shareId);
                    // If Find returns null, the comparison is false, so control falls through to
                    // the update path instead of inserting.
                    if (SharingUserInfo.Find(sharingUserInfoDoc)?.CountDocuments()== 0)
                    {
                        logger.DebugLvl("MongoDataAccess::AddSharingUserInformation", 5, "Inserting document for [shareId:{0}].", sharingUserInfo.shareId);
                        SharingUserInfo.InsertOne(sharingUserInfo);
                        // Returning right after the insert keeps the new document from also going
                        // through the update path.
                        return;
                    }
                    if (toOverWriteExistingDoc)
                    {
                        var documentToBeUpdated = Builders<SharingUserInfo>.Update
                                    .Set(u => u.shareName, sharingUserInfo.shareName)
                                    .Set(u => u.itemGuid, sharingUserInfo.itemGuid)
                                    .Set(u => u.appId, sharingUserInfo.appId)
                                    .Set(u => u.shareBrowseInfo, sharingUserInfo.shareBrowseInfo)
                                    .Set(u => u.expirationTime, sharingUserInfo.expirationTime)
                                    .Set(u => u.status, sharingUserInfo.status)
                                    .Set(u => u.users, sharingUserInfo.users);

                        // FindOneAndUpdate returns the document as it was before the update by
                        // default, so a non-null result means a match existed, and null means
                        // nothing matched at that moment.
                        var result = SharingUserInfo.FindOneAndUpdate(sharingUserInfoDoc, documentToBeUpdated);

                        if (result != null)
                        {
                            logger.DebugLvl("MongoDataAccess::AddSharingUserInformation", 10, "Existing document [{0}] found, so replacing it in the database.", result.shareId);
                        }
                        else
                        {
                            logger.DebugLvl("MongoDataAccess::AddSharingUserInformation", 1, "Failed to update document for [shareId:{0}].", sharingUserInfo.shareId);
                        }
                    }
                }
                catch (MongoWriteConcernException mwe)
                {
                    logger.logException("MongoDataAccess::AddSharingUserInformation", mwe);
                }
                catch (Exception ex)
                {
                    logger.logException("MongoDataAccess::AddSharingUserInformation", ex);
                }
            }
        }

        /// <summary>
        /// Matches by entityId plus user.id. Matched items get four fields updated and are removed
        /// from the caller's collection, so afterwards it holds only the newly inserted items.
        /// Removing inside the loop does not disturb it, because Enumerable.Reverse copies the
        /// items before yielding them. There is no catch, so a failed update, id lookup or insert
        /// throws to the caller.
        /// </summary>
        internal void AddSubscriptionInformation(ICollection<ShareSubscription> subscriptions)
        {
            //reverse the list because the order of the subscription for pubsub is reverse to how CommandCenter is displaying the users
            foreach (var subscription in subscriptions.Reverse())
            {
                var subscriptionDoc = Builders<ShareSubscription>.Filter.And(
                    Builders<ShareSubscription>.Filter.Eq(e => e.entityId, subscription.entityId),
                    Builders<ShareSubscription>.Filter.Eq(e => e.user.id, subscription.user.id)
                );

                var documentToBeUpdated = Builders<ShareSubscription>.Update
                                          .Set(u => u.entityName, subscription.entityName)
                                          .Set(u => u.isSharedDirectly, subscription.isSharedDirectly)
                                          .Set(u => u.groupIds, subscription.groupIds)
                                          .Set(u => u.notificationOption, subscription.notificationOption);

                var result = ShareSubscription.FindOneAndUpdate(subscriptionDoc, documentToBeUpdated);

                if (result != null)
                {
                    logger.DebugLvl("MongoDataAccess::AddSubscriptionInformation", 10, "Existing document [{0}] found, so replacing it in the database.", result.entityId);
                    subscriptions.Remove(subscription); // Remove existing document so it is not again updated 
                }
                else
                {
                    // Each unmatched item takes one counter value in reversed order; e.g. with
                    // list [A, B] and the counter at 7, B gets 8 and A gets 9.
                    subscription._id = GetNextUniqueId(ShareSubscriptionTbl);
                }
            }

            // Insert any new document that does not already exist
            if (subscriptions.Count() > 0)
            {
                // All new subscriptions are written in one batch after the loop has assigned their
                // ids.
                ShareSubscription.InsertMany(subscriptions.AsEnumerable());
            }
        }

        /// <summary>
        /// Deletes subscriptions of the share that neither a directly shared user nor a shared
        /// group still covers. It needs the share's SharingUserInfo document and returns without
        /// deleting anything when that is missing. Errors are logged, not rethrown.
        /// </summary>
        internal void RemoveSubscriptionsForUsersNotPartOfTheShare(int shareId)
        {
            try
            {
                IEnumerable<int> groupIdList = null;
                IEnumerable<int> activeDirectoryIdList = null;


                var sharingUserInfoDoc = Builders<SharingUserInfo>.Filter.Eq(e => e.shareId, shareId);
                var sharingUserInfoOpt = SharingUserInfo.Find(sharingUserInfoDoc);
                if (sharingUserInfoOpt != null && sharingUserInfoOpt.CountDocuments() > 0)
                {
                    // When several documents share the id, only the first is used. Both id lists
                    // are lazy LINQ queries over its users, evaluated when the filter is rendered.
                    var users = sharingUserInfoOpt.FirstOrDefault().users;
                    groupIdList = users.Where(u => u.sharedToUserType == AppMsg.ShareUserType.GROUPTYPE || u.sharedToUserType == AppMsg.ShareUserType.USER_GROUP_SET).Select(g => g.sharedToId);
                    activeDirectoryIdList = users.Where(u => u.sharedToUserType == AppMsg.ShareUserType.USERTYPE).Select(g => g.sharedToId);

                }
                else
                {
                    logger.DebugLvl("MongoDataAccess::RemoveSubscriptionsNotPresentInTheList", 1, "SharingUserInfo not found for shareId [{0}]", shareId);
                    return;
                }

                // Under MongoDB $nin rules, a subscription is deleted when its user id is not a
                // shared user id and none of its groupIds is a shared group id; e.g. with shared
                // groups [5], groupIds [5, 9] keeps the subscription, while an empty groupIds list
                // does not.
                var subscriptionDoc = Builders<ShareSubscription>.Filter.And(
                                                Builders<ShareSubscription>.Filter.Where(s => s.entityId == shareId),
                                                Builders<ShareSubscription>.Filter.Nin(s => s.user.id, activeDirectoryIdList),
                                                Builders<ShareSubscription>.Filter.AnyNin(s=> s.groupIds, groupIdList)
                                              );


                var result = ShareSubscription.DeleteMany(subscriptionDoc);
                logger.DebugLvl("MongoDataAccess::RemoveSubscriptionsNotPresentInTheList", 5, "No. of documents removed for shareId [{0}] : [{1}]", shareId, result.DeletedCount);

            }
            catch (Exception ex)
            {
                logger.Error("MongoDataAccess::RemoveSubscriptionsNotPresentInTheList", ex.Message + "\n" + ex.StackTrace);
            }

        }

        /// <summary>
        /// Keeps one counter document per model name in ModelIds and returns the value after
        /// incrementing it, e.g. a stored 41 yields 42. Because of the upsert combined with
        /// ReturnDocument.After, the result is never null.
        /// </summary>
        internal int GetNextUniqueId(string modelName)
        {
            const string FUNCNAME = "GetNextUniqueId";

            var uniqueIdDocument = Builders<ModelIdentifier>.Filter
                .Where(d => d.ModelName.Equals(modelName));

            //Increment the counter in one step, adding its document (UniqueId 1) when there is none yet,
            //so that no two callers get the same id
            var modelIdentifierDocument = Builders<ModelIdentifier>.Update
                .Inc(m => m.UniqueId, 1);

            ModelIdentifier uniqueIdObject = ModelIds.FindOneAndUpdate(uniqueIdDocument, modelIdentifierDocument,
                new FindOneAndUpdateOptions<ModelIdentifier> { IsUpsert = true, ReturnDocument = ReturnDocument.After });

            int uniqueId = uniqueIdObject.UniqueId;
            logger.DebugLvl(FUNCNAME, 5, "Unique Id retrieved for DB name [{0}] is [{1}]. ", modelName, uniqueId);
            return uniqueId;
        }
    }
}
