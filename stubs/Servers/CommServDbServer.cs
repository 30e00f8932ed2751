// Stand-in for the CommServ database: speaks enough TDS 7.4 on loopback for System.Data.SqlClient
// (prelogin without encryption, login, RPC calls) and runs the two stored procedures that the code calls,
// computed from the stand-in commcell's users, shares and subscriptions.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using ApiMsg;
using AppMsg;
using CvEntitiesMsg;
using XmlManagedMsg;

namespace StandIn.Servers
{
    public sealed class CommServDbServer : LoopbackServer
    {
        const byte PRELOGIN = 0x12, LOGIN7 = 0x10, RPC = 0x03, REPLY = 0x04;
        const int PacketSize = 4096;
        readonly Commcell commcell;

        public CommServDbServer(int port, Commcell commcell) : base(port, "CommServ DB")
        {
            this.commcell = commcell;
        }

        protected override void Serve(NetworkStream stream)
        {
            while (true)
            {
                (byte type, byte[] message) = ReadMessage(stream);
                var reply = new TdsWriter();
                if (type == PRELOGIN)
                {
                    // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS; option headers are 5 bytes, then 0xFF.
                    byte[][] options = { new byte[] { 16, 0, 0x07, 0xD0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
                    int offset = options.Length * 5 + 1;
                    for (byte token = 0; token < options.Length; offset += options[token].Length, token++)
                    {
                        reply.Byte(token).UInt16BE(offset).UInt16BE(options[token].Length);
                    }
                    reply.Byte(0xFF);
                    foreach (byte[] option in options) reply.Bytes(option);
                }
                else if (type == LOGIN7)
                {
                    // Any login is answered with success, whatever user, password or database it
                    // carries, whereas SQL Server checks the credentials and can refuse the login.
                    EnvChange(reply, 1, "CommServ", "master");
                    reply.Byte(0xE3).UInt16(8).Byte(7).Byte(5).Bytes(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 }).Byte(0); // collation
                    EnvChange(reply, 4, PacketSize.ToString(), PacketSize.ToString());
                    var ack = new TdsWriter().Byte(1).Bytes(new byte[] { 0x74, 0, 0, 4 }).BVarChar("CommServ DB stand-in").Bytes(new byte[] { 16, 0, 0x07, 0xD0 });
                    reply.Byte(0xAD).UInt16(ack.Length).Bytes(ack.ToArray());
                    Done(reply, 0xFD, 0);
                }
                else if (type == RPC)
                {
                    RunProcedure(message, reply);
                }
                else
                {
                    // Any other message type, a SQL batch included, gets only a bare done token
                    // and no results, where SQL Server would run the batch.
                    Done(reply, 0xFD, 0);
                }
                WritePackets(stream, reply.ToArray());
            }
        }

        static (byte, byte[]) ReadMessage(Stream stream)
        {
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                stream.ReadExactly(header);
                var payload = new byte[(header[2] << 8 | header[3]) - 8];
                stream.ReadExactly(payload);
                message.Write(payload);
            }
            while ((header[1] & 0x01) == 0);
            return (header[0], message.ToArray());
        }

        static void WritePackets(Stream stream, byte[] data)
        {
            byte packetId = 1;
            int pos = 0;
            do
            {
                int length = Math.Min(PacketSize - 8, data.Length - pos);
                bool last = pos + length == data.Length;
                stream.Write(new byte[] { REPLY, (byte)(last ? 1 : 0), (byte)((length + 8) >> 8), (byte)(length + 8), 0, 0, packetId++, 0 });
                stream.Write(data, pos, length);
                pos += length;
            }
            while (pos < data.Length);
        }

        static void EnvChange(TdsWriter reply, byte type, string newValue, string oldValue)
        {
            var change = new TdsWriter().Byte(type).BVarChar(newValue).BVarChar(oldValue);
            reply.Byte(0xE3).UInt16(change.Length).Bytes(change.ToArray());
        }

        static void Done(TdsWriter reply, byte token, int status) => reply.Byte(token).UInt16(status).UInt16(0).Bytes(new byte[8]);

