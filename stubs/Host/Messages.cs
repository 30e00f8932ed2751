// Stand-in for the web server's message libraries (ApiMsg, AppMsg, CvEntitiesMsg, LogMonitoringMsg):
// the message classes and enums with the members that CVEdgeNotification touches, as plain
// XmlSerializer classes. An enum's zero is the value the code treats as unset.
using System.Collections.Generic;

namespace CvEntitiesMsg
{
    public class UserEntity { public int userId; public string userName; public string userGUID; }
    public class UserGroupEntity { public int userGroupId; }
    public class ExternalGroupEntity { public int groupId; }
    public class GenericEntity { public int subclientId; }
    public class SyncWebFolderEntity { public int syncWebFolderId; public string syncWebFolderName; }
    public class ProcessingInstructionInfo { public UserEntity user; }
    public class CVTime { public int time; }
}

namespace ApiMsg
{
    using CvEntitiesMsg;

    public enum EdgeOperationType { EdgeOperationNone, EdgeOperationUpload, EdgeOperationRename, EdgeOperationCopy, EdgeOperationMarkActivityObsolete, EdgeOperationCreateFolder, EdgeOperationDelete }

    public enum EdgeActivityType
    {
        EdgeActivityBase, EdgeActivityUploadFile, EdgeActivityUploadFolder, EdgeActivityRenameFile, EdgeActivityRenameFolder,
        EdgeActivityMoveFile, EdgeActivityMoveFolder, EdgeActivityCopyFile, EdgeActivityCopyFolder, EdgeActivityObsoleteFile,
        EdgeActivityObsoleteFolder, EdgeActivityCreateFolder, EdgeActivityDeleteFile, EdgeActivityDeleteFolder,
        EA_Edge_DeleteShare, EA_Edge_AutoDeleteShare
    }

    public enum DM2ClientType { DM2_CLIENT_UNKNOWN }
    public enum NotificationOption { NONE, INDIVIDUAL, SUMMARY }
    public enum SubscriptionType { CommonNotification }
    public enum UpdatesNotificationType { UserActivityInDrive }
    public enum EdgeShareType { EdgeShareNone }

    public class GenericResp { public int errorCode; }
    public class IdName { public uint id; public string name; }
    public class ShareIdNames { public List<IdName> share; }

    public class EdgeSessionInfo
    {
        public string hostName, loginId, deviceId;
        public DM2ClientType consoleType;
        public UserEntity userInfo;
    }

    public class EdgeActivity
    {
        public EdgeActivityType type;
        public int shareId, shareOwnerId, userId, appId, clientId, commcellId, createdTime, itemModifiedTime;
        public string userGuid, userName, userDisplayName, deviceId, hostName, itemGuid, parentGuid, itemPath, fileName, versionGuid;
        public string parentName, oldFileName, oldParentGuid, oldParentName, shareName, associatedShares;
        public DM2ClientType consoleType;
        public bool isFolder, isShare, canReshare, isDeleted;
        public long sizeInBytes;
        public ShareIdNames shareIdNames;
        public List<AppMsg.SharedToInfo> sharedUserInfo;
        public CVTime shareExpiry;
        public EdgeShareType shareType;
    }

    public class EdgeAuditRequest
    {
        public bool isIndexOperation;
        public EdgeOperationType opType;
        public int auditTime;
        public EdgeSessionInfo sessionInfo;
        public AppMsg.CVCentralIndexItemReq indexRequest;
        public AppMsg.CVCentralIndexItemResp indexResponse;
        public GenericResp genericResponse;
        public List<EdgeActivity> activityList;
    }

    public class EdgeNotification { public EdgeActivity activity; public List<string> parentGuid; }

    public class PushMessage
    {
        public SubscriptionType opType;
        public int userId;
        public UpdatesNotificationType updateType;
        public string messageStr;
    }

    public class ShareNotificationInfo { public int shareId; public NotificationOption notificationOption; public bool enableAlertNotification; }
    public class AddShareNotificationSubscriptionReq { public List<ShareNotificationInfo> shares; }
}

namespace AppMsg
{
    using ApiMsg;
    using CvEntitiesMsg;

    // The CommServ and the cache name the same sharee kinds twice: each pair shares one value.
    public enum ShareUserType
    {
        ShareUserUnknown = 0,
        ShareUserUser = 1, USERTYPE = 1,
        ShareUserUserGroup = 2, GROUPTYPE = 2,
        ShareUserExternalGroup = 3, USER_GROUP_SET = 3
    }

    public enum ShareStatus { ShareActive, ShareInactive }
    public enum SubscriptionEntityType { EntityNone, EntityShare }

    public class SharedToInfo
    {
        public ShareUserType userType;
        public UserEntity user;
        public UserGroupEntity group;
        public ExternalGroupEntity externalGroup;
    }

    public class SharePath { public string path; }
    public class ShareBrowseInfo { public List<SharePath> paths; public CVTime expirationTime; }

    public class ShareInfo
    {
        public SyncWebFolderEntity shareFolder;
        public GenericEntity client;
        public ShareBrowseInfo browseInfo;
        public ShareStatus status;
        public List<SharedToInfo> sharedTo;
    }

    public class SyncShareInfoReq { public List<ShareInfo> shares; }
    public class GetShareSubscribersReq { public ShareInfo shareInfo; }

    public class ShareSubscriberInfo
    {
        public int entityId, appId;
        public SubscriptionEntityType entityType;
        public string entityName, itemGuid, shareBrowseInfo;
        public bool isSharedDirectly;
        public List<int> groupIds;
        public NotificationOption notificationOption;
        public UserEntity user;
    }

    public class GetShareSubscribersResp { public List<ShareSubscriberInfo> subscriptions; public ShareInfo shareInfo; }
    public class UserInfo { public UserEntity userEntity; public List<UserGroupEntity> associatedUserGroups; }

    public class NameValue { public string name, value; }
    public class CustomProperties { public List<NameValue> nameValues; }

    public class CVCentralIndexItem
    {
        public int tranClientId, datatype;
        public string guid, parentGuid, itemPath, oldPath, processingInfo;
        public CustomProperties customProperties;
    }

    public enum VersionFlags { VersionInfoNone }
    public enum IndexCoreType { PrimaryCore }

    public class IndexingOptions
    {
        public VersionFlags versionFlag;
        public IndexCoreType coreType;
        public bool increaseTicks, checkPermission;
    }

    public class CVCentralIndexItemReq { public GenericEntity appId; public List<CVCentralIndexItem> indexItems; public IndexingOptions indexingOptions; }
    public class CVCentralIndexItemResp { public GenericResp error; public List<CVCentralIndexItem> indexItems; }

    public enum CommcellTypeInMultiCommcell { LOCAL_COMING_BEFORE, REMOTE_SCOMING_AFTER }
    public class SPVersionInfo { public string SPVersionInfoText; }

    public class ProcessingInfoBase { public ProcessingInstructionInfo processinginstructioninfo; }
    public class PullSCCWebPackageReq : ProcessingInfoBase { }
    public class ServiceCommcellWebServerInfoResponse { }
}

namespace LogMonitoringMsg
{
    public class MonitoringPolicyEntity { public int policyId; public string policyName; }
    public class WebBasedDataIndexing { public MonitoringPolicyEntity monitoringPolicy; public string dataDoc; public bool encoded; }
}
