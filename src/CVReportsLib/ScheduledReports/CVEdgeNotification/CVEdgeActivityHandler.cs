/*
 * Turns audit requests for edge operations into activity records, writes them to an audit log file
 * and builds notification messages for them. ProcessEdgeActivity is the entry point. For an index
 * request it derives one activity per indexed file or folder from the request and its response.
 * Otherwise it takes the ready-made activities in the request and stamps them with the session's
 * user and host details. Every kept activity passes through MassageAuditData, which fetches its
 * parent GUIDs through a search call and its shares through the share cache built for the local
 * client id. LogActivity serializes the list with GetActivityString and hands it to
 * WebBasedFileIndexing, while PushToNotificationQueue handles the per-activity notifications.
 */
using AppMsg;
using XmlManagedMsg;
using System.Linq;
using System.Collections.Generic;
using DM2WebLib;
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Pelvevel.Utils;
using com.pelvevel.biz.com.pelvevel.biz.EdgeAudit;
using CVEdgeNotification.Model;

namespace CVEdgeNotification
{
    /// <summary>
    /// Keeps no per-request state. The client id and share cache are fixed at construction, and
    /// each ProcessEdgeActivity call builds its own lists, so one instance can serve many requests
    /// in turn.
    /// </summary>
    public class CVEdgeActivityHandler
    {
        /// <summary>
        /// Share lookup used by MassageAuditData. It is created once per handler for the local
        /// client id and reused by every request this instance handles.
        /// </summary>
        readonly CVShareSubscriptionCache _shareCache;
        /// <summary>
        /// Local client id filled in by the constructor. It is passed to the share cache as an int
        /// and used by WebBasedFileIndexing to read the client name.
        /// </summary>
        readonly uint _clientId; 

