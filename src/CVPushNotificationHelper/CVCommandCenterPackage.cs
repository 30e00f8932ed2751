/*
 * Builds a 7-Zip package of the AdminConsole and WebConsole folders in the install directory. The
 * package is named after the client's service pack version text and stored in a CommandCenter
 * subfolder. ZipCommandCenterPackage waits for auto-registration to finish, looks up that version,
 * deletes any Web.see in the install root and any other files under CommandCenter, and then calls
 * CreateZipFile. CreateZipFile writes the archive to a temp_-prefixed file using entry names from
 * GetFileDictionary, then renames it to the final name. After packaging, NotifyMasterCommcell runs
 * only if the local CommCell reports itself as REMOTE_SCOMING_AFTER with a GUID and a name.
 * Exceptions are logged and turned into a false result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XmlManagedMsg;
using System.IO;
using DM2WebDB;
using DM2WebLib;
using SevenZip;
using System.Threading;
using System.Diagnostics;
using AppMsg;

namespace CVEdgeNotification
{
    /// <summary>
    /// All the work is done through static methods, and no instance state is kept, so callers never
    /// need an instance.
    /// </summary>
    public class CVCommandCenterPackage
    {
        public CVCommandCenterPackage() { }

        /// <summary>
        /// Creates CommandCenter package.
        /// Zips WebConsole & AdminConsole folders and stores it under CommandCenter folder.
        /// </summary>
        public static bool ZipCommandCenterPackage()
        {
            const string FUNCNAME = "CVCommandCenterPackage::_zipCommandCenterPackage";

            Logger.GetLogger().DebugLvl("CVCommandCenterPackage", 1, "Processing started......");

            try 
            {
                CommcellTypeInMultiCommcell ssCommcell = CommcellTypeInMultiCommcell.LOCAL_COMING_BEFORE;
                string scCommcellGuid = string.Empty;
                string scCommcellName = string.Empty;

                dmClient c = new dmClient();

                int nAutoRegisterValue = -1;
                // Blocks with no upper bound until auto-registration reports 0, polling every 10
                // seconds; any nonzero value, including a negative one, keeps it waiting, and the
                // -1 above is overwritten before the first check.
                while ((nAutoRegisterValue = dmConf.GetAutoregisterValue()) != 0)
                {
                    Logger.GetLogger().DebugLvl(FUNCNAME, 1, string.Format("nAutoRegister value is [{0}]. Waiting to be done.", nAutoRegisterValue));
                    System.Threading.Thread.Sleep(10000); //wait for 10 seconds
                }

                uint uiClientId = 0;
                CVManaged.CVClientIdManaged.getClientId(ref uiClientId);

                SPVersionInfo spVersionInfo;
                // The version text is the package name, so without it the method returns false
                // before any file is deleted or created.
                if (!c.GetSPVersionInfo((int)uiClientId, out spVersionInfo))
                {
                    Logger.GetLogger().DebugLvl(FUNCNAME, 1, "Unable to get Client Version.");
                    return false;
                }

                string installDirectory = dmConf.getGalaxyHomeDir();

                string webSeeFilePath = Path.Combine(installDirectory, "Web.see");

                string commandCenterDirectory = Path.Combine(installDirectory, "CommandCenter");

                // For version text "SP20" this gives CommandCenter\SP20.see; the existence of this
                // exact file is what marks packaging as already done for the running version.
                string latestWebAdminConsolePckg = Path.Combine(commandCenterDirectory, spVersionInfo.SPVersionInfoText + ".see");

                // Compression writes here first, so a partly written archive never sits at the
                // final name that the existence check treats as complete.
                string tempLatestWebAdminConsolePckg = Path.Combine(commandCenterDirectory, "temp_" + spVersionInfo.SPVersionInfoText + ".see");

                // The Web.see in the install root is deleted on every run, even when the current
                // package turns out to exist already.
                if (CVFile.Exists(webSeeFilePath))
                {
                    Logger.GetLogger().DebugLvl(FUNCNAME, 2, "Cleaning up old web.see file.");
                    CVFile.Delete(webSeeFilePath);
                }

                if (CVDirectory.Exists(commandCenterDirectory))
                {
                    if (CVFile.Exists(latestWebAdminConsolePckg))
                    {
                        Logger.GetLogger().DebugLvl(FUNCNAME, 1, "Latest version already exists. [" + latestWebAdminConsolePckg + "]");
                        // Returning here also skips the notification step, so the master is only
                        // notified after a new package has been built.
                        return true;
                    }
                    else
                    {
                        // No package exists for the current version, so every file GetAllFiles
                        // returns is deleted, which clears packages named for other versions and
                        // any leftover temp_ file.
                        var files = CVDirectory.GetAllFiles(commandCenterDirectory, true);
                        if (files != null && files.Count() > 0)
                        {
                            Logger.GetLogger().DebugLvl(FUNCNAME, 1, string.Format("Deleting {0} file/folder [{1}]", files.Count(),
                                string.Join(",", files.Select(x => x))));
                            CVFile.DeleteFileList(files.ToList());
                        }
                    }
                }
                else
                {
                    Logger.GetLogger().DebugLvl(FUNCNAME, 1, "Creating folder [" + commandCenterDirectory + "]");
                    CVDirectory.CreateDirectory(commandCenterDirectory);
                }

                // An exception from compression or renaming reaches the catch below, so the method
                // returns false and no notification is sent.
                CreateZipFile(installDirectory, latestWebAdminConsolePckg, tempLatestWebAdminConsolePckg);

                
                // If this lookup returns false, nothing is logged and the method still returns
                // true.
                if (c.GetCommcellTypeForMultiCommcell(ref ssCommcell, ref scCommcellGuid, ref scCommcellName))
                {
                    if (ssCommcell == CommcellTypeInMultiCommcell.REMOTE_SCOMING_AFTER && !string.IsNullOrEmpty(scCommcellGuid) && !string.IsNullOrEmpty(scCommcellName))
                    {
                        NotifyMasterCommcell();
                    }
                    else
                    {
                        Logger.GetLogger().DebugLvl(FUNCNAME, 1, "This is not a configured ServiceCommcell.");
                    }
                }
            }
            catch(Exception e){ Logger.GetLogger().logException(FUNCNAME, e); return false; }

            return true;
        }


        /// <summary>
        /// The move runs only after the using block has disposed the stream, so the archive is
        /// fully written and closed before it gets its final name.
        /// </summary>
        private static void CreateZipFile(string installDirectory, string latestWebAdminConsolePckg, string tempLatestWebAdminConsolePckg)
        {
            const string FUNCNAME = "CVCommandCenterPackage::CreateZipFile";

            // Both folders must exist, since DirectoryInfo.GetFiles in GetFileDictionary throws
            // DirectoryNotFoundException for a missing directory.
            List<string> folderPathList = new List<string>
            {
                Path.Combine(installDirectory, "AdminConsole"),
                Path.Combine(installDirectory, "WebConsole") };

            // FileMode.Create truncates any temp file left from an earlier run instead of failing
            // on it.
            using (FileStream outStream = new FileStream(tempLatestWebAdminConsolePckg, FileMode.Create))
            {
                SevenZipCompressor packageCompressor = new SevenZipCompressor();
                packageCompressor.CompressionMethod = CompressionMethod.Default;
                packageCompressor.CompressionLevel = CompressionLevel.Fast;
                packageCompressor.CompressionMode = CompressionMode.Create;
                // Entry paths come from the dictionary keys, which begin with the folder name,
                // e.g. WebConsole\css\site.css, so both folders keep their own top level in the
                // archive.
                packageCompressor.DirectoryStructure = true;
                packageCompressor.PreserveDirectoryRoot = false;
                packageCompressor.ArchiveFormat = OutArchiveFormat.SevenZip;

                Logger.GetLogger().DebugLvl(FUNCNAME, 1, "Starting to create [" + tempLatestWebAdminConsolePckg + "]");
                var sw = Stopwatch.StartNew();

                packageCompressor.CompressFileDictionary(GetFileDictionary(folderPathList), outStream);

                Logger.GetLogger().DebugLvl(FUNCNAME, 1, string.Format("created [{0}]. TimeTaken:[{1} ms]", tempLatestWebAdminConsolePckg, sw.ElapsedMilliseconds));
            }

            Logger.GetLogger().DebugLvl(FUNCNAME, 1, "Starting to rename [" + tempLatestWebAdminConsolePckg + "] to [" + latestWebAdminConsolePckg + "]");
            CVFile.MoveFile(tempLatestWebAdminConsolePckg, latestWebAdminConsolePckg, false);
            Logger.GetLogger().DebugLvl(FUNCNAME, 1, "Renamed [" + tempLatestWebAdminConsolePckg + "] to [" + latestWebAdminConsolePckg + "]");
        }

        

        /// <summary>
        /// Encodes a PullSCCWebPackageReq carrying user id 1 and passes it to the managed XML
        /// handler with session 0; nothing is returned to the caller, and an exception here
        /// surfaces in ZipCommandCenterPackage's catch.
        /// </summary>
        private static void NotifyMasterCommcell()
        {
            const string FUNCNAME = "CVCommandCenterPackage::NotifyMasterCommcell";

            string sResponse = string.Empty;
            int userId = 1;
            PullSCCWebPackageReq reqMsg = new PullSCCWebPackageReq();
            reqMsg.processinginstructioninfo = new CvEntitiesMsg.ProcessingInstructionInfo()
              {
                  user = new CvEntitiesMsg.UserEntity()
                  {
                      userId = userId
                  }
              };
            string soapReqMsg = XMLEncoder.encode(reqMsg);

            Logger.GetLogger().DebugLvl(FUNCNAME, 1, "Starting to notify master commcell...");
            // The decode branch is entered only when the handler returns 0 and the response string
            // is empty or whitespace.
            if (new CVManaged.XMLHandlerManaged().handleXMLReq_Service(
                        (uint)userId, //userId
                        0, //sessionId
                        0x1E25581E, //MSG_PULL_SCCWEBPACKAGE_REQ, 
                        ref soapReqMsg,
                        ref sResponse) == 0 && string.IsNullOrWhiteSpace(sResponse))
            {
                ServiceCommcellWebServerInfoResponse webServerInfoResponse = new ServiceCommcellWebServerInfoResponse();
                XMLDecoder.ReadXml(soapReqMsg, webServerInfoResponse);
            }

            Logger.GetLogger().DebugLvl(FUNCNAME, 1, "Response from PullSCCWebPackageReq is [{0}] : ", soapReqMsg);

        }

        /// <summary>
        /// Maps archive entry names to full source paths by removing the parent folder path plus
        /// separator, e.g. C:\Inst\AdminConsole\js\a.js gets the key AdminConsole\js\a.js;
        /// Dictionary.Add throws ArgumentException if two files produce the same key.
        /// </summary>
        private static Dictionary<string, string> GetFileDictionary(List<string> folderPathList)
        {
            Dictionary<string, string> resultFile = new Dictionary<string, string>();

            foreach (string buildfolder in folderPathList)
            {
                var buildFolder = new DirectoryInfo(buildfolder);
                foreach (FileInfo file in buildFolder.GetFiles("*.*", SearchOption.AllDirectories))
                {
                    resultFile.Add(file.FullName.Replace(buildFolder.Parent.FullName + Path.DirectorySeparatorChar, ""), file.FullName);
                }
            }

            return resultFile;
        }
    }
}
