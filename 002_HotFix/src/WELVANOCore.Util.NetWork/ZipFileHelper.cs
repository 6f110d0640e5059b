using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;

namespace WELVANOCore.Util.NetWork
{
    /// <summary>
    /// Zips a session folder to the folder's path + ".zip" on a worker thread.
    /// </summary>
    public class ZipFileHelper
    {
        readonly string _folder;
        volatile float _progress;

        /// <summary>Files whose name ends with this are left out; null keeps every file.</summary>
        internal string SkipSuffix;

        public ZipFileHelper(string folder)
        {
            _folder = folder;
        }

        /// <summary>Runs from 0 to 1; exactly 1f once the zip is written.</summary>
        public float Progress => _progress;

        /// <summary>Starts zipping; false when there is no folder.</summary>
        public bool Do()
        {
            if (!Directory.Exists(_folder))
                return false;

            new Thread(() =>
            {
                try
                {
                    Write();
                }
                catch (Exception e)
                {
                    UnityEngine.Debug.LogError("Zip " + _folder + " failed: " + e.Message);
                }
            }) { IsBackground = true }.Start();
            return true;
        }

        internal void Write()
        {
            string zipPath = _folder + ".zip";
            string[] files = Directory.GetFiles(_folder, "*", SearchOption.AllDirectories)
                .Where(f => SkipSuffix == null || !f.EndsWith(SkipSuffix)).ToArray();
            File.Delete(zipPath);
            using (ZipArchive zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
            {
                for (int i = 0; i < files.Length; i++)
                {
                    zip.CreateEntryFromFile(files[i], Path.GetRelativePath(_folder, files[i]).Replace('\\', '/'));
                    _progress = 0.99f * (i + 1) / files.Length;
                }
            }
            _progress = 1f;
        }
    }
}
