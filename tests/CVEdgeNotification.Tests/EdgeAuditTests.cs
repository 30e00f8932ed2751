using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using Xunit;

namespace CVEdgeNotification.Tests
{
    public class EdgeAuditTests : StandInCommcell
    {
        string PolicyFolder => Path.Combine(Home, "EdgeAuditPolicy");

        /// <summary>
        /// Returns an empty array when no audit has created the folder yet, so tests can assert
        /// that nothing was written.
        /// </summary>
        string[] AuditFiles => Directory.Exists(PolicyFolder) ? Directory.GetFiles(PolicyFolder).Select(Path.GetFileName).ToArray() : new string[0];

        string[] AuditLines => AuditFiles.SelectMany(f => File.ReadAllLines(Path.Combine(PolicyFolder, f))).ToArray();

        /// <summary>
        /// Every request built here has the same audit time and a session for user 4, who logs in
        /// as bob. Only the operation, the subclient and the items change from test to test.
        /// </summary>
        static EdgeAuditRequest Index(EdgeOperationType opType, int subclientId, params CVCentralIndexItem[] items) => new EdgeAuditRequest
        {
            isIndexOperation = true,
            opType = opType,
            auditTime = 1796895000,
            sessionInfo = new EdgeSessionInfo { hostName = "laptop-bob", loginId = "bob", userInfo = new UserEntity { userId = 4, userName = "Bob Brown", userGUID = "guid-bob" } },
            indexRequest = new CVCentralIndexItemReq { appId = new GenericEntity { subclientId = subclientId }, indexItems = items.ToList() }
        };

        /// <summary>
        /// With a modifiedTime, the item also carries a SIZEINKB of 42, and both values go into the
        /// version guid.
        /// </summary>
        static CVCentralIndexItem Item(string path, string guid = null, string oldPath = null, string modifiedTime = null) => new CVCentralIndexItem
        {
            datatype = 1,
            itemPath = path,
            guid = guid,
            oldPath = oldPath,
            customProperties = modifiedTime == null ? null : new CustomProperties
            {
                nameValues = new List<NameValue> { new NameValue { name = "MODIFIEDTIME", value = modifiedTime }, new NameValue { name = "SIZEINKB", value = "42" } }
            }
        };

        static EdgeAuditRequest Upload(params CVCentralIndexItem[] items)
        {
            EdgeAuditRequest req = Index(EdgeOperationType.EdgeOperationUpload, 10, items);
            // The response carries back only the items that had a guid, pairing each path with its
            // guid.
            req.indexResponse = new CVCentralIndexItemResp { indexItems = items.Where(i => i.guid != null).Select(i => new CVCentralIndexItem { itemPath = i.itemPath, guid = i.guid }).ToList() };
            // Clears the guids on the request items, so a guid can only be learned from the
            // response. An item that never had one appears in neither place.
            items.ToList().ForEach(i => i.guid = null);
            return req;
        }

        [Fact]
        public void UploadIsAuditedWithItsParentShareAndVersionAndPushed()
        {
            // Caches share 50 and its subscriptions, so the upload below has subscribers to push
            // to.
            new CVShareSubscriptionCache().AddShareSubscriptionByShareId(50);

            new CVEdgeActivityHandler().ProcessEdgeActivity(Upload(Item(@"\Drive\Docs\Reports\plan.docx", "guid-plan", modifiedTime: "1796895000")));

            // Audit file names begin with the parent folder guid, then the item guid.
            Assert.StartsWith("guid-reports_guid-plan_", AuditFiles.Single());
            string line = AuditLines.Single();
            // The parent is the Reports folder, while the share is Docs further up the path. The
            // version guid is built from the item guid, the modified time and the size of 42.
            foreach (string field in new[] { "type=\"1\"", "appId=\"10\"", "itemGuid=\"guid-plan\"", "parentGuid=\"guid-reports\"", "fileName=\"plan.docx\"", "sizeInBytes=\"42\"",
                "versionGuid=\"" + DM2WebLib.Utilities.GenerateturboGUID("guid-plan", 1796895000, 42) + "\"", "userId=\"4\"", "userName=\"bob\"", "userDisplayName=\"Bob Brown\"",
                "shareId=\"50\"", "shareName=\"Docs\"", "associatedShares=\"Docs\"", "shareIdName=[{\"share\":[{\"id\":50,\"name\":\"Docs\"}]}]", "isShare=\"1\"", "activityTime=\"12/10/2026 09:30:00\"" })
            {
                Assert.Contains(field, line);
            }
            Assert.Contains("Push Message:[<PushMessage", Log);
            Assert.Contains("<userId>4</userId><updateType>UserActivityInDrive</updateType>", Log);
        }

        [Fact]
        public void UploadRecordsItemsWithAResponseGuidAndReadsModifiedTimeAsUnixTimeOrDate()
        {
            // Item c has no guid, so it gets no record. Item b's date string names the same
            // instant as a's Unix value, so both give the same version guid inputs.
            new CVEdgeActivityHandler().ProcessEdgeActivity(Upload(
                Item(@"\Drive\Docs\a.txt", "guid-a", modifiedTime: "1796895000"),
                Item(@"\Drive\Docs\b.txt", "guid-b", modifiedTime: "2026-12-10T9:30:00Z"),
                Item(@"\Drive\Docs\c.txt")));

            string[] lines = AuditLines;
            Assert.Equal(2, lines.Length);
            Assert.Contains("versionGuid=\"" + DM2WebLib.Utilities.GenerateturboGUID("guid-a", 1796895000, 42) + "\"", lines[0]);
            Assert.Contains("versionGuid=\"" + DM2WebLib.Utilities.GenerateturboGUID("guid-b", 1796895000, 42) + "\"", lines[1]);
        }

