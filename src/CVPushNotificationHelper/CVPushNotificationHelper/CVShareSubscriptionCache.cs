using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using DM2WebLib;
using CVEdgeNotification.Model;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Xml;
using MongoDB.Driver;
using CVManaged;
using System.Data;
using System.Data.SqlClient;
using CV.WebServer.Services;
using ShareSubscription = CVEdgeNotification.Model.ShareSubscription;

namespace CVEdgeNotification
{
    public class CVShareSubscriptionCache
    {
        EvDebugDM2Wrapper logger;
        MongoDataAccess dbAccess;


        public CVShareSubscriptionCache(int clientId = 0)
        {
            Initialize(clientId);
        }

        public CVShareSubscriptionCache()
        {
            uint clientId = default(uint);
            CVManaged.CVClientIdManaged.getClientId(ref clientId);
            Initialize((int)clientId);
        }

        private void Initialize(int clientId)
        {
            dbAccess = new MongoDataAccess(clientId);
            logger = Logger.GetLogger();
        }

        /// <summary>
        /// Calls CS to fetch all the users subscribed for a shareId and adds it to the ShareSubscription model.
        /// </summary>
        /// <param name="shareId">Share Id</param>
        /// <param name="userId">User Id</param>
        public void AddShareSubscriptionByShareId(Int32 shareId, Int32 userId = 0)
        {
            GetShareSubscribersReq req = new GetShareSubscribersReq();
            req.shareInfo = new AppMsg.ShareInfo();
            req.shareInfo.shareFolder = new CvEntitiesMsg.SyncWebFolderEntity();
            req.shareInfo.shareFolder.syncWebFolderId = shareId;
            AddSubscription(req, userId);
        }

        /// <summary>
        /// Calls CS to fetch all the users subscribed for a given user and adds it to the ShareSubscription model.
        /// </summary>
        /// <param name="userId">User Id</param>
        public void AddShareSubscriptionByUserId(Int32 userId)
        {
            GetShareSubscribersReq req = new GetShareSubscribersReq();
            AddSubscription(req, userId);
        }

        /// <summary>
        /// Removes all cache entries for share subscription and share information mapping table to specified share id.
        /// </summary>
        /// <param name="shareId">Share Id</param>
        public void RemoveShareSubscriptionByShareId(Int32 shareId)
        {
            FilterDefinition<ShareSubscription> subscriptionFilter = Builders<ShareSubscription>.Filter.Eq(x => x.entityId, shareId);
            DeleteResult result = dbAccess.ShareSubscription.DeleteMany(subscriptionFilter);
            logger.DebugLvl("CVSubscriptionCache::RemoveShareSubscriptionByShareId", dmConsts.Level_5, "No. of documents removed for shareId [{0}]: {1}", shareId, result.DeletedCount);

            FilterDefinition<SharingUserInfo> shareInfoFilter = Builders<SharingUserInfo>.Filter.Eq(s => s.shareId, shareId);
            DeleteResult shareResult = dbAccess.SharingUserInfo.DeleteMany(shareInfoFilter);
            logger.DebugLvl("CVSubscriptionCache::RemoveShareSubscriptionByShareId", dmConsts.Level_5, "No. of documents removed for shareId [{0}]: {1}", shareId, shareResult.DeletedCount);
        }

        /// <summary>
        /// Returns cached share subscription information for the specified share guids.
        /// </summary>
        /// <param name="shareItemGuids">Share item guids</param>
        /// <returns>Share subscription information</returns>
        public IEnumerable<Model.ShareSubscription> GetShareSubscriptions(List<String> shareItemGuids)
        {
            FilterDefinition<ShareSubscription> filterDefinition = Builders<ShareSubscription>.Filter.Where(d => shareItemGuids.Contains(d.itemGuid));
            IFindFluent<ShareSubscription, ShareSubscription> results = dbAccess.ShareSubscription.Find(filterDefinition);

            return results?.CountDocuments() > 0 ? results.ToEnumerable() : null;
        }

        /// <summary>
        /// Returns cached share information for the given share item guids.
        /// If findAll is true, this function ignores the shareItemGuids list and returns all the share information available from cache.
        /// </summary>
        /// <param name="shareItemGuids">Share item unique ids</param>
        /// <returns>Share information</returns>
        public IEnumerable<Model.SharingUserInfo> GetShareInfo(List<String> shareItemGuids, Boolean findAll = false)
        {
            Expression<Func<SharingUserInfo, bool>> exp = null;
            if(findAll)
            {
                exp = d => d.shareId != 0;
            }
            else
            {
                exp = d => shareItemGuids != null && shareItemGuids.Contains(d.itemGuid);
            }
            
            FilterDefinition<SharingUserInfo> filterDefinition = Builders<SharingUserInfo>.Filter.Where(exp);
            IFindFluent<SharingUserInfo, SharingUserInfo> results = dbAccess.SharingUserInfo.Find(filterDefinition);

            return results?.CountDocuments() > 0 ? results.ToEnumerable() : null;
        }

