/*
 * Plain data classes for the MongoDB driver. ShareSubscription and SharingUserInfo each mark one
 * integer with BsonId, so it becomes the stored document's _id. They nest User, SharedToUser and
 * NotificationOption values and hold no logic.
 */
using MongoDB.Bson.Serialization.Attributes;
using System.Collections.Generic;
using ApiMsg;
using AppMsg;

namespace CVEdgeNotification.Model
{
    public class ShareSubscription
    {
        [BsonId]
        public int _id { get; set; }
        public int entityId { get; set; }
        /// <summary>
        /// A string field rather than a property. It starts as an empty string instead of null when
        /// it is not assigned.
        /// </summary>
        public string entityName = string.Empty;
        public int entityType { get; set; }
        public int appId { get; set; }        
        public string itemGuid = string.Empty;
        public bool isSharedDirectly { get; set; }
        /// <summary>
        /// Unlike the string fields, it has no initializer, so it stays null until it is assigned.
        /// </summary>
        public List<int> groupIds;
        public User user { get; set; }        
        public string shareBrowseInfo { get; set; }        
        public NotificationOption notificationOption { get; set; }
    }

    public class SharingUserInfo
    {
        [BsonId]
        public int shareId { get; set; }
        public int appId { get; set; }
        public string shareBrowseInfo { get; set; }        
        public int expirationTime { get; set; }
        public ShareStatus status { get; set; }
        public string shareName = string.Empty;
        public string itemGuid = string.Empty;
        public List<SharedToUser> users { get; set; }
    }

    public class SharedToUser
    {
        public ShareUserType sharedToUserType { get; set; }
        public int sharedToId { get; set; }
    }

    public class User
    {
        public int id { get; set; }
        public string name { get; set; }
        public string userGuid { get; set; }
    }
}