        [Fact]
        public void RenameAndMoveAreToldApartByTheItemsName()
        {
            // The first item keeps its folder but changes name, making it a rename. The second
            // moves from Docs to Photos under the same file name, making it a move.
            new CVEdgeActivityHandler().ProcessEdgeActivity(Index(EdgeOperationType.EdgeOperationRename, 10,
                Item(@"\Drive\Docs\new.txt", "guid-n", oldPath: @"\Drive\Docs\old.txt"),
                Item(@"\Drive\Photos\a.txt", "guid-m", oldPath: @"\Drive\Docs\a.txt")));

            string[] lines = AuditLines;
            Assert.Contains("type=\"3\"", lines[0]);
            Assert.Contains("oldFileName=\"old.txt\"", lines[0]);
            Assert.Contains("type=\"5\"", lines[1]);
            // The move record names both the new and the old parent folder, and the old parent
            // guid is left empty.
            Assert.Contains("parentName=\"Photos\" oldFileName=\"a.txt\" oldParentGuid=\"\" oldParentName=\"Docs\"", lines[1]);
        }

        [Fact]
        public void OfflineClientTakesTheOwnersIdentityAndSkipsTempFiles()
        {
            // With no session, the identity is taken from the owner of client 30, the client given
            // on each item. The .cvtmp item is a temp file and gets no record.
            EdgeAuditRequest req = Index(EdgeOperationType.EdgeOperationDelete, 10, Item(@"\Drive\Docs\notes.txt", "guid-notes"), Item(@"\Drive\Docs\notes.txt.cvtmp", "guid-temp"));
            req.sessionInfo = null;
            req.indexRequest.indexItems.ForEach(i => i.tranClientId = 30);

            new CVEdgeActivityHandler().ProcessEdgeActivity(req);

            string line = AuditLines.Single();
            foreach (string field in new[] { "type=\"12\"", "clientId=\"30\"", "hostName=\"laptop-alice\"", "itemGuid=\"guid-notes\"", "userGuid=\"guid-alice\"", "userId=\"3\"", "userName=\"alice\"", "userDisplayName=\"Alice Ames\"" })
            {
                Assert.Contains(field, line);
            }
        }

        [Fact]
        public void NothingIsRecordedForSubclientZeroOrADisabledClient()
        {
            var handler = new CVEdgeActivityHandler();
            // Subclient 0 is skipped outright, and subclient 11 belongs to a disabled client.
            // Neither one writes audit files or pushes a message.
            handler.ProcessEdgeActivity(Index(EdgeOperationType.EdgeOperationDelete, 0, Item(@"\Drive\Docs\a.txt", "guid-a")));
            handler.ProcessEdgeActivity(Index(EdgeOperationType.EdgeOperationDelete, 11, Item(@"\Drive\Docs\a.txt", "guid-a")));

            Assert.Empty(AuditFiles);
            Assert.Empty(Directory.GetFileSystemEntries(Home, "Quiet*"));
            Assert.DoesNotContain("Push Message", Log);
        }

        [Fact]
        public void ActivityListIsAuditedWithTheSessionUserAndTheShareAbove()
        {
            new CVShareSubscriptionCache().AddShareSubscriptionByShareId(51);
            // A non-index request carries an activity list instead of index items. The user still
            // comes from the session, and the share comes from the folder above the item.
            EdgeAuditRequest req = Index(EdgeOperationType.EdgeOperationNone, 10);
            req.isIndexOperation = false;
            req.activityList = new List<EdgeActivity> { new EdgeActivity { type = EdgeActivityType.EdgeActivityCopyFile, appId = 10, itemGuid = "guid-beach", itemPath = @"\Drive\Photos\beach.jpg" } };

            new CVEdgeActivityHandler().ProcessEdgeActivity(req);

            Assert.StartsWith("guid-photos_guid-beach_", AuditFiles.Single());
            foreach (string field in new[] { "type=\"7\"", "userId=\"4\"", "hostName=\"laptop-bob\"", "parentGuid=\"guid-photos\"", "shareId=\"51\"", "shareName=\"Photos\"", "isShare=\"1\"" })
            {
                Assert.Contains(field, AuditLines.Single());
            }
        }

        [Fact]
        public void ActivityWithoutAPathFindsItsParentsByGuid()
        {
            // With no item path, the parent is found from the item guid alone, and here it
            // resolves to the Reports folder.
            EdgeAuditRequest req = Index(EdgeOperationType.EdgeOperationNone, 10);
            req.isIndexOperation = false;
            req.activityList = new List<EdgeActivity> { new EdgeActivity { type = EdgeActivityType.EdgeActivityCopyFile, appId = 10, itemGuid = "guid-q1" } };

            new CVEdgeActivityHandler().ProcessEdgeActivity(req);

            Assert.StartsWith("guid-reports_guid-q1_", AuditFiles.Single());
        }
    }
}
