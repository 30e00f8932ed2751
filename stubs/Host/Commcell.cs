// Stand-in commcell: what the host would read from its registry, CommServ database and index,
// kept in one XML file (stubs/commcell.xml, or the file named by the environment variable CV_COMMCELL).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ApiMsg;
using AppMsg;

namespace StandIn
{
    [XmlRoot("commcell")]
    public class Commcell
    {
        [XmlAttribute] public uint clientId;
        [XmlAttribute] public string galaxyHome;
        [XmlAttribute] public int autoregister;
        [XmlAttribute] public string commServDb;
        [XmlAttribute] public bool edgeAuditNotificationDisabled;
        [XmlAttribute] public CommcellTypeInMultiCommcell multiCommcellType;
        [XmlAttribute] public string masterGuid;
        [XmlAttribute] public string masterName;
        [XmlElement("mongo")] public List<MongoInstance> mongo = new List<MongoInstance>();
        [XmlElement("globalParam")] public List<GlobalParam> globalParams = new List<GlobalParam>();
        [XmlElement("spVersion")] public List<SPVersion> spVersions = new List<SPVersion>();
        [XmlElement("client")] public List<Client> clients = new List<Client>();
        [XmlElement("subclient")] public List<Subclient> subclients = new List<Subclient>();
        [XmlElement("offlineClient")] public List<OfflineClient> offlineClients = new List<OfflineClient>();
        [XmlElement("indexItem")] public List<IndexItem> indexItems = new List<IndexItem>();
        [XmlElement("user")] public List<User> users = new List<User>();
        [XmlElement("share")] public List<Share> shares = new List<Share>();
        [XmlElement("subscription")] public List<Subscription> subscriptions = new List<Subscription>();

        static readonly XmlSerializer serializer = new XmlSerializer(typeof(Commcell));

        public static string FilePath =>
            Environment.GetEnvironmentVariable("CV_COMMCELL") is string path && path.Length > 0 ? path : Path.Combine(AppContext.BaseDirectory, "commcell.xml");

        public static Commcell Load(string path = null)
        {
            using (var reader = File.OpenText(path ?? FilePath))
            {
                return (Commcell)serializer.Deserialize(reader);
            }
        }

        public void Save(string path)
        {
            using (var writer = File.CreateText(path))
            {
                serializer.Serialize(writer, this);
            }
        }

        public Client Client(int id) => clients.FirstOrDefault(c => c.id == id);
        public Subclient Subclient(int appId) => subclients.FirstOrDefault(s => s.appId == appId);
        public User User(int id) => users.FirstOrDefault(u => u.id == id);
        public Share Share(int id) => shares.FirstOrDefault(s => s.id == id);
    }

    public class MongoInstance { [XmlAttribute] public uint clientId; [XmlAttribute] public string connectionString; }
    public class GlobalParam { [XmlAttribute] public string name; [XmlAttribute] public int value; }
    public class SPVersion { [XmlAttribute] public int clientId; [XmlAttribute] public string text; }

    public class Client
    {
        [XmlAttribute] public int id;
        [XmlAttribute] public string name;
        [XmlAttribute] public bool audit;
        [XmlAttribute] public bool notification;
        [XmlAttribute] public int policyId;
        [XmlAttribute] public string policyName;
        [XmlAttribute] public string policyContentPath;
        [XmlAttribute] public bool policyFlushed;
    }

    public class Subclient { [XmlAttribute] public int appId; [XmlAttribute] public int clientId; [XmlAttribute] public string edgeRootGuid; }

    public class OfflineClient
    {
        [XmlAttribute] public int clientId;
        [XmlAttribute] public string hostName;
        [XmlAttribute] public int userId;
        [XmlAttribute] public string userGuid;
        [XmlAttribute] public string login;
        [XmlAttribute] public string displayName;
    }

    public class IndexItem { [XmlAttribute] public string guid; [XmlAttribute] public string path; [XmlAttribute] public int subclient; }

    public class User
    {
        [XmlAttribute] public int id;
        [XmlAttribute] public string name;
        [XmlAttribute] public string guid;
        [XmlElement("group")] public List<int> groups = new List<int>();
    }

    public class Share
    {
        [XmlAttribute] public int id;
        [XmlAttribute] public string name;
        [XmlAttribute] public int subclient;
        [XmlAttribute] public string itemGuid;
        [XmlAttribute] public ShareStatus status;
        [XmlAttribute] public int expirationTime;
        [XmlElement("sharedToUser")] public List<int> users = new List<int>();
        [XmlElement("sharedToGroup")] public List<int> userGroups = new List<int>();
        [XmlElement("sharedToExternalGroup")] public List<int> externalGroups = new List<int>();
    }

    public class Subscription { [XmlAttribute] public int userId; [XmlAttribute] public int shareId; [XmlAttribute] public NotificationOption option; }
}
