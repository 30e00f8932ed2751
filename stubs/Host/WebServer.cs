// Stand-in for the web server itself: its handler base class with GetService<T>(), the CommServ database
// context whose toggle runs a stored procedure on the CommServ database (stand-in), and the start that
// creates every CVWebHandlerBase subclass of a handler assembly, as the web server does when it loads one.
using System;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;

namespace CV.WebServer
{
    public static class WebServerHost
    {
        public static void Start(params Assembly[] handlerAssemblies)
        {
            foreach (Type handler in handlerAssemblies.SelectMany(a => a.GetTypes()).Where(t => t.IsSubclassOf(typeof(Handlers.CVWebHandlerBase)) && !t.IsAbstract))
            {
                Activator.CreateInstance(handler, nonPublic: true);
            }
        }
    }
}

namespace CV.WebServer.Handlers
{
    public abstract class CVWebHandlerBase
    {
        protected T GetService<T>() => (T)Activator.CreateInstance(typeof(T));
    }
}

namespace CV.WebServer.Services
{
    public class CommservDBContext
    {
        public ApiMsg.GenericResp ToggleNotificationAndAlertSubscriptionsForUserOnShare(string xmlString, int userId, int flags)
        {
            using (var conn = new SqlConnection(DM2WebLib.dmConf.GetCommServDBConnectionString()))
            {
                conn.Open();
                var command = new SqlCommand("AppSharingToggleNotificationAndAlertSubscriptions", conn) { CommandType = CommandType.StoredProcedure };
                command.Parameters.Add(new SqlParameter("@i_userId", userId) { DbType = DbType.Int32 });
                command.Parameters.Add(new SqlParameter("@i_xmlString", xmlString) { DbType = DbType.Xml });
                command.Parameters.Add(new SqlParameter("@i_flags", flags) { DbType = DbType.Int32 });
                SqlParameter status = command.Parameters.Add(new SqlParameter("@RETURN_VALUE", SqlDbType.Int) { Direction = ParameterDirection.ReturnValue });
                command.ExecuteNonQuery();
                return new ApiMsg.GenericResp { errorCode = (int)status.Value };
            }
        }
    }
}
