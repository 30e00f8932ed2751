// The example host: starts the host stand-in (which creates the handler classes, as the web server does),
// then runs the one call named on the command line with the project's classes and prints what comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using ApiMsg;
using CVEdgeNotification;
using CVEdgeNotification.Model;
using Pelvevel.Utils;

/// <summary>
/// Dispatches on the first argument, the verb, and passes the remaining arguments to one call; exit
/// code 2 means no verb or an unknown verb, and 0 means the call returned and its result was
/// printed.
/// </summary>
static class Program
{
    /// <summary>
    /// Arguments are not checked first, so a missing argument (rest[i] out of range) or one that is
    /// not a number (int.Parse) throws out of Main instead of giving exit code 2.
    /// </summary>
    static int Main(string[] args)
    {
        if (args.Length == 0)
        {
            Console.Error.WriteLine("usage: Example VERB [ARGS...] (see README.md)");
            return 2;
        }
        CV.WebServer.WebServerHost.Start(typeof(CVEdgeActivityHandler).Assembly);
        // The verb's own arguments: for "mobile-get 5 2 7 new", rest is ["5","2","7","new"] and
        // Arg(0) is 5.
        string[] rest = args.Skip(1).ToArray();
        int Arg(int i) => int.Parse(rest[i]);
        // True only when a fourth argument is exactly "new": "... 7 new" gives true, while "... 7
        // NEW" or no fourth argument gives false.
        bool NewOnly() => rest.Length > 3 && rest[3] == "new";
        switch (args[0])
        {
            case "edge-audit": new CVEdgeActivityHandler().ProcessEdgeActivity(Read<EdgeAuditRequest>(rest[0])); return Print("done");
            case "share-activity": new CVShareActivityHandler().ProcessShareActivity(Read<EdgeActivity>(rest[0])); return Print("done");
            // The second number is optional, and 0 is passed when it is absent.
            case "subscribe-share": new CVShareSubscriptionCache().AddShareSubscriptionByShareId(Arg(0), rest.Length > 1 ? Arg(1) : 0); return Print("done");
            case "subscribe-user": new CVShareSubscriptionCache().AddShareSubscriptionByUserId(Arg(0)); return Print("done");
            case "remove-share": new CVShareSubscriptionCache().RemoveShareSubscriptionByShareId(Arg(0)); return Print("done");
            // ?.ToList() leaves a null result null, so Print writes "null"; otherwise it turns the
            // sequence into a list before Print encodes it.
            case "subscriptions": return Print(new CVShareSubscriptionCache().GetShareSubscriptions(rest.ToList())?.ToList());
            // The flag passed is true exactly when no names follow the verb.
            case "share-info": return Print(new CVShareSubscriptionCache().GetShareInfo(rest.ToList(), rest.Length == 0)?.ToList());
            case "share-info-ids": return Print(new CVShareSubscriptionCache().GetShareInfoForIds(rest.Select(int.Parse).ToList())?.ToList());
            // These two verbs pass the file's raw text on, while Read would deserialize it into an
            // object first.
            case "sync-shares": return Print(CVShareSubscriptionCache.SyncShareInfo(File.ReadAllText(rest[0])));
            case "user-groups": return Print(CVShareSubscriptionCache.UpdateUserGroupInCache(File.ReadAllText(rest[0])));
            case "detected-add": new CVNotificationDetectectedData().AddDetectedNotificationsInfo(Read<List<DetectedNotificationsInfo>>(rest[0])); return Print("done");
            // AdjustToUniversal converts a time that carries an offset to UTC, so 10:00 at +02:00
            // becomes 08:00.
            case "detected-before": return Print(new CVNotificationDetectectedData().GetDetectedNotifications(DateTime.Parse(rest[0], null, System.Globalization.DateTimeStyles.AdjustToUniversal)).ToList());
            case "detected-individual": return Print(new CVNotificationDetectectedData().GetIndividualNotification().ToList());
            case "detected-summary": return Print(new CVNotificationDetectectedData().GetNotificationSummary());
            // Every argument after the verb must parse as an integer id, or int.Parse throws.
            case "detected-remove": return Print(new CVNotificationDetectectedData().RemoveDetectedNotifications(rest.Select(int.Parse).ToList()));
            case "mobile-add": new CVMobileAppNotificationCache().AddNotifications(Read<List<MobileAppPendingNotification>>(rest[0])); return Print("done");
            // Takes three numbers, then the optional "new"; with fewer than three numbers, Arg
            // throws.
            case "mobile-get": return Print(new CVMobileAppNotificationCache().GetPendingNotificationsForSubscriber(Arg(0), Arg(1), Arg(2), NewOnly()));
            case "mobile-count": return Print(new CVMobileAppNotificationCache().GetPendingNotificationCountForSubscriber(Arg(0), Arg(1), Arg(2), NewOnly()));
            case "mobile-remove": new CVMobileAppNotificationCache().RemoveAllNotificationsForSubscriber(Arg(0), Arg(1), Arg(2)); return Print("done");
            case "mobile-prune": new CVMobileAppNotificationCache().PruneOldPendingNotifications(); return Print("done");
            case "package": return Print(CVCommandCenterPackage.ZipCommandCenterPackage());
            // The file's text goes in as the second parameter; a fourth argument, when given,
            // replaces "application/xml" in the last one.
            case "http-post": Helper.HttpPost(rest[0], File.ReadAllText(rest[1]), rest[2], rest.Length > 3 ? rest[3] : "application/xml"); return Print("done");
        }
        // Reached only when no case matched, since every case returns.
        Console.Error.WriteLine("unknown verb: " + args[0]);
        return 2;
    }

    /// <summary>
    /// The file's root element must be the one XmlSerializer expects for T, for example
    /// ArrayOfMobileAppPendingNotification for List&lt;MobileAppPendingNotification&gt;; any other
    /// root makes Deserialize throw InvalidOperationException.
    /// </summary>
    static T Read<T>(string path)
    {
        using (FileStream stream = File.OpenRead(path))
        {
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }

    /// <summary>
    /// Null prints "null"; strings and primitive values print with ToString, so a count of 3 prints
    /// 3 and true prints True; other objects, decimal and DateTime among them, print as indented
    /// JSON. It returns 0 so that each case can return it as the exit code.
    /// </summary>
    static int Print(object result)
    {
        Console.WriteLine(result == null ? "null" : result is string || result.GetType().IsPrimitive ? result.ToString() : JsonEncoder.encode(result, true));
        return 0;
    }
}