        void RunProcedure(byte[] message, TdsWriter reply)
        {
            var reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.BaseStream.Position = reader.ReadUInt32(); // ALL_HEADERS
            string procedure = new string(reader.ReadChars(reader.ReadUInt16()));
            reader.ReadUInt16(); // option flags
            var parameters = new Dictionary<string, object>();
            var outputs = new List<string>();
            while (reader.BaseStream.Position < message.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                if ((reader.ReadByte() & 0x01) != 0) outputs.Add(name);
                parameters[name] = ReadValue(reader);
            }

            string result = null;
            lock (commcell)
            {
                if (procedure == "AppSharingGetNotificationSubscriptionsForShareOrUser")
                {
                    result = GetNotificationSubscriptions(Convert.ToInt32(parameters["@i_userId"]), (string)parameters["@i_xmlString"]);
                }
                else if (procedure == "AppSharingToggleNotificationAndAlertSubscriptions")
                {
                    ToggleSubscriptions(Convert.ToInt32(parameters["@i_userId"]), (string)parameters["@i_xmlString"]);
                }
                else
                {
                    var error = new TdsWriter().Int32(2812).Byte(1).Byte(16).UsVarChar("Could not find stored procedure '" + procedure + "'.")
                        .BVarChar("CommServ DB stand-in").BVarChar(procedure).Int32(1);
                    reply.Byte(0xAA).UInt16(error.Length).Bytes(error.ToArray());
                    Done(reply, 0xFE, 0x02);
                    return;
                }
            }

            // The return status is always 0, so a caller that reads @RETURN_VALUE always sees 0;
            // in SQL Server it is the value the procedure returns.
            reply.Byte(0x79).Int32(0); // RETURNSTATUS
            for (int i = 0; i < outputs.Count; i++)
            {
                // RETURNVALUE: ordinal, name, status (output), user type, flags (nullable), XML type info without schema, PLP value.
                reply.Byte(0xAC).UInt16(i).BVarChar(outputs[i]).Byte(0x01).Int32(0).UInt16(0x0001).Byte(0xF1).Byte(0);
                if (result == null)
                {
                    reply.Bytes(BitConverter.GetBytes(ulong.MaxValue));
                    continue;
                }
                byte[] xml = Encoding.Unicode.GetBytes(result);
                reply.Bytes(BitConverter.GetBytes((ulong)xml.Length)).Int32(xml.Length).Bytes(xml).Int32(0);
            }
            Done(reply, 0xFE, 0);
        }

        static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            switch (type)
            {
                case 0x26: // INTN
                    reader.ReadByte();
                    int length = reader.ReadByte();
                    return length == 0 ? (object)null : length == 1 ? reader.ReadByte() : length == 2 ? reader.ReadInt16() : length == 4 ? reader.ReadInt32() : (object)reader.ReadInt64();
                case 0xF1: // XML
                    if (reader.ReadByte() != 0)
                    {
                        reader.ReadChars(reader.ReadByte());
                        reader.ReadChars(reader.ReadByte());
                        reader.ReadChars(reader.ReadUInt16());
                    }
                    if (reader.ReadUInt64() == ulong.MaxValue)
                    {
                        return null;
                    }
                    var bytes = new MemoryStream();
                    for (int chunk = reader.ReadInt32(); chunk != 0; chunk = reader.ReadInt32())
                    {
                        bytes.Write(reader.ReadBytes(chunk));
                    }
                    return Encoding.Unicode.GetString(bytes.ToArray()).TrimStart('\uFEFF');
            }
            // Only nullable integers and XML are read here; a parameter of any other type ends the
            // connection through this exception, which LoopbackServer logs, whereas SQL Server
            // accepts every parameter type.
            throw new NotSupportedException("TDS type 0x" + type.ToString("X2") + " is not served by the stand-in");
        }

