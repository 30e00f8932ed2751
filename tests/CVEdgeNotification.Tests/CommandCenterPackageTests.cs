using System.Diagnostics;
using System.IO;
using System.Linq;
using AppMsg;
using Xunit;

namespace CVEdgeNotification.Tests
{
    public class CommandCenterPackageTests : StandInCommcell
    {
        /// <summary>
        /// The package the code under test is expected to write; its name is taken as given here
        /// and is not worked out by the test.
        /// </summary>
        string Package => Path.Combine(Home, "CommandCenter", "11.36.20.see");

        public CommandCenterPackageTests()
        {
            // Seeds two folders that must end up in the archive, plus Web.see and an older
            // package, which must be left out of it.
            foreach (string file in new[] { "AdminConsole/index.html", "AdminConsole/js/app.js", "WebConsole/web.config", "Web.see", "CommandCenter/11.34.0.see" })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(Home, file)));
                File.WriteAllText(Path.Combine(Home, file), file);
            }
        }

        string[] ArchiveNames()
        {
            var start = new ProcessStartInfo("7zz", "l -slt \"" + Package + "\"") { RedirectStandardOutput = true };
            using (Process list = Process.Start(start))
            {
                // The -slt listing gives one "Path = " line per entry, and the first of those is
                // the archive itself, so Skip(1) drops it. Substring(7) cuts the "Path = " prefix,
                // Trim removes a trailing carriage return, and sorting makes the order fixed for
                // the comparison.
                return list.StandardOutput.ReadToEnd().Split('\n').Where(l => l.StartsWith("Path = ")).Skip(1).Select(l => l.Substring(7).Trim()).OrderBy(n => n).ToArray();
            }
        }

        [Fact]
        public void PackagesAdminAndWebConsoleUnderRelativeNamesAndCleansUp()
        {
            Assert.True(CVCommandCenterPackage.ZipCommandCenterPackage());

            // Folder entries count as names of their own, and every name is relative to Home.
            Assert.Equal(new[] { "AdminConsole", "AdminConsole/index.html", "AdminConsole/js", "AdminConsole/js/app.js", "WebConsole", "WebConsole/web.config" }, ArchiveNames());
            // Only the new package is left in the folder, so the older 11.34.0.see has been
            // deleted.
            Assert.Equal(new[] { Package }, Directory.GetFiles(Path.Combine(Home, "CommandCenter")));
            Assert.False(File.Exists(Path.Combine(Home, "Web.see")));
            Assert.Contains("This is not a configured ServiceCommcell.", Log);
        }

        [Fact]
        public void CurrentPackageIsKept()
        {
            // A package with this name already exists, so the test checks that it is neither
            // rebuilt nor followed by any cleanup.
            File.WriteAllText(Package, "current");

            Assert.True(CVCommandCenterPackage.ZipCommandCenterPackage());

            Assert.Equal("current", File.ReadAllText(Package));
            Assert.True(File.Exists(Path.Combine(Home, "CommandCenter", "11.34.0.see")));
        }

        [Fact]
        public void WithoutAnSPVersionNothingIsPackaged()
        {
            // With no SP versions saved, the call returns false and Web.see is left where it was.
            Commcell.spVersions.Clear();
            Save();

            Assert.False(CVCommandCenterPackage.ZipCommandCenterPackage());
            Assert.True(File.Exists(Path.Combine(Home, "Web.see")));
        }

        [Fact]
        public void ServiceCommcellNotifiesTheMaster()
        {
            // Marks this commcell as a service commcell of the given master and saves that, so the
            // package step also messages the master as user 1.
            Commcell.multiCommcellType = CommcellTypeInMultiCommcell.REMOTE_SCOMING_AFTER;
            (Commcell.masterGuid, Commcell.masterName) = ("guid-master", "master01");
            Save();

            Assert.True(CVCommandCenterPackage.ZipCommandCenterPackage());

            Assert.Contains("Message [0x1E25581E] from user [1]: <PullSCCWebPackageReq", Log);
            Assert.Contains("<processinginstructioninfo><user><userId>1</userId>", Log);
        }
    }
}
