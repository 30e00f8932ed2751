using System;
using System.IO;
using System.Text.RegularExpressions;
using CVEdgeNotification;
using StandIn;
using StandIn.Servers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CVEdgeNotification.Tests
{
    // Each test gets the shipped stand-in commcell in a temporary folder, with both stand-in servers
    // started in-process on free loopback ports, and the host started as the web server starts it.
    public abstract class StandInCommcell : IDisposable
    {
        protected readonly Commcell Commcell = Commcell.Load(Path.Combine(AppContext.BaseDirectory, "commcell.xml"));
        protected readonly string Home = Directory.CreateTempSubdirectory("cvedge").FullName;
        readonly MongoServer mongo = new MongoServer(0);
        readonly CommServDbServer database;
        readonly StringWriter log = new StringWriter();
        readonly TextWriter standardError = Console.Error;

        /// <summary>
        /// A static constructor runs once per process, so the host is started a single time however
        /// many tests run.
        /// </summary>
        static StandInCommcell() => CV.WebServer.WebServerHost.Start(typeof(CVEdgeActivityHandler).Assembly);

        protected StandInCommcell()
        {
            database = new CommServDbServer(0, Commcell);
            Commcell.galaxyHome = Home;
            Commcell.commServDb = Regex.Replace(Commcell.commServDb, @"127\.0\.0\.1,\d+", "127.0.0.1," + database.Port);
            Commcell.mongo.ForEach(m => m.connectionString = "mongodb://127.0.0.1:" + mongo.Port);
            Commcell.clients.ForEach(c => c.policyContentPath = Path.Combine(Home, c.policyName));
            // Writes the adjusted model into the home folder and points CV_COMMCELL at that file.
            Save();
            // Redirection comes last, after setup. Console and the environment variable are
            // process-wide, which is why parallel test runs are disabled for the assembly.
            Console.SetError(log);
        }

        protected string Log => log.ToString();

        protected void Save()
        {
            string path = Path.Combine(Home, "commcell.xml");
            Commcell.Save(path);
            Environment.SetEnvironmentVariable("CV_COMMCELL", path);
        }

        public void Dispose()
        {
            // Restoring standard error first means the next fixture, which reads Console.Error
            // when its fields are initialised, saves the real writer instead of this test's log.
            Console.SetError(standardError);
            mongo.Dispose();
            database.Dispose();
            // A recursive delete removes the saved model and anything else written under the home
            // folder.
            Directory.Delete(Home, true);
        }
    }
}
