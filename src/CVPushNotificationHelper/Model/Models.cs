namespace CVEdgeNotification.Model
{
    using System;
    using System.Collections.Generic;
    using MongoDB.Bson.Serialization.Attributes;
    using AppMsg;
    using MongoDB.Bson;
    using ApiMsg;

 
    public class DetectedNotificationsInfo
    {
        //Set _id with unique share Id in BL
        [BsonId]
        public int _id { get; set; }

        // if shareId is unique then _id can be shareId as, share is always added on entity in CommandCenter.
        // There is no case where entity is added and share is created later.
        public int shareId { get; set; }
        public List<NotificationSubscription> subscriptions { get; set; }
        
        public DateTime createdTime { get; set; }

        public int notificationOption { get; set; }
        
        //Added for to show share name in NotificationCenter.
        public string shareName = String.Empty;

        //Added to retrieve the browse URL.
        public string browseUrl { get; set; }

        public ApiMsg.EdgeActivityType edgeActivityType { get; set; }

        //Saves RecentItem Xml of the edge activity.
        //Required for dispatching events when notification is sent.
        
        public string edgeActivityXml = String.Empty;
    }

    //Mongo db Model Identifier
    public class ModelIdentifier
    {
        [BsonId]
        public ObjectId _id { get; set; }

        public int UniqueId { get; set; }

        public string ModelName { get; set; }
    }

    public class NotificationSubscription
    {
        public int subscriptionType { get; set; }
        public int subscriptionId { get; set; }
        public string subscriberId { get; set; }
        public int userId { get; set; }
        public int qClientId { get; set; }
        public ApiMsg.DM2ClientType consoleType { get; set; }
    }

    public class NotificationSummary
    {
        public int shareId { get; set; }        
        public int edgeActivityType { get; set; }
        public DateTime minCreatedTime { get; set; }
        public int count { get; set; }
        public List<DetectedNotificationsInfo> detectedNotificationList { get; set; }
    }

    public class MobileAppPendingNotification
    {
        [BsonId]
        public int _id { get; set; }

        public int subcriberType { get; set; } //Mobile User
         
        public int subscriberId { get; set; }

        public int mobileAppType { get; set; }

        public DateTime lastViewed { get; set; }

        public List<MobileAppNotificationData> pendingNotificationList { get; set; }
     
    }
}
