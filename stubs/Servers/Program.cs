// Serves the stand-in servers on the ports that the commcell's connection strings name, until stopped.
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using StandIn;
using StandIn.Servers;

Commcell commcell = Commcell.Load();
foreach (int port in commcell.mongo.Select(m => new Uri(m.connectionString).Port).Distinct())
{
    new MongoServer(port);
    Console.WriteLine("MongoDB stand-in on 127.0.0.1:{0}", port);
}
var database = new CommServDbServer(int.Parse(Regex.Match(commcell.commServDb, @"Server=[^;,]*,(\d+)").Groups[1].Value), commcell);
Console.WriteLine("CommServ database stand-in on 127.0.0.1:{0} (commcell {1})", database.Port, Commcell.FilePath);
Thread.Sleep(Timeout.Infinite);