        // The subscriptions of a share (of one user alone when userId is not 0) with the share's ShareInfo,
        // or, when no share is named, the subscriptions of the user. Switched-off subscriptions and users no
        // longer on the share (directly or through a group) are left out.
        string GetNotificationSubscriptions(int userId, string xml)
        {
            var req = new GetShareSubscribersReq();
            XMLDecoder.ReadXml(xml, req);
            int shareId = req.shareInfo?.shareFolder?.syncWebFolderId ?? 0;
            var resp = new GetShareSubscribersResp { subscriptions = new List<ShareSubscriberInfo>() };
            foreach (Subscription subscription in commcell.subscriptions.Where(s => s.option != NotificationOption.NONE
                && (shareId == 0 ? s.userId == userId : s.shareId == shareId && (userId == 0 || s.userId == userId))))
            {
                Share share = commcell.Share(subscription.shareId);
                User user = commcell.User(subscription.userId);
                if (share == null || user == null) continue;
                bool direct = share.users.Contains(user.id);
                if (!direct && !user.groups.Intersect(share.userGroups.Concat(share.externalGroups)).Any()) continue;
                resp.subscriptions.Add(new ShareSubscriberInfo
                {
                    entityId = share.id,
                    entityType = SubscriptionEntityType.EntityShare,
                    entityName = share.name,
                    itemGuid = share.itemGuid,
                    appId = share.subclient,
                    isSharedDirectly = direct,
                    groupIds = user.groups.ToList(),
                    notificationOption = subscription.option,
                    shareBrowseInfo = XMLEncoder.encode(BrowseInfo(share)),
                    user = new UserEntity { userId = user.id, userName = user.name, userGUID = user.guid }
                });
            }
            Share named = commcell.Share(shareId);
            if (named != null)
            {
                resp.shareInfo = new ShareInfo
                {
                    shareFolder = new SyncWebFolderEntity { syncWebFolderId = named.id, syncWebFolderName = named.name },
                    client = new GenericEntity { subclientId = named.subclient },
                    browseInfo = BrowseInfo(named),
                    status = named.status,
                    sharedTo = named.users.Select(id => new SharedToInfo { userType = ShareUserType.ShareUserUser, user = new UserEntity { userId = id } })
                        .Concat(named.userGroups.Select(id => new SharedToInfo { userType = ShareUserType.ShareUserUserGroup, group = new UserGroupEntity { userGroupId = id } }))
                        .Concat(named.externalGroups.Select(id => new SharedToInfo { userType = ShareUserType.ShareUserExternalGroup, externalGroup = new ExternalGroupEntity { groupId = id } }))
                        .ToList()
                };
            }
            return XMLEncoder.encode(resp);
        }

        static ShareBrowseInfo BrowseInfo(Share share) => new ShareBrowseInfo
        {
            paths = new List<SharePath> { new SharePath { path = share.itemGuid } },
            expirationTime = share.expirationTime == 0 ? null : new CVTime { time = share.expirationTime }
        };

        // Sets the user's notification option on each share of the request; NONE switches the subscription off.
        void ToggleSubscriptions(int userId, string xml)
        {
            var req = new AddShareNotificationSubscriptionReq();
            XMLDecoder.ReadXml(xml, req);
            foreach (ShareNotificationInfo share in req.shares ?? new List<ShareNotificationInfo>())
            {
                foreach (Subscription subscription in commcell.subscriptions.Where(s => s.userId == userId && s.shareId == share.shareId))
                {
                    subscription.option = share.notificationOption;
                }
            }
        }

        sealed class TdsWriter
        {
            readonly MemoryStream buffer = new MemoryStream();
            public int Length => (int)buffer.Length;
            public byte[] ToArray() => buffer.ToArray();
            public TdsWriter Bytes(byte[] bytes) { buffer.Write(bytes); return this; }
            public TdsWriter Byte(byte value) { buffer.WriteByte(value); return this; }
            public TdsWriter UInt16(int value) => Bytes(BitConverter.GetBytes((ushort)value));
            public TdsWriter UInt16BE(int value) => Byte((byte)(value >> 8)).Byte((byte)value);
            public TdsWriter Int32(int value) => Bytes(BitConverter.GetBytes(value));
            public TdsWriter BVarChar(string value) => Byte((byte)value.Length).Bytes(Encoding.Unicode.GetBytes(value));
            public TdsWriter UsVarChar(string value) => UInt16(value.Length).Bytes(Encoding.Unicode.GetBytes(value));
        }
    }
}
