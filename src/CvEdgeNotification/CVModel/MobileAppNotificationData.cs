/*
 * Holds one mobile app notification as plain settable properties, including its payload kept as a
 * single string.
 */
namespace CVEdgeNotification.Model
{
    using System;

    public class MobileAppNotificationData
    {
        public string msgId { get; set; }

        public int priority { get; set; }
        public string title { get; set; }
        public string msgString { get; set; }
        public DateTime createdTime { get; set; }
        public string dataPayloadStr { get; set; }
    }
}