        public CVEdgeActivityHandler()
        {
            // Must run before the cache is created, because the cache is keyed by this id. A
            // readonly field can be passed by ref only inside a constructor.
            CVManaged.CVClientIdManaged.getClientId(ref _clientId);
            _shareCache = new CVShareSubscriptionCache((int)_clientId);
        }

        
        /// <summary>
        /// Never throws to the caller. Validation failures and any later error are thrown into the
        /// outer catch and logged, so a bad request simply produces no audit entry or notification.
        /// Index operations need indexRequest; other operations need a non-empty activityList.
        /// </summary>
        public void ProcessEdgeActivity(ApiMsg.EdgeAuditRequest req)
        {
            try
            {
                // One database client serves every lookup for this request: the feature switch,
                // the subclient-to-client mapping, offline user info and the root GUID.
                DM2WebDB.dmClient DMClient = new DM2WebDB.dmClient();

                // Stays 0 until an appId is resolved. It is only read when activityList is
                // non-empty, and that can only happen after the resolve step has run.
                int edgeClientId = 0;
                // A null request fails on either path. For index operations the missing
                // indexRequest is caught here, before any lookup is made.
                if (req == null || (req.isIndexOperation && req.indexRequest == null))
                {
                    throw new Exception("Index Request is empty for Edge Index Operation");                   
                }

                if(!req.isIndexOperation)
                {
                    if(req.activityList == null || req.activityList.Count == 0)
                    {
                        throw new Exception("There is no audit data for Edge Non-Index Operation"); 
                    }
                }

                DM2WebLib.Logger.GetLogger().DebugLvl("EdgeAudit::ProcessEdgeActivity", 2, "Routing Edge Operation Data...");

                // When this reports the feature as disabled, nothing is logged or pushed and the
                // method returns without error.
                if(!DMClient.IsEdgeAuditNotificationFeaturedDisbled())
                {
                    // These two lists stay in step on the index path: each kept activity is added
                    // to both. On the non-index path, activityList is replaced by req.activityList
                    // at the end.
                    List<ApiMsg.EdgeNotification> notificationList = new List<ApiMsg.EdgeNotification>();
                    List<ApiMsg.EdgeActivity> activityList = new List<ApiMsg.EdgeActivity>();

                    // Session defaults are empty strings and zero when sessionInfo or userInfo is
                    // absent. A userId of 0 is what later marks an index request as offline.
                    int userId = 0;                    
                    string userGuid = string.Empty;                   
                    string loginId = string.Empty;
                    string userDisplayName = string.Empty;
                    string deviceId = string.Empty;                    
                    ApiMsg.DM2ClientType consoleType = ApiMsg.DM2ClientType.DM2_CLIENT_UNKNOWN;
                    string hostName = string.Empty;                    

                    if (req.sessionInfo != null)
                    {
                        hostName = req.sessionInfo.hostName;   
                        consoleType = req.sessionInfo.consoleType;

                        if (req.sessionInfo.userInfo != null)
                        {                            
                            userId = req.sessionInfo.userInfo.userId;
                            userGuid = req.sessionInfo.userInfo.userGUID;
                            userDisplayName = req.sessionInfo.userInfo.userName;
                           
                        }
                        // The loginId, not userInfo.userName, ends up in each activity's userName
                        // field. The display name comes from userInfo.
                        loginId = req.sessionInfo.loginId;                       
                        deviceId = req.sessionInfo.deviceId;
                    }
                    

                    if (req.isIndexOperation)
                    {
                        // Unsupported operation types fall through with empty lists, so nothing is
                        // logged or pushed.
                        if (Utils.IsEdgeOperationSupported(req.opType))
                        {
                            Logger.GetLogger().DebugLvl("EdgeAudit::ProcessEdgeActivity", 2, "Edge Operation type is {0}", req.opType.ToString());

                            AppMsg.CVCentralIndexItemReq indexReq = req.indexRequest;
                            if (indexReq?.indexItems?.Count > 0)
                            {
                                // The first item's tranClientId is taken for the whole batch. A
                                // positive client id with no session user makes the request
                                // offline; for example, tranClientId 7 with no userInfo gives
                                // isOffline true.
                                int clientId = indexReq.indexItems[0].tranClientId;
                                bool isOffline = clientId > 0 && userId == 0;

                                // A missing appId counts as 0, which ends processing at the next
                                // check.
                                int appId = indexReq.appId != null ? indexReq.appId.subclientId : 0;

                                if (appId == 0)
                                {
                                    Logger.GetLogger().DebugLvl("EdgeAudit::ProcessEdgeActivity", 2, "Not an edge/object store subclient [{0}]", appId);
                                    return;
                                }

                                // The second argument true is passed as is. The resolved edge
                                // client id decides, here and at the end, whether auditing and
                                // notification apply.
                                edgeClientId = DMClient.GetClientIdBySubclient(appId, true);
                              
                                // Items are only examined when the edge client has audit or
                                // notification switched on. Which of the two actually runs is
                                // decided again after the loop.
                                if (Utils.IsAuditOrNotificationEnabledOnClient(edgeClientId))
                                {
                                    if (isOffline)
                                    {
                                        // Offline requests have no session user. Host and user
                                        // details are therefore fetched by client and subclient,
                                        // and they overwrite the session values for every item.
                                        DMClient.GetEdgeOfflineClientInfo(clientId, appId, ref hostName, ref userId, ref userGuid, ref loginId, ref userDisplayName);
                                    }

                                    foreach (var indexItem in indexReq.indexItems)
                                    {
                                        // Only file and folder items are audited, with one
                                        // exception. For CreateFolder, an item of another data
                                        // type is still processed as long as no activity has been
                                        // added yet, so it can yield the create-folder record.
                                        if (indexItem.datatype != (int)DM2WebLib.ManagedEnums.ClientDataType.CLIENT_BACKUPDATA_FILE
                                            && indexItem.datatype != (int)DM2WebLib.ManagedEnums.ClientDataType.CLIENT_BACKUPDATA_FOLDER)
                                        {
                                            if (req.opType == ApiMsg.EdgeOperationType.EdgeOperationCreateFolder)
                                            {
                                                if (activityList.Count > 0)
                                                {
                                                    continue;
                                                }
                                            }
                                            else
                                            {
                                                continue;
                                            }
                                        }
                                        // An item of another data type that is let through for
                                        // CreateFolder gets isFolder false.
                                        var isFolder = indexItem.datatype == (int)DM2WebLib.ManagedEnums.ClientDataType.CLIENT_BACKUPDATA_FOLDER;

                                        // populate activity request for indexing request
                                        ApiMsg.EdgeActivity activity = new ApiMsg.EdgeActivity();

                                        // The same user, device and host values are copied onto
                                        // every activity built from this request.
                                        activity.userId = userId;
                                        activity.userGuid = userGuid;
                                        activity.userName = loginId;
                                        activity.userDisplayName = userDisplayName;
                                        activity.deviceId = deviceId;
                                        activity.consoleType = consoleType;
                                        activity.hostName = hostName;
                                        activity.appId = appId;
                                        activity.clientId = clientId;
                                        activity.createdTime = req.auditTime;
                                        activity.isFolder = isFolder;
                                        activity.itemGuid = indexItem.guid;
                                        activity.parentGuid = indexItem.parentGuid;

                                        // Getting file name           
                                        indexItem.itemPath = indexItem.itemPath ?? "";
                                        // itemPath was just defaulted to empty, so the Substring
                                        // and Contains calls below never see null. The defaulted
                                        // value is also written back to the request item, and the
                                        // upload case compares it against response paths.
                                        activity.itemPath = indexItem.itemPath;
                                       var refPath = IndexesOf(indexItem.itemPath, '\\');
                                        // refPathIndex is the last backslash position, or -1 when
                                        // there is none. On an empty sequence, Skip(Count-1) skips
                                        // nothing and DefaultIfEmpty supplies -1.
                                        var refPathIndex = refPath.Skip(refPath.Count() - 1).DefaultIfEmpty(-1).First();
                                        // For A\B\c.txt the backslashes sit at 1 and 3, so
                                        // fileName is Substring(4, 9-3-1), which is c.txt. With no
                                        // backslash, the whole path is the name.
                                        activity.fileName = indexItem.itemPath.Substring(refPathIndex + 1, indexItem.itemPath.Length - refPathIndex - 1);

                                        if (isOffline)
                                        {
                                            // Offline items whose names contain the temp folder
                                            // suffix or the temp file suffix (chosen by isFolder)
                                            // are skipped before any activity type is set.
                                            if (activity.isFolder ? activity.fileName.Contains(DM2WebLib.Constants.TEMP_FOLDER_SUFFIX) : activity.fileName.Contains(DM2WebLib.Constants.TEMP_FILE_SUFFIX))
                                            {
                                                Logger.GetLogger().DebugLvl("EdgeAudit::ProcessEdgeActivity", 2, "Ignoring audit of replace book keeping operations from client [{0}] fileName[{1}]", clientId, activity.fileName);
                                                continue;
                                            }
                                        }

                                        // Each case sets activity.type only on success. If the
                                        // type stays EdgeActivityBase, the item is logged as not
                                        // audited and dropped after the switch.
                                        switch (req.opType)
                                        {
                                            case ApiMsg.EdgeOperationType.EdgeOperationUpload:

                                                // update the guid from response
                                                var res = req.indexResponse;
                                                string guid = string.Empty;
                                                // The response item is matched by exact itemPath. A
                                                // missing match, an empty response list or a blank
                                                // GUID leaves the type unset, so the upload is not
                                                // audited.
                                                if (res != null && res.indexItems != null && res.indexItems.Count > 0)
                                                {
                                                    AppMsg.CVCentralIndexItem respItem = res.indexItems.FirstOrDefault(x => x.itemPath == indexItem.itemPath);
                                                    guid = respItem != null ? respItem.guid : string.Empty;
                                                }
                                                if (string.IsNullOrWhiteSpace(guid))
                                                {
                                                    break;
                                                }

                                                // The GUID assigned in the response replaces the one
                                                // taken from the request item.
                                                activity.itemGuid = guid;

                                                if (isFolder)
                                                {
                                                    // A folder is only audited when its path has at
                                                    // least one backslash and the response reports no
                                                    // error code. Otherwise the case ends with the type
                                                    // unset.
                                                    if (refPath.Count() > 0)
                                                    {
                                                        if (res.error == null || res.error.errorCode == 0)
                                                        {
                                                            activity.type = ApiMsg.EdgeActivityType.EdgeActivityUploadFolder;
                                                            break;
                                                        }

                                                        
                                                    }
                                                }
                                                else
                                                {
                                                    // A file upload is audited even if the response
                                                    // carries an error. The error code only changes how
                                                    // MODIFIEDTIME is parsed.
                                                    activity.type = ApiMsg.EdgeActivityType.EdgeActivityUploadFile;

                                                    if (indexItem.customProperties != null && indexItem.customProperties.nameValues != null)
                                                    {
                                                        // These are -1 sentinels. The version GUID, size and
                                                        // modified time are filled only when modifiedTime
                                                        // ends above 0 and size ends at 0 or more.
                                                        int modifiedTime = -1;
                                                        long size = -1;
                                                        foreach (var nv in indexItem.customProperties.nameValues)
                                                        {
                                                            if (nv.name == "MODIFIEDTIME")
                                                            {
                                                                if (!string.IsNullOrEmpty(nv.value))
                                                                {
                                                                    // With error code 3020, MODIFIEDTIME is read only as
                                                                    // an integer. A non-numeric value leaves
                                                                    // modifiedTime at 0, so no version fields are set.
                                                                    if (res.error != null && res.error.errorCode == 3020)
                                                                    {
                                                                        Int32.TryParse(nv.value, out modifiedTime);
                                                                    }
                                                                    else
                                                                    {
                                                                        // Otherwise an integer is tried first, and TryParse
                                                                        // yields 0 on failure. A result of 0 switches to
                                                                        // parsing the value as a date string in the two
                                                                        // formats below. A value matching neither format
                                                                        // makes ParseExact throw, and the outer catch then
                                                                        // ends processing of the whole request.
                                                                        Int32.TryParse(nv.value, out modifiedTime);

                                                                        if (modifiedTime == 0)
                                                                        {
                                                                            CultureInfo provider = CultureInfo.InvariantCulture;
                                                                            var format = new string[] { "yyyy-M-dTH:m:sZ", "yyyy-MM-ddThh:mm:ssZ" }; // 2018-11-12T7:46:41Z -- 2017-07-04T02:04:29Z

                                                                            modifiedTime = Helper.DateTimeToUnixTime(DateTime.ParseExact(nv.value,
                                                                                                         format,
                                                                                                        provider,
                                                                                                        DateTimeStyles.None));

                                                                        }
                                                                    }
                                                                }
                                                            }
                                                            else if (nv.name == "SIZEINKB" && !string.IsNullOrEmpty(nv.value))
                                                            {
                                                                // A non-numeric SIZEINKB makes TryParse set size to
                                                                // 0, not -1, so it still passes the size check
                                                                // below.
                                                                Int64.TryParse(nv.value, out size);
                                                            }
                                                        }

                                                        if (modifiedTime > 0 && size >= 0)
                                                        {
                                                            // Derived from the response GUID set above, the
                                                            // parsed modified time and the size.
                                                            activity.versionGuid = DM2WebLib.Utilities.GenerateturboGUID(activity.itemGuid, modifiedTime, size);

                                                            // populate size in activity
                                                            activity.sizeInBytes = size;
                                                            activity.itemModifiedTime = modifiedTime;
                                                        }
                                                    }
                                                }

                                                break;

                                            case ApiMsg.EdgeOperationType.EdgeOperationRename:
                                                // This case covers both renames and moves. A missing
                                                // genericResponse counts as success.
                                                if (req.genericResponse == null || req.genericResponse.errorCode == 0)
                                                {
                                                    // The offline branch does not look at oldPath. Any
                                                    // non-empty path is recorded as a move, and only the
                                                    // new parent name is filled.
                                                    if(isOffline)
                                                    {
                                                        if (!string.IsNullOrEmpty(indexItem.itemPath))
                                                        {
                                                            activity.type = isFolder ? ApiMsg.EdgeActivityType.EdgeActivityMoveFolder : ApiMsg.EdgeActivityType.EdgeActivityMoveFile;

                                                            // indForParent is the second-to-last backslash
                                                            // position, or -1 when there are fewer than two
                                                            // backslashes.
                                                            var indForParent = (refPath.Count() - 2) >= 0 ?
                                                          refPath.Skip(refPath.Count() - 2).DefaultIfEmpty(-1).First() : -1;
                                                            // For A\B\c.txt (backslashes at 1 and 3), parentName
                                                            // is Substring(2, 3-1-1), which is B. With fewer
                                                            // than two backslashes, or with the second-to-last
                                                            // one at position 0, the parent name is Drive.
                                                            activity.parentName = indForParent > 0 ? indexItem.itemPath.Substring(indForParent + 1, refPathIndex - indForParent - 1) : "Drive";
                                                        }
                                                    }
                                                    else if (!string.IsNullOrEmpty(indexItem.oldPath))
                                                    {
                                                        // The old file name uses the same last-backslash
                                                        // rule, applied to oldPath.
                                                        var oldRefPath = IndexesOf(indexItem.oldPath, '\\');
                                                        var oldRefPathIndex = oldRefPath.Skip(oldRefPath.Count() - 1).DefaultIfEmpty(-1).First();
                                                        activity.oldFileName = indexItem.oldPath.Substring(oldRefPathIndex + 1, indexItem.oldPath.Length - oldRefPathIndex - 1);

                                                        // Names are compared after trimming. Different names
                                                        // mean a rename. Equal names with different full
                                                        // paths mean a move. Identical paths leave the type
                                                        // unset, so nothing is audited.
                                                        if (activity.oldFileName.Trim() != activity.fileName.Trim())
                                                        {
                                                            activity.type = isFolder ? ApiMsg.EdgeActivityType.EdgeActivityRenameFolder : ApiMsg.EdgeActivityType.EdgeActivityRenameFile;
                                                        }
                                                        else if (indexItem.oldPath != indexItem.itemPath)
                                                        {
                                                            activity.type = isFolder ? ApiMsg.EdgeActivityType.EdgeActivityMoveFolder : ApiMsg.EdgeActivityType.EdgeActivityMoveFile;

                                                            var indForParent = (refPath.Count() - 2) >= 0 ?
                                                            refPath.Skip(refPath.Count() - 2).DefaultIfEmpty(-1).First() : -1;
                                                            var oldIndForParent = (oldRefPath.Count() - 2) >= 0 ?
                                                           oldRefPath.Skip(oldRefPath.Count() - 2).DefaultIfEmpty(-1).First() : -1;

                                                            //Getting Parent name
                                                            activity.parentName = indForParent > 0 ? indexItem.itemPath.Substring(indForParent + 1, refPathIndex - indForParent - 1) : "Drive";
                                                            // oldParentName follows the same rule on oldPath.
                                                            // Moving A\B\c.txt to A\D\c.txt gives oldParentName
                                                            // B and parentName D.
                                                            activity.oldParentName = oldIndForParent > 0 ? indexItem.oldPath.Substring(oldIndForParent + 1, oldRefPathIndex - oldIndForParent - 1) : "Drive";
                                                        }
                                                    }
                                                }
                                                break;

                                            case ApiMsg.EdgeOperationType.EdgeOperationCopy:
                                                if (req.genericResponse == null || req.genericResponse.errorCode == 0)
                                                {
                                                    activity.type = isFolder ? ApiMsg.EdgeActivityType.EdgeActivityCopyFolder : ApiMsg.EdgeActivityType.EdgeActivityCopyFile;

                                                    // An offline copy with a blank name takes its name
                                                    // from processingInfo. It uses the text before the
                                                    // first '|' (only when a '|' exists past position
                                                    // 0), then the part after that text's last
                                                    // backslash. For example, X\Y\z.doc|rest gives
                                                    // z.doc.
                                                    if (isOffline && string.IsNullOrWhiteSpace(activity.fileName))
                                                    {
                                                        if(!string.IsNullOrWhiteSpace(indexItem.processingInfo))
                                                        {
                                                            var indexOfSplit = indexItem.processingInfo.IndexOf('|');
                                                            if(indexOfSplit > 0)
                                                            {
                                                                var copyPath = indexItem.processingInfo.Substring(0, indexOfSplit);
                                                                var indexOfCopyFile = copyPath.LastIndexOf('\\');
                                                                activity.fileName = copyPath.Substring(indexOfCopyFile + 1, copyPath.Length - indexOfCopyFile - 1);
                                                            }
                                                        }
                                                    }
                                                }

                                                break;

                                            case ApiMsg.EdgeOperationType.EdgeOperationMarkActivityObsolete:
                                                if (req.genericResponse == null || req.genericResponse.errorCode == 0)
                                                {
                                                    activity.type = isFolder ? ApiMsg.EdgeActivityType.EdgeActivityObsoleteFolder : ApiMsg.EdgeActivityType.EdgeActivityObsoleteFile;
                                                }
                                                break;

                                            case ApiMsg.EdgeOperationType.EdgeOperationCreateFolder:
                                                // Only the type depends on success. The item GUID is
                                                // replaced by the subclient's root GUID even when
                                                // the operation failed.
                                                if (req.genericResponse == null || req.genericResponse.errorCode == 0)
                                                {
                                                    activity.type = ApiMsg.EdgeActivityType.EdgeActivityCreateFolder;
                                                }

                                                // Build activity Guid                                                    
                                                activity.itemGuid = DMClient.GetEdgeRootGUID(appId);

                                                break;

                                            case ApiMsg.EdgeOperationType.EdgeOperationDelete:

                                                if (req.genericResponse == null || req.genericResponse.errorCode == 0)
                                                {
                                                    activity.type = isFolder ? ApiMsg.EdgeActivityType.EdgeActivityDeleteFolder : ApiMsg.EdgeActivityType.EdgeActivityDeleteFile;
                                                }
                                                break;
                                        }

                                        // Kept activities are enriched with parents and shares
                                        // before they are added. Both lists receive the same
                                        // activity object, so the audit log and the notification
                                        // see the same values.
                                        if (activity.type != ApiMsg.EdgeActivityType.EdgeActivityBase)
                                        {
                                            List<string> parentList;
                                            MassageAuditData(ref activity, out parentList);

                                            activityList.Add(activity);
                                            ApiMsg.EdgeNotification notification = new ApiMsg.EdgeNotification() { activity = activity, parentGuid = parentList };
                                            notificationList.Add(notification);
                                        }
                                        else
                                        {
                                            Logger.GetLogger().DebugLvl("EdgeAudit::ProcessEdgeActivity", 2, "Not auditing this edge activity");
                                        }

                                    }
                                }

                            }
                        }
                    }
                    else if (req.activityList?.Count > 0)                    
                    { 
                        // The first activity's appId is taken for the whole batch and decides
                        // which edge client applies.
                        var appId = req.activityList[0].appId;

                        if (appId == 0)
                        {
                            Logger.GetLogger().DebugLvl("EdgeAudit::ProcessEdgeActivity", 2, "Not an edge/object store subclient [{0}]", appId);
                            return;
                        }

                        edgeClientId = DMClient.GetClientIdBySubclient(appId, true);

                        if (Utils.IsAuditOrNotificationEnabledOnClient(edgeClientId))
                        {
                            // Supplied activities keep their own type, item and app fields. Only
                            // the user, device, host and created-time fields are overwritten from
                            // the session, in place on the request's objects. No offline lookup is
                            // done on this path.
                            for (int i = 0; i < req.activityList.Count; i++)
                            {
                                ApiMsg.EdgeActivity activity = req.activityList[i];
                                activity.userId = userId;
                                activity.userGuid = userGuid;
                                activity.userName = loginId;
                                activity.userDisplayName = userDisplayName;
                                activity.deviceId = deviceId;
                                activity.consoleType = consoleType;
                                activity.hostName = hostName;

                                activity.createdTime = req.auditTime;

                                Logger.GetLogger().DebugLvl("EdgeAudit::ProcessEdgeActivity", 2, "Activity type is [{0}]", activity.type.ToString());

                                List<string> parentList;
                                MassageAuditData(ref activity, out parentList);
                                ApiMsg.EdgeNotification notification = new ApiMsg.EdgeNotification() { activity = activity, parentGuid = parentList };
                                notificationList.Add(notification);
                            }

                            // The request's own list becomes the log list. It is only assigned
                            // when the client check passed; otherwise activityList stays empty.
                            activityList = req.activityList;
                        }
                    }


                    // Audit logging and notification are switched separately for each edge client,
                    // so either, both or neither may run.
                    if (activityList.Count > 0)
                    {
                        if (Utils.IsAuditEnabledOnClient(edgeClientId))
                        {
                            LogActivity(activityList, edgeClientId);
                        }

                        if (Utils.IsNotificationEnabledOnClient(edgeClientId))
                        {
                            PushToNotificationQueue(notificationList);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the message and the exception are logged. The caller gets no sign that the
                // request failed.
                Logger.GetLogger().DebugLvl("EdgeAudit::ProcessEdgeActivity", 1, "Exception occured while processing the request {0}", ex.Message);
                Logger.GetLogger().logException("EdgeAudit::ProcessEdgeActivity", ex);
            }
        }

        /// <summary>
        /// Always returns true. Errors while building or writing the log are logged here and do not
        /// reach the caller.
        /// </summary>
        private bool LogActivity(List<ApiMsg.EdgeActivity> activityList, int edgeClientId)
        {
            try
            {
                // This guard also protects GetActivityString, which needs at least one record.
                if (activityList != null && activityList.Count > 0)
                {
                    LogMonitoringMsg.WebBasedDataIndexing request = new LogMonitoringMsg.WebBasedDataIndexing()
                    {
                        //Get Policy Entity
                       monitoringPolicy = Utils.GetMonitoringPolicyEntity(edgeClientId),
                        dataDoc =  GetActivityString(activityList)
                    };

                    Logger.GetLogger().DebugLvl("EdgeAudit::LogActivity", 5, "Activity request:", DM2WebLib.XMLHelper.encode(request));

                    // The name is parentGuid_itemGuid_seconds, taken from the first activity, with
                    // slashes and invalid characters turned into '_'. For example, parentGuid a/b,
                    // itemGuid c and 100 seconds give a_b_c_100.log. A null GUID contributes an
                    // empty part. Seconds since the Unix epoch are cast to int.
                    string fileName = string.Format("{0}_{1}_{2}.log", ToFileNamePart(activityList[0].parentGuid), ToFileNamePart(activityList[0].itemGuid), (int)DateTime.UtcNow.Subtract(new DateTime(1970, 1, 1)).TotalSeconds);

                    // A file is written only if the native indexing call reports the policy as
                    // flushed.
                    WebBasedFileIndexing(request, fileName);
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().DebugLvl("EdgeAudit::LogActivity", 1, "Exception occured while processing the request {0}", ex.Message);
                Logger.GetLogger().logException("EdgeAudit::LogActivity", ex);
            }

            return true;
        }

        /// <summary>
        /// For each supported activity, builds a common-notification push message addressed to the
        /// activity's userId, carrying the whole notification XML-encoded. The message is written
        /// to the debug log. Returns true in every case.
        /// </summary>
        private bool PushToNotificationQueue(List<ApiMsg.EdgeNotification> notificationList)
        {
            try
            {
                foreach (ApiMsg.EdgeNotification notification in notificationList)
                {
                    // Skips null entries and any activity type that
                    // IsActivitySupportedForNotification rejects; that check also receives
                    // isDeleted.
                    if(notification != null && notification.activity != null && Utils.IsActivitySupportedForNotification(notification.activity.type, notification.activity.isDeleted))
                    {
                        ApiMsg.PushMessage message = new ApiMsg.PushMessage
                        {
                            opType = ApiMsg.SubscriptionType.CommonNotification,
                            userId = notification.activity.userId,
                            updateType = ApiMsg.UpdatesNotificationType.UserActivityInDrive,
                            messageStr = XMLHelper.encode(notification)
                        };

                        Logger.GetLogger().DebugLvl("EdgeAudit::PushToNotificationQueue", 2, "Push Message:[{0}]", XMLHelper.encode(message));
                    }                    
                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().DebugLvl("EdgeAudit::PushToNotificationQueue", 1, "Exception occured while processing the request {0}", ex.Message);
                Logger.GetLogger().logException("EdgeAudit::PushToNotificationQueue", ex);
            }

            return true;
        }

        /// <summary>
        /// Fills parentGuid and the share fields from the item's ancestors. parentList is handed
        /// back to the caller for the notification. The share lookup covers the ancestors plus the
        /// item itself.
        /// </summary>
        void MassageAuditData(ref ApiMsg.EdgeActivity activity, out List<string> parentList)
        {
            parentList = GetAllParents(activity.itemPath, activity.itemGuid, activity.appId);

            List<string> itemGuids = new List<string>();

            if(parentList?.Count > 0)
            {
                itemGuids.AddRange(parentList);

                // parentList is sorted by itemPath in descending order, so for ancestors along one
                // path the nearest comes first (A\B before A). An existing parentGuid is kept.
                if (string.IsNullOrWhiteSpace(activity.parentGuid))
                {
                    activity.parentGuid = parentList[0];
                }
            }

            itemGuids.Add(activity.itemGuid);

            // The second argument false is passed as is. A null result counts as no shares.
            List<SharingUserInfo> shareInfo = _shareCache.GetShareInfo(itemGuids, false)?.ToList();

            if(shareInfo?.Count > 0)
            {
                activity.isShare = true;
                // associatedShares lists every matched share name, joined by a comma and a space.
                // shareName and shareId are set only when exactly one share matched, so two shares
                // leave them unset.
                activity.associatedShares = string.Join(", ", shareInfo.Select(s => s.shareName));                
                activity.shareIdNames = new ApiMsg.ShareIdNames() { share = shareInfo.Select(nv => new ApiMsg.IdName() { id = (uint)nv.shareId, name = nv.shareName }).ToList() };

                if(activity.shareIdNames?.share?.Count == 1)
                {
                    activity.shareName = activity.shareIdNames.share[0].name;
                    activity.shareId = (int)activity.shareIdNames.share[0].id;
                }                
            }
        }

        /// <summary>
        /// Asks the search layer for the item's ancestors and returns their GUIDs sorted by
        /// itemPath in descending order. A null response, a non-zero error code or a missing item
        /// list all give an empty list, never null.
        /// </summary>
        private List<string> GetAllParents(string itemPath, string itemGuid, int subclientId)
        {
            List<string> parentList = new List<string>();

            Logger.GetLogger().DebugLvl("EdgeAudit::GetAllParents", 2, "Retrieving all parent guid for itempath [{0}] and subclient [{1}]", itemPath, subclientId);

            // The lookup uses the path when it contains a backslash, clearing the GUID; otherwise
            // it uses the GUID, clearing the path. Exactly one key is sent, so a bare name such as
            // c.txt is looked up by GUID.
            if (itemPath != null && itemPath.Contains('\\'))
            {
                itemGuid = string.Empty;
            }
            else
            {
                itemPath = string.Empty;
            }

            // Version info is not requested, and permission checking is switched on for this
            // lookup.
            AppMsg.CVCentralIndexItemReq req = new CVCentralIndexItemReq()
            {
                indexItems = new List<CVCentralIndexItem> { new CVCentralIndexItem() { itemPath = itemPath, guid = itemGuid } },
                appId = new CvEntitiesMsg.GenericEntity() { subclientId = subclientId },
                indexingOptions = new IndexingOptions() { versionFlag = VersionFlags.VersionInfoNone, coreType = IndexCoreType.PrimaryCore, increaseTicks = true, checkPermission = true }
            };
            AppMsg.CVCentralIndexItemResp resp = new com.pelvevel.biz.search.SearchImpl().GetAllParents(req);

            if(resp != null)
            {
                if(resp.error == null || (resp.error != null && resp.error.errorCode == 0))
                {
                    if(resp.indexItems != null)
                    {
                        // Only the GUIDs are kept; the paths serve just for ordering.
                        parentList = resp.indexItems.OrderByDescending(x => x.itemPath).Select(p => p.guid).ToList();
                    }
                }
            }
       
            return parentList;
        }

        /// <summary>
        /// Passes the data document to the native OnDemandDataIndexing call with the policy name,
        /// file name and local client name. When that call sets IsPolicyFlushed above 0, the
        /// original document is also written as a UTF-8 file under the policy's first content path.
        /// Returns errorCode 0 on every path that does not throw.
        /// </summary>
        private ApiMsg.GenericResp WebBasedFileIndexing(LogMonitoringMsg.WebBasedDataIndexing req, string fileName)
        {
            ApiMsg.GenericResp resp = new ApiMsg.GenericResp();
            string policyContentFirstPath = string.Empty;
            string clientName = string.Empty;
            string dataDoc = req.dataDoc;
            // req.monitoringPolicy must be set. LogActivity fills it from
            // Utils.GetMonitoringPolicyEntity.
            string monitoringPolicyName = req.monitoringPolicy.policyName;
            int IsPolicyFlushed = 0;

            int isFileEncoded;
            // Anything other than true maps to 0.
            if (req.encoded == true)
            {
                isFileEncoded = 1;
            }
            else
            {
                isFileEncoded = 0;
            }

            new AppMgrCppSharp.CVClientCppSharp(_clientId).getName(ref clientName);
            // All strings are passed by ref, so the native call may change them. The file below is
            // written from req.dataDoc, but with whatever fileName the call leaves behind.
            AppMgrCppSharp.CVClientCppSharp.OnDemandDataIndexing(ref dataDoc, ref monitoringPolicyName, ref fileName, ref clientName, isFileEncoded, ref IsPolicyFlushed);

            if (IsPolicyFlushed > 0)
            {
                // An empty document writes no file and still reports errorCode 0.
                if (String.IsNullOrEmpty(req.dataDoc))
                {
                    DM2WebLib.Logger.GetLogger().Debug("CVLM::WebBasedFileIndexing", "Either the input Doc is null or empty so not creating any file");
                    resp.errorCode = 0;
                    return resp;
                }
                uint policyID = (uint)req.monitoringPolicy.policyId;
                AppMgrCppSharp.CVClientCppSharp.GetMonitoringPolicyContentsFirstpath(ref policyContentFirstPath, policyID);
                DM2WebLib.Logger.GetLogger().DebugLvl("CVLM::WebBasedFileIndexing", 10, "Staging directory [{0}] for policyId [{1}]", policyContentFirstPath, policyID);
                if (!Directory.Exists(policyContentFirstPath))
                {
                    Directory.CreateDirectory(policyContentFirstPath);
                }

                // The path is the staging directory string joined directly to the file name, so
                // that directory value needs a trailing separator for the file to land inside it.
                // File.Create replaces any existing file with the same name.
                using (FileStream sourceFile = File.Create(policyContentFirstPath + fileName))
                {
                    byte[] bytes = new UTF8Encoding(true).GetBytes(req.dataDoc);
                    sourceFile.Write(bytes, 0, bytes.Length);
                }
            }

            resp.errorCode = 0;
            return resp;
        }

        /// <summary>
        /// Returns null or empty input unchanged. Otherwise each slash, backslash or character
        /// listed by Path.GetInvalidFileNameChars becomes '_', so a\b/c turns into a_b_c.
        /// </summary>
        private static string ToFileNamePart(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            char[] invalidChars = Path.GetInvalidFileNameChars();
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                if (chars[i] == '\\' || chars[i] == '/' || Array.IndexOf(invalidChars, chars[i]) >= 0)
                {
                    chars[i] = '_';
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// The result is lazy, so the string is rescanned every time it is enumerated, and
        /// ProcessEdgeActivity enumerates it several times through Count and Skip. Positions are
        /// zero-based: A\B\c gives 1 and 3.
        /// </summary>
        IEnumerable<int> IndexesOf(string str, char c)
        {
            for (int i = 0; i < str.Length; i++)
                if (str[i] == c)
                    yield return i;
        }

        /// <summary>
        /// Writes one line per activity: a local timestamp, then key="value" pairs each followed by
        /// a space. sharedUserInfo and shareIdName are written as key=[json] with line breaks
        /// stripped. At least one activity is required, because the final Length-- fails on an
        /// empty builder.
        /// </summary>
        private string GetActivityString(List<ApiMsg.EdgeActivity> activityList)
        {
            var sbuff = new StringBuilder();
            string FIELD_QUOTE = "\"";
            // FIELD_DELIM closes the quote and adds the separating space, so a field reads
            // type="5" followed by a space.
            string FIELD_DELIM = "\" ";
            string EQUALS = "=";

            foreach (ApiMsg.EdgeActivity rec in activityList)
            {
                sbuff.Append(DateTime.Now.ToString()); // Timestamp
                sbuff.Append(" ");

                sbuff.Append("type");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                // Enums are written as their integer values, and booleans as 1 or 0.
                sbuff.Append((int)rec.type);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("appId");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.appId);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("clientId");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.clientId);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("commcellId");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.commcellId);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("hostName");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.hostName);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("consoleType");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append((int)rec.consoleType);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("createdTime");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.createdTime);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("isFolder");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.isFolder ? "1" : "0");
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("itemGuid");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.itemGuid);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("versionGuid");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.versionGuid);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("itemPath");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.itemPath);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("parentGuid");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.parentGuid);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("userGuid");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.userGuid);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("userId");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.userId);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("userName");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.userName);
                sbuff.Append(FIELD_DELIM);


                sbuff.Append("userDisplayName");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.userDisplayName);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("fileName");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.fileName);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("sizeInBytes");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.sizeInBytes);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("parentName");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.parentName);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("oldFileName");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.oldFileName);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("oldParentGuid");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.oldParentGuid);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("oldParentName");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.oldParentName);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("shareId");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.shareId);
                sbuff.Append(FIELD_DELIM);
                
                sbuff.Append("shareName");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.shareName);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("shareOwnerId");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.shareOwnerId);
                sbuff.Append(FIELD_DELIM);

                string infoStr = "";
                if (rec.sharedUserInfo != null)
                {
                    // Line breaks are removed from the JSON so that each record stays on a single
                    // line.
                    infoStr = Regex.Replace(JsonEncoder.encode(new AppMsg.ShareInfo() { sharedTo = rec.sharedUserInfo }, false, true), @"\r\n?|\n", "");
                }

                sbuff.Append("sharedUserInfo");
                sbuff.Append(EQUALS);
                sbuff.Append("[");
                sbuff.Append(infoStr);
                sbuff.Append("] ");

                sbuff.Append("shareExpiry");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                // A missing expiry is written as 0.
                sbuff.Append(rec.shareExpiry?.time ?? 0);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("canReshare");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.canReshare ? "1" : "0");
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("shareType");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append((int)rec.shareType);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("deviceId");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.deviceId);
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("activityTime");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                // activityTime repeats createdTime as a formatted date, next to the raw number
                // already written in the createdTime field.
                sbuff.Append(Helper.UnixTimeToDateTime(rec.createdTime).ToString("MM/dd/yyyy HH:mm:ss"));
                sbuff.Append(FIELD_DELIM);

                sbuff.Append("associatedShares");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.associatedShares);
                sbuff.Append(FIELD_DELIM);

                var idNameString = rec.shareIdNames != null ? Regex.Replace(JsonEncoder.encode(rec.shareIdNames, false, true), @"\r\n?|\n", "") : "";

                sbuff.Append("shareIdName");
                sbuff.Append(EQUALS);
                sbuff.Append("[");
                sbuff.Append(idNameString);
                sbuff.Append("] ");

                sbuff.Append("isShare");
                sbuff.Append(EQUALS);
                sbuff.Append(FIELD_QUOTE);
                sbuff.Append(rec.isShare ? "1" : "0");
                sbuff.Append(FIELD_DELIM);                

                // Every record, including the last, ends with Environment.NewLine.
                sbuff.AppendLine();
            }

            // Removes only the last character of the final line break.
            sbuff.Length--;
            return sbuff.ToString();
        }
    }
}
