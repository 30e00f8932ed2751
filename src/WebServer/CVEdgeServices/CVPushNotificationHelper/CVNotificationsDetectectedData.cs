/*
 * Stores detected notification records in a MongoDB collection and reads them back for delivery.
 * Adding stamps each record with a new id and the current UTC time, then bulk-inserts the records.
 * Readers select records by age or by notificationOption 1, or group records with option 2 by
 * share and activity type. Removal deletes records by id. Read and remove methods log exceptions
 * and return an empty list or 0, while the add methods let exceptions propagate.
 */
using CVEdgeNotification.Model;
using DM2WebLib;
using MongoDB.Bson;
using MongoDB.Bson.IO;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CVEdgeNotification
{
    public class CVNotificationDetectectedData
    {
        MongoDataAccess dbAccess;
        /// <summary>
        /// clientId defaults to 0 and is passed straight to MongoDataAccess.
        /// </summary>
        public CVNotificationDetectectedData(int clientId = 0)
        {
            Initialize(clientId);
        }

        private void Initialize(int clientId)
        {
            dbAccess = new MongoDataAccess(clientId);
        }

        public void AddDetectedNotificationsInfo(ICollection<DetectedNotificationsInfo> detectedNotifications)
        {
            if (detectedNotifications == null)
            {
                return;
            }

            // The caller's objects are modified in place. One id is drawn from the counter per
            // record, so ids are consumed even if the insert later fails.
            foreach (var info in detectedNotifications)
            {
                int newId = dbAccess.GetNextUniqueId("DetectedNotifications");
                info._id = newId;
                info.createdTime = DateTime.UtcNow;
            }

            // An empty collection skips the insert entirely.
            if (detectedNotifications != null && detectedNotifications.Count() > 0)
            {
                dbAccess.DetectedNotifications.InsertMany(detectedNotifications.AsEnumerable<DetectedNotificationsInfo>());
            }
        }

        public void AddDetectedNotificationInfo(DetectedNotificationsInfo detectedNotification)
        {
            List<DetectedNotificationsInfo> detectedNotifications = new List<DetectedNotificationsInfo>();
            // Wraps a single record so it takes the same id, timestamp and insert path as a batch.
            detectedNotifications.Add(detectedNotification);
            AddDetectedNotificationsInfo(detectedNotifications);
        }

        public IEnumerable<DetectedNotificationsInfo> GetDetectedNotifications(DateTime dateTime)
        {
            try
            {
                // Selects records created strictly before dateTime.
                var filter = Builders<DetectedNotificationsInfo>.Filter.Where(d => d.createdTime < dateTime);
                var matchedNotifications = dbAccess.DetectedNotifications.Find(filter);
                // CountDocuments runs a separate count query. The results are then streamed lazily
                // when the caller enumerates them, so errors at that point fall outside this try
                // block.
                if (matchedNotifications!= null && matchedNotifications.CountDocuments() > 0)
                {
                    return matchedNotifications.ToEnumerable<DetectedNotificationsInfo>();
                
                }
            }

            catch(Exception ex)
            {
                Logger.GetLogger().logException("GetDetectedNotifications", ex);
            }

            return new List<DetectedNotificationsInfo>();
        }

        public long RemoveDetectedNotifications(List<int> idList)
        {
            string functionName = "RemoveDetectedNotifications";

            try
            {
                // Contains becomes a membership match on _id. An empty idList matches nothing, and
                // 0 is returned.
                var filter = Builders<DetectedNotificationsInfo>.Filter.Where(d => idList.Contains(d._id));

                
                var res = dbAccess.DetectedNotifications.DeleteMany(filter);
                return res.DeletedCount;
            }
            catch (Exception ex)
            {
                Logger.GetLogger().logException(functionName, ex);
            }

            return 0;
        }


        public IEnumerable<DetectedNotificationsInfo> GetIndividualNotification()
        {
            try
            {
                // Option 1 selects records meant to be sent one by one; option 2 records are
                // grouped in GetNotificationSummary.
                var filter = Builders<DetectedNotificationsInfo>.Filter.Eq(d => d.notificationOption, 1);
                var matchedNotifications = dbAccess.DetectedNotifications.Find(filter);
                if (matchedNotifications != null && matchedNotifications.CountDocuments() > 0)
                {
                    return matchedNotifications.ToEnumerable<DetectedNotificationsInfo>();

                }
            }
            catch (Exception ex)
            {
                Logger.GetLogger().logException("GetIndividualNotification", ex);
            }

            return new List<DetectedNotificationsInfo>();
        }

        public List<NotificationSummary> GetNotificationSummary()
        {
            List<NotificationSummary> retValue = new List<NotificationSummary>();
            try
            {
                var filter = new BsonDocument { { "notificationOption", 2 } };
                // Groups by the shareId and edgeActivityType pair. Each group gets all its full
                // records, a count, and the earliest createdTime. Example: two option 2 records
                // for share 5, type 3, and one for share 7, type 3, give two groups with counts 2
                // and 1.
                var group = new BsonDocument
                {
                    { "_id" ,new BsonDocument
                        {
                                { "shareId" , "$shareId" },
                                { "edgeActivityType" , "$edgeActivityType" }
                        }
                    },
                {"DetectedNotificationsInfo" ,new BsonDocument
                        {
                                { "$push" , "$$ROOT" }
                        }
                    },
                    { "Count", new BsonDocument
                    {
                        { "$sum", 1 }
                    }
                    },
                    { "minCreateDate" , new BsonDocument
                    {
                        { "$min" , "$createdTime" }
                    } }
                };
                
                var res = dbAccess.DetectedNotifications.Aggregate()
                                            .Match(filter)
                                            .Group(group);

                // Blocks on the async call until the whole aggregation result is in memory.
                var list = res.ToListAsync().Result;

                foreach (var item in list)
                {
                    NotificationSummary notificationSummary = new NotificationSummary();
                    // Casts assume int and DateTime field types. A failed cast is caught below,
                    // returning the summaries built before it.
                    notificationSummary.shareId = (int)item["_id"]["shareId"];
                    notificationSummary.edgeActivityType = (int)item["_id"]["edgeActivityType"];
                    notificationSummary.count = (int)item["Count"];
                    notificationSummary.minCreatedTime = (DateTime)item["minCreateDate"];
                    // The pushed raw documents are written as strict JSON, then deserialized into
                    // typed records.
                    string jsonString = item["DetectedNotificationsInfo"].AsBsonArray.ToJson(new JsonWriterSettings { OutputMode = JsonOutputMode.Strict });
                    notificationSummary.detectedNotificationList = BsonSerializer.Deserialize<List<DetectedNotificationsInfo>>(jsonString);
                    
                    retValue.Add(notificationSummary);
                }
            }

            catch (Exception ex)
            {
                Logger.GetLogger().logException("GetNotificationSummary", ex);
            }

            return retValue;
        }
    }
}
