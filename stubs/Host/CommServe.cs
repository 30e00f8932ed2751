// Stand-in for the host's CommServe-side libraries (DM2WebDB, CVManaged, AppMgrCppSharp, the EdgeAudit
// utilities and the index server's search): each call answers from the stand-in commcell's data.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ApiMsg;
using AppMsg;
using StandIn;

namespace DM2WebDB
{
    public class dmClient
    {
        readonly Commcell commcell = Commcell.Load();

        public bool IsEdgeAuditNotificationFeaturedDisbled() => commcell.edgeAuditNotificationDisabled;

        public int GetClientIdBySubclient(int appId, bool useCache) => commcell.Subclient(appId)?.clientId ?? 0;

        public string GetEdgeRootGUID(int appId) => commcell.Subclient(appId)?.edgeRootGuid ?? string.Empty;

        public void GetEdgeOfflineClientInfo(int clientId, int appId, ref string hostName, ref int userId, ref string userGuid, ref string loginId, ref string userDisplayName)
        {
            OfflineClient offline = commcell.offlineClients.FirstOrDefault(o => o.clientId == clientId);
            if (offline != null)
            {
                hostName = offline.hostName;
                userId = offline.userId;
                userGuid = offline.userGuid;
                loginId = offline.login;
                userDisplayName = offline.displayName;
            }
        }

        public bool GetSPVersionInfo(int clientId, out SPVersionInfo info)
        {
            string text = commcell.spVersions.FirstOrDefault(v => v.clientId == clientId)?.text;
            info = text == null ? null : new SPVersionInfo { SPVersionInfoText = text };
            return text != null;
        }

        public bool GetCommcellTypeForMultiCommcell(ref CommcellTypeInMultiCommcell type, ref string commcellGuid, ref string commcellName)
        {
            type = commcell.multiCommcellType;
            commcellGuid = commcell.masterGuid;
            commcellName = commcell.masterName;
            return true;
        }
    }
}

namespace CVManaged
{
    public static class CVClientIdManaged
    {
        public static void getClientId(ref uint clientId) => clientId = Commcell.Load().clientId;
    }

    // The CommServe's XML request handler: logs the request it was sent and answers 0 with an empty response.
    public class XMLHandlerManaged
    {
        public int handleXMLReq_Service(uint userId, uint sessionId, uint messageType, ref string request, ref string response)
        {
            DM2WebLib.Logger.GetLogger().DebugLvl("XMLHandlerManaged::handleXMLReq_Service", 1, "Message [0x{0:X8}] from user [{1}]: {2}", messageType, userId, request);
            response = string.Empty;
            return 0;
        }
    }
}

namespace AppMgrCppSharp
{
    public class CVGlobalParamCppSharp
    {
        // 0 when the param is set, else non-zero.
        public int get(string name, ref int value)
        {
            GlobalParam param = Commcell.Load().globalParams.FirstOrDefault(p => p.name == name);
            if (param == null)
            {
                return 1;
            }
            value = param.value;
            return 0;
        }
    }

    public class CVClientCppSharp
    {
        readonly uint clientId;

        public CVClientCppSharp(uint clientId) { this.clientId = clientId; }

        public void getName(ref string name) => name = Commcell.Load().Client((int)clientId)?.name ?? string.Empty;

        public static void OnDemandDataIndexing(ref string dataDoc, ref string policyName, ref string fileName, ref string clientName, int isFileEncoded, ref int isPolicyFlushed)
        {
            string policy = policyName;
            isPolicyFlushed = Commcell.Load().clients.Any(c => c.policyName == policy && c.policyFlushed) ? 1 : 0;
        }

        public static void GetMonitoringPolicyContentsFirstpath(ref string path, uint policyId)
        {
            string folder = Commcell.Load().clients.FirstOrDefault(c => c.policyId == policyId)?.policyContentPath ?? string.Empty;
            path = folder.Length == 0 || folder.EndsWith(Path.DirectorySeparatorChar) ? folder : folder + Path.DirectorySeparatorChar;
        }
    }
}

namespace com.pelvevel.biz.com.pelvevel.biz.EdgeAudit
{
    public static class Utils
    {
        static readonly EdgeOperationType[] supportedOperations =
        {
            EdgeOperationType.EdgeOperationUpload, EdgeOperationType.EdgeOperationRename, EdgeOperationType.EdgeOperationCopy,
            EdgeOperationType.EdgeOperationMarkActivityObsolete, EdgeOperationType.EdgeOperationCreateFolder, EdgeOperationType.EdgeOperationDelete
        };

        public static bool IsEdgeOperationSupported(EdgeOperationType opType) => supportedOperations.Contains(opType);

        public static bool IsAuditEnabledOnClient(int clientId) => Commcell.Load().Client(clientId)?.audit == true;
        public static bool IsNotificationEnabledOnClient(int clientId) => Commcell.Load().Client(clientId)?.notification == true;
        public static bool IsAuditOrNotificationEnabledOnClient(int clientId) => IsAuditEnabledOnClient(clientId) || IsNotificationEnabledOnClient(clientId);

        public static LogMonitoringMsg.MonitoringPolicyEntity GetMonitoringPolicyEntity(int clientId)
        {
            Client client = Commcell.Load().Client(clientId);
            return new LogMonitoringMsg.MonitoringPolicyEntity { policyId = client?.policyId ?? 0, policyName = client?.policyName };
        }

        // Users are told of what changed in their drive; marking activities obsolete and deleted activities are not news.
        public static bool IsActivitySupportedForNotification(EdgeActivityType type, bool isDeleted) =>
            !isDeleted && type != EdgeActivityType.EdgeActivityBase
            && type != EdgeActivityType.EdgeActivityObsoleteFile && type != EdgeActivityType.EdgeActivityObsoleteFolder;
    }
}

namespace com.pelvevel.biz.search
{
    // The index server: the folders above the requested item, by its path or, without one, by its guid.
    public class SearchImpl
    {
        public CVCentralIndexItemResp GetAllParents(CVCentralIndexItemReq req)
        {
            int subclientId = req.appId?.subclientId ?? 0;
            List<IndexItem> items = Commcell.Load().indexItems.Where(i => i.subclient == subclientId).ToList();
            CVCentralIndexItem requested = req.indexItems?.FirstOrDefault();
            string path = string.IsNullOrEmpty(requested?.itemPath) ? items.FirstOrDefault(i => i.guid == requested?.guid)?.path : requested.itemPath;
            var resp = new CVCentralIndexItemResp { error = new GenericResp(), indexItems = new List<CVCentralIndexItem>() };
            if (path == null)
            {
                return resp;
            }
            resp.indexItems = items.Where(i => i.path != path && path.StartsWith(i.path.TrimEnd('\\') + "\\"))
                .Select(i => new CVCentralIndexItem { guid = i.guid, itemPath = i.path }).ToList();
            return resp;
        }
    }
}
