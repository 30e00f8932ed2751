// Stand-in for the web server's DM2WebLib, XmlManagedMsg and Pelvevel.Utils libraries: logging to
// standard error, configuration read from the stand-in commcell, XML/JSON encoding over
// XmlSerializer/System.Text.Json, and the file calls of the Command Center package over System.IO.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml;
using System.Xml.Serialization;
using StandIn;

namespace DM2WebLib
{
    public class EvDebugDM2Wrapper
    {
        readonly string appName;

        public EvDebugDM2Wrapper(string appName) { this.appName = appName; }

        public void DebugLvl(string function, int level, string format, params object[] args) =>
            Write(function, level.ToString(), args.Length > 0 ? string.Format(format, args) : format);

        public void Debug(string function, string message) => Write(function, "D", message);
        public void Error(string function, string message) => Write(function, "ERROR", message);
        public void logException(string function, Exception ex) => Write(function, "EXCEPTION", ex.ToString());

        void Write(string function, string level, string message) =>
            Console.Error.WriteLine("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2} [{3}] {4}", DateTime.Now, appName, level, function, message);
    }

    namespace Utils
    {
        public static class LogUtil
        {
            public static EvDebugDM2Wrapper getLogger(string appName) => new EvDebugDM2Wrapper(appName);
        }
    }

    public static class Logger
    {
        static readonly EvDebugDM2Wrapper logger = new EvDebugDM2Wrapper("WebServer");
        public static EvDebugDM2Wrapper GetLogger() => logger;
    }

    public static class dmConsts
    {
        public const int Level_1 = 1;
        public const int Level_5 = 5;
        public const int Level_10 = 10;
    }

    public static class dmConf
    {
        public static string GetMongoConnectionString(uint clientId, string instanceName) =>
            Commcell.Load().mongo.FirstOrDefault(m => m.clientId == clientId)?.connectionString ?? string.Empty;

        public static string GetCommServDBConnectionString() => Commcell.Load().commServDb;
        public static int GetAutoregisterValue() => Commcell.Load().autoregister;
        public static string getGalaxyHomeDir() => Commcell.Load().galaxyHome;
    }

    public static class Utilities
    {
        public static int DateTimeToUnixTime(DateTime time) =>
            (int)(time.Kind == DateTimeKind.Local ? time.ToUniversalTime() : time).Subtract(DateTime.UnixEpoch).TotalSeconds;

        // A GUID derived from the item, its modified time and size: the same input gives the same GUID.
        public static string GenerateturboGUID(string guid, int modifiedTime, long size) =>
            new Guid(MD5.HashData(Encoding.UTF8.GetBytes(guid + "|" + modifiedTime + "|" + size))).ToString();
    }

    public static class XMLHelper
    {
        public static string encode(object obj) => XmlManagedMsg.XMLEncoder.encode(obj);
    }

    namespace ManagedEnums
    {
        public enum ClientDataType { CLIENT_BACKUPDATA_UNKNOWN, CLIENT_BACKUPDATA_FILE, CLIENT_BACKUPDATA_FOLDER }
    }

    public static class Constants
    {
        public const string TEMP_FILE_SUFFIX = ".cvtmp";
        public const string TEMP_FOLDER_SUFFIX = ".cvtmpdir";
    }

    public static class CVFile
    {
        public static bool Exists(string path) => File.Exists(path);
        public static void Delete(string path) => File.Delete(path);
        public static void MoveFile(string source, string destination, bool overwrite) => File.Move(source, destination, overwrite);

        public static void DeleteFileList(List<string> paths)
        {
            foreach (string path in paths)
            {
                File.Delete(path);
            }
        }
    }

    public static class CVDirectory
    {
        public static bool Exists(string path) => Directory.Exists(path);
        public static void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public static string[] GetAllFiles(string path, bool recursive) =>
            Directory.GetFiles(path, "*", recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly);
    }
}

namespace XmlManagedMsg
{
    public static class XMLEncoder
    {
        public static string encode(object obj)
        {
            var builder = new StringBuilder();
            using (var writer = XmlWriter.Create(builder, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                new XmlSerializer(obj.GetType()).Serialize(writer, obj);
            }
            return builder.ToString();
        }
    }

    public static class XMLDecoder
    {
        // Fills the given object from the XML, whatever its root element is called; malformed XML throws.
        public static void ReadXml(string xml, object target)
        {
            var document = new XmlDocument();
            document.LoadXml(xml);
            Type type = target.GetType();
            object read = new XmlSerializer(type, new XmlRootAttribute(document.DocumentElement.LocalName)).Deserialize(new XmlNodeReader(document));
            foreach (var field in type.GetFields())
            {
                field.SetValue(target, field.GetValue(read));
            }
        }
    }
}

namespace Pelvevel.Utils
{
    public static class JsonEncoder
    {
        public static string encode(object obj, bool indent = false, bool ignoreNulls = false) =>
            JsonSerializer.Serialize(obj, obj.GetType(), new JsonSerializerOptions
            {
                IncludeFields = true,
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
                WriteIndented = indent,
                DefaultIgnoreCondition = ignoreNulls ? JsonIgnoreCondition.WhenWritingNull : JsonIgnoreCondition.Never
            });
    }
}