        /// <summary>
        /// Returns cached share information for the given share ids.
        /// </summary>
        /// <param name="shareIds">Share ids</param>
        /// <returns>Share information</returns>
        public IEnumerable<Model.SharingUserInfo> GetShareInfoForIds(List<Int32> shareIds)
        {
            FilterDefinition<SharingUserInfo> filterDefinition = Builders<SharingUserInfo>.Filter.Where(d => shareIds != null && shareIds.Contains(d.shareId));
            IFindFluent<SharingUserInfo, SharingUserInfo> results = dbAccess.SharingUserInfo.Find(filterDefinition);

            return results?.CountDocuments() > 0 ? results.ToEnumerable() : null;
        }

        /// <summary>
        /// This function should be used to sync share information for bulk sharing request.
        /// It caches share information so that when a user subscribes for notification at a later point in time for a share,
        /// we dont have to query CS to get the details.
        /// </summary>
        /// <param name="syncShareInfoXml"></param>
        /// <returns>True if success false otherwise</returns>
        public static Boolean SyncShareInfo(String syncShareInfoXml)
        {
            if (!String.IsNullOrEmpty(syncShareInfoXml))
            {
                CVShareSubscriptionCache cache = new CVShareSubscriptionCache();

                try
                {
                    SyncShareInfoReq req = new SyncShareInfoReq();
                    XmlManagedMsg.XMLDecoder.ReadXml(syncShareInfoXml, req);

                    if(req != null && req.shares != null && req.shares.Count() > 0)
                    {
                        Model.SharingUserInfo shareInfo = null;
                        foreach(var share in req.shares)
                        {
                            shareInfo = new Model.SharingUserInfo
                            {
                                appId = share.client.subclientId,
                                itemGuid = share.browseInfo.paths[0].path,
                                shareBrowseInfo = XmlManagedMsg.XMLEncoder.encode(share.browseInfo),
                                shareId = share.shareFolder.syncWebFolderId,
                                shareName = share.shareFolder.syncWebFolderName,
                                status = share.status,
                                expirationTime = (share.browseInfo.expirationTime != null) ? share.browseInfo.expirationTime.time : 0,
                                users = new List<SharedToUser>()
                            };

                            foreach (var shareInfoItem in share.sharedTo)
                            {
                                switch (shareInfoItem.userType)
                                {
                                    case AppMsg.ShareUserType.ShareUserUser:
                                    case AppMsg.ShareUserType.ShareUserUnknown:
                                        if(shareInfoItem.user.userId > 0) shareInfo.users.Add(new SharedToUser { sharedToId = shareInfoItem.user.userId, sharedToUserType = shareInfoItem.userType });
                                        break;

                                    case AppMsg.ShareUserType.ShareUserUserGroup:
                                        shareInfo.users.Add(new SharedToUser { sharedToId = shareInfoItem.group.userGroupId, sharedToUserType = shareInfoItem.userType });
                                        break;

                                    case AppMsg.ShareUserType.ShareUserExternalGroup:
                                        shareInfo.users.Add(new SharedToUser { sharedToId = shareInfoItem.externalGroup.groupId, sharedToUserType = shareInfoItem.userType });
                                        break;
                                }
                            }

                            cache.dbAccess.AddSharingUserInformation(shareInfo, toOverWriteExistingDoc: true);
                        }
                    }
                }
                catch (Exception ex)
                {
                    cache.logger.Error("CVSubscriptionCache::SyncShareInfo", "Error while syncing share info to Mongo.");
                    cache.logger.logException("CVSubscriptionCache::SyncShareInfo", ex);
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// This function is called from the callback to update user-group association.
        /// It will update the association for any share a user is subscribed with notifications, to keep the cache in sync.
        /// It will remove existing subscriptions when a user is disassociated from a group for which the user was eligible to receive notifications.
        /// </summary>
        /// <param name="xmlStr">User group information of the user</param>
        /// <returns>True if success, false otherwise</returns>
        public static Boolean UpdateUserGroupInCache(string xmlStr)
        {
            CVShareSubscriptionCache cache = new CVShareSubscriptionCache();
            return cache.OnUserGroupInformationUpdate(xmlStr);
        }

        /// <summary>
        /// This function is called from the callback to update user-group association.
        /// It will update the association for any share a user is subscribed with notifications, to keep the cache in sync.
        /// It will remove existing subscriptions when a user is disassociated from a group for which the user was eligible to receive notifications.
        /// </summary>
        /// <param name="xmlStr">User group information of the user</param>
        /// <returns>True if success, false otherwise</returns>
        private Boolean OnUserGroupInformationUpdate(string xmlStr)
        {
            string funcName = "CVShareSubscriptionCache::OnUserGroupInformationUpdate";

            try
            {
                AddShareNotificationSubscriptionReq req = null;
                UserInfo userInfo = new UserInfo();
                XmlManagedMsg.XMLDecoder.ReadXml(xmlStr, userInfo);
                if(userInfo.userEntity == null || userInfo.userEntity.userId <= 0)
                {
                    logger.DebugLvl(funcName, dmConsts.Level_1, "UserId not passed in user user group association change request.");
                    return true;
                }

                logger.DebugLvl(funcName, dmConsts.Level_5, "Updating association in subscriptioncache for userid [{0}].", userInfo.userEntity.userId);

                // Get the share subscriptions for the user
                FilterDefinition<ShareSubscription> shareSubscriptionsFilter = Builders<ShareSubscription>.Filter.Where(d=> d.user.id == userInfo.userEntity.userId);
                IFindFluent<ShareSubscription, ShareSubscription> shareSubscriptions = dbAccess.ShareSubscription.Find(shareSubscriptionsFilter);

                foreach (var item in shareSubscriptions.ToEnumerable())
                {
                    // Update the association of user to groups based on the request.
                    if(userInfo.associatedUserGroups != null)
                    {
                        item.groupIds = userInfo.associatedUserGroups.Select(x => { return x.userGroupId; }).ToList();
                    }
                    else
                    {
                        item.groupIds = new List<Int32>();
                    }

                    if (!item.isSharedDirectly)
                    {
                        // Check if we need to remove the user subscription for the share.
                        FilterDefinition<SharingUserInfo> shareFilter = Builders<SharingUserInfo>.Filter.Eq(s => s.shareId, item.entityId);
                        SharingUserInfo shareInfo = dbAccess.SharingUserInfo.Find(shareFilter).FirstOrDefault();

                        if (shareInfo != null)
                        {
                            var groupIds = shareInfo.users.Where(u => u.sharedToUserType == AppMsg.ShareUserType.ShareUserUserGroup || u.sharedToUserType == AppMsg.ShareUserType.ShareUserExternalGroup).Select(x => { return x.sharedToId; }).ToList();
                            if ((groupIds.Count() > 0) && (groupIds.Intersect(item.groupIds).Any() == false))
                            {
                                try
                                {
                                    logger.DebugLvl(funcName, dmConsts.Level_10, "Deleting subscription for userid [{0}], shareId [{1}].", userInfo.userEntity.userId, item.entityId);

                                    FilterDefinition<ShareSubscription> filterDefinition = Builders<ShareSubscription>.Filter.Where(c => c._id == item._id);
                                    dbAccess.ShareSubscription.DeleteMany(filterDefinition);

                                    req = new AddShareNotificationSubscriptionReq
                                    {
                                        shares = new List<ShareNotificationInfo>
                                        {
                                            new ShareNotificationInfo{ enableAlertNotification = false, notificationOption = ApiMsg.NotificationOption.NONE, shareId = item.entityId }
                                        }
                                    };

                                    GenericResp response = DataContext.CSDBRef.ToggleNotificationAndAlertSubscriptionsForUserOnShare(XmlManagedMsg.XMLEncoder.encode(req), userInfo.userEntity.userId, 0);
                                    if (response != null && response.errorCode != 0)
                                    {
                                        logger.DebugLvl(funcName, dmConsts.Level_1, "Failed to update notification subscription in CS for userid [{0}], shareId [{1}].", userInfo.userEntity.userId, item.entityId);
                                    }

                                    continue;
                                }
                                catch(Exception e)
                                {
                                    logger.logException(funcName, e);
                                    continue;
                                }
                            }
                        }
                    }

                    logger.DebugLvl(funcName, dmConsts.Level_10, "Updating subscription for userid [{0}], shareId [{1}].", userInfo.userEntity.userId, item.entityId);

                    // Replace the Share subscription document.
                    FilterDefinition<ShareSubscription> subscriptionFilter = Builders<ShareSubscription>.Filter.Eq(s => s._id, item._id);
                    dbAccess.ShareSubscription.ReplaceOne(subscriptionFilter, item);
                }
            }
            catch (Exception ex)
            {
                logger.logException(funcName, ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Call CS to get subscription information and adds those entries to the cache.
        /// Additionally it also caches the curated share information under the share information mapping table.
        /// </summary>
        /// <param name="req">CS Request</param>
        /// <param name="userId">User Id</param>
        private void AddSubscription(GetShareSubscribersReq req, Int32 userId)
        {
            GetShareSubscribersResp resp = null;

            using (SqlConnection conn = new SqlConnection(dmConf.GetCommServDBConnectionString()))
            {
                if (conn.State != ConnectionState.Open) conn.Open();
                SqlCommand command = new SqlCommand("AppSharingGetNotificationSubscriptionsForShareOrUser", conn);
                command.CommandType = CommandType.StoredProcedure;

                SqlParameter parameterUserId = new SqlParameter("@i_userId", userId) { DbType = DbType.Int32 };
                SqlParameter parameterInputXML = new SqlParameter("@i_xmlString", XmlManagedMsg.XMLEncoder.encode(req)) { DbType = DbType.Xml };
                SqlParameter parameterReturnXML = new SqlParameter("@o_xmlString", SqlDbType.Xml) { Direction = ParameterDirection.Output };
                command.Parameters.AddRange(new SqlParameter[] { parameterUserId, parameterInputXML, parameterReturnXML });

                command.ExecuteNonQuery();

                String outputStr = parameterReturnXML.Value == DBNull.Value ? String.Empty : parameterReturnXML.Value.ToString();
                logger.DebugLvl("CVSubscriptionCache::AddSubscription", dmConsts.Level_5, "Output of database call: {0}", outputStr);

                resp = new GetShareSubscribersResp();
                XmlManagedMsg.XMLDecoder.ReadXml(outputStr, resp);
            }

            ICollection<ShareSubscription> subscriptions = null;
            if (resp != null && resp.subscriptions != null && resp.subscriptions.Count() > 0)
            {
                subscriptions = new List<ShareSubscription>();
                // Store the results in memory
                foreach (var subscription in resp.subscriptions)
                {
                    subscriptions.Add(new ShareSubscription
                    {
                        entityId = subscription.entityId,
                        entityType = (int)subscription.entityType,
                        entityName = subscription.entityName,
                        itemGuid = subscription.itemGuid,
                        appId = subscription.appId,
                        isSharedDirectly = subscription.isSharedDirectly,
                        groupIds = subscription.groupIds,
                        notificationOption = subscription.notificationOption,
                        shareBrowseInfo = subscription.shareBrowseInfo,
                        user = new Model.User
                        {
                            id = subscription.user.userId,
                            userGuid = subscription.user.userGUID,
                            name = subscription.user.userName
                        }
                    });
                }
            }

            // Store the share information extracted from the output XML
            if (resp.shareInfo != null && resp.shareInfo.sharedTo != null)
            {
                // With no subscriptions yet, the share's own details come from the share information.
                ShareSubscription subscription = subscriptions?.FirstOrDefault() ?? new ShareSubscription
                {
                    itemGuid = resp.shareInfo.browseInfo.paths[0].path,
                    appId = resp.shareInfo.client.subclientId,
                    entityName = resp.shareInfo.shareFolder.syncWebFolderName,
                    shareBrowseInfo = XmlManagedMsg.XMLEncoder.encode(resp.shareInfo.browseInfo)
                };
                ShareBrowseInfo browseInfo = new ShareBrowseInfo();
                XmlManagedMsg.XMLDecoder.ReadXml(subscription.shareBrowseInfo, browseInfo);

                SharingUserInfo shareInfo = new SharingUserInfo
                {
                    shareId = resp.shareInfo.shareFolder.syncWebFolderId,
                    itemGuid = subscription.itemGuid,
                    appId = subscription.appId,
                    shareName = subscription.entityName,
                    shareBrowseInfo = subscription.shareBrowseInfo,
                    expirationTime = (browseInfo.expirationTime != null) ? browseInfo.expirationTime.time : 0,
                    users = new List<SharedToUser>()
                };

                foreach (var user in resp.shareInfo.sharedTo)
                {
                    shareInfo.users.Add(new SharedToUser
                    {
                        sharedToUserType = user.userType != AppMsg.ShareUserType.ShareUserUnknown ? user.userType :
                                            (user.user != null && user.user.userId != 0) ? AppMsg.ShareUserType.ShareUserUser :
                                            (user.group != null && user.group.userGroupId != 0) ? AppMsg.ShareUserType.ShareUserUserGroup :
                                            default(AppMsg.ShareUserType),
                        sharedToId = (user.user != null && user.user.userId != 0) ? user.user.userId : ((user.group != null && user.group.userGroupId != 0) ? user.group.userGroupId : 0)
                    });
                }

                // Cache the share information. When requesting subscription, this information can be populated directly here.
                Boolean addToGlobal = false;
                if(userId == 0)
                {
                    addToGlobal = true;
                }

                dbAccess.AddSharingUserInformation(shareInfo, addToGlobal);

                if (userId == 0)
                {
                    dbAccess.RemoveSubscriptionsForUsersNotPartOfTheShare(shareInfo.shareId);
                }
            }

            if (subscriptions != null && subscriptions.Count() > 0)
            {
                dbAccess.AddSubscriptionInformation(subscriptions);
            }
        }
    }
}
