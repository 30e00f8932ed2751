// Stand-in for SevenZipSharp's compressor: writes a real archive of the given files under their archive
// names, in the set format and at the set level, by running Debian's 7zz, into the given stream.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace SevenZip
{
    public enum CompressionMethod { Default }
    public enum CompressionLevel { Fast = 3, Normal = 5 }
    public enum CompressionMode { Create }
    public enum OutArchiveFormat { SevenZip }

    public class SevenZipCompressor
    {
        public CompressionMethod CompressionMethod { get; set; }
        public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Normal;
        public CompressionMode CompressionMode { get; set; }
        public bool DirectoryStructure { get; set; } = true;
        public bool PreserveDirectoryRoot { get; set; }
        public OutArchiveFormat ArchiveFormat { get; set; }

        // fileDictionary: archive name -> file on disk.
        public void CompressFileDictionary(Dictionary<string, string> fileDictionary, Stream archiveStream)
        {
            string staging = Path.Combine(Path.GetTempPath(), "sevenzip-" + Guid.NewGuid().ToString("N"));
            string archive = staging + ".7z";
            try
            {
                foreach (var entry in fileDictionary)
                {
                    string target = Path.Combine(staging, DirectoryStructure ? entry.Key : Path.GetFileName(entry.Key));
                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    File.Copy(entry.Value, target);
                }
                Directory.CreateDirectory(staging);
                var start = new ProcessStartInfo("7zz") { WorkingDirectory = staging, RedirectStandardOutput = true, RedirectStandardError = true };
                // Only CompressionLevel and DirectoryStructure reach the archive, which is always
                // a 7z made by running 7zz; SevenZipSharp's compressor works through the 7-Zip
                // library and also applies ArchiveFormat and CompressionMethod.
                foreach (string arg in new[] { "a", "-t7z", "-mx=" + (int)CompressionLevel, archive, "." })
                {
                    start.ArgumentList.Add(arg);
                }
                using (Process process = Process.Start(start))
                {
                    string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    if (process.ExitCode != 0)
                    {
                        throw new IOException("7zz failed: " + output);
                    }
                }
                using (FileStream written = File.OpenRead(archive))
                {
                    written.CopyTo(archiveStream);
                }
            }
            finally
            {
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
                File.Delete(archive);
            }
        }
    }
}
