using System;
using System.IO;
using Talnelio.Common.EcmNotesExporter.CApiWrapper;
using Microsoft.Win32;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// this class manages the tmp store where the docs are being exported,
    /// and clears all/some on end/start of the app
    /// </summary>
    public static class NotesTempStoreManager
    {
        /// <summary>
        /// Set once per process by the first GetFreeTmpStore call. Cleanup compares against it to
        /// spare this process's own store.
        /// </summary>
        public static string CurrentTmpStorePath;
        private const string STOREUSAGEINDICATOR = "TZSTOREUSAGEINDICATOR";

        private delegate void TmpStoreCompleteDeletionDelegate(string tmpStore, bool deleteAll);
        private delegate void TmpStorePartialDeletionDelegate(string tmpStore);

        /// <summary>
        /// returns a path to a clean, empty folder
        /// </summary>
        /// <returns></returns>
        internal static string GetFreeTmpStore()
        {
            int i = 0;
            if (string.IsNullOrEmpty(CurrentTmpStorePath))
            {
                //this tempdirectory is used only to create the current storage path.  later on any other temp path
                //such as for atachments will be constructued based on this
                string tempDirectory = Path.Combine(Path.GetTempPath(), "TmpTzStore");
                do
                {
                    // Picks the first unused numbered name. If TmpTzStore0 and TmpTzStore1 exist,
                    // this yields TmpTzStore2.
                    CurrentTmpStorePath = tempDirectory + i++;
                } while (Directory.Exists(CurrentTmpStorePath));
                Directory.CreateDirectory(CurrentTmpStorePath);

                // The marker file tells other running exporters that this store is in use, so
                // their partial cleanup leaves it alone.
                File.Create(Path.Combine(CurrentTmpStorePath, STOREUSAGEINDICATOR));                

                // is there another exporter running?                
                if (!NotesUtils.IsAnotherExporterRunning())
                {
                    // if we are not allone, the cleanup will be called only from any window message 
                    // that we handle, and can do this safely
                    TmpStoreCompleteDeletionDelegate tmpStoreCompleteDeletionDelegate = DeleteTempStores;
                    // Runs asynchronously so that creating the store does not wait for old stores
                    // to be removed.
                    tmpStoreCompleteDeletionDelegate.BeginInvoke("TmpTzStore", true, null, null);
                }
                else
                {
                    // Binds to the single-argument overload, which skips stores that still hold a
                    // marker file.
                    TmpStorePartialDeletionDelegate tmpStorePartialDeletionDelegate = DeleteTempStores;
                    tmpStorePartialDeletionDelegate.BeginInvoke("TmpTzStore", null, null);
                }
            }
            string subTmpDir;
            do
            {
                // Every call gets its own randomly named subfolder, retried until the name is
                // unused.
                subTmpDir = Path.Combine(CurrentTmpStorePath, Path.GetRandomFileName());
            } while (Directory.Exists(subTmpDir));
            Directory.CreateDirectory(subTmpDir);
            return subTmpDir;
        }

        internal static string GetOleTmpStore()
        {
            // One fixed folder is shared by all callers and is not tied to this process's store.
            string oleTempPath = Path.GetTempPath() + @"OleTempStorage\";
            if (!Directory.Exists(oleTempPath))
            {
                Directory.CreateDirectory(oleTempPath);
            }
            return oleTempPath;
        }

        internal static void DeleteOleTempStores()
        {
            string oleTempPath = Path.GetTempPath() + @"OleTempStorage\";
            if (Directory.Exists(oleTempPath))
            {
                DirectoryInfo directory = new DirectoryInfo(oleTempPath);
                // Recursive delete. No errors are caught here, so any failure reaches the caller.
                directory.Delete(true);
            }
        }

        /// <summary>
        /// cleans all older tmp stores - based on the 'deleteAll' flag with creates a seperate thread for clean
        /// </summary>
        /// <param name="tmpStore"></param>
        /// <param name="deleteAll"></param>
        internal static void DeleteTempStores(string tmpStore, bool deleteAll)
        {

            // In this branch the marker is removed first, then the directory named exactly
            // tmpStore (no numeric suffix) is deleted.
            if (!deleteAll)
            {
                // this might happen to deal with multiple simultaneous runs
                try
                {
                    string storeUsageIndicatorFile = Path.Combine(CurrentTmpStorePath, STOREUSAGEINDICATOR);
                    if (File.Exists(storeUsageIndicatorFile))
                    {
                        File.Delete(storeUsageIndicatorFile);
                    }
                }
                catch
                {
                }
                // this case - we have another running exporter
                string tmpPath = Path.Combine(Path.GetTempPath(), tmpStore);                
                try
                {
                    if (Directory.Exists(tmpPath))
                    {
                        DirectoryInfo dirs = new DirectoryInfo(tmpPath);
                        var subDirInfos = new System.Collections.Generic.List<DirectoryInfo>(dirs.GetDirectories());
                        // More than 1000 subfolders are split across 10 pool workers. With 2505, j
                        // is 250: workers 0 to 8 take 250 each, and the last takes 2250 to 2505,
                        // which absorbs the remainder.
                        if (subDirInfos.Count > 1000)
                        {
                            int s = 10;
                            // Must be assigned before the workers are queued, because they all
                            // read this static list.
                            DeleteFolder.Directories = subDirInfos;
                            int j = subDirInfos.Count / s;
                            var doneEvents = new System.Threading.ManualResetEvent[s];
                            for (int i = 0; i < s; i++)
                            {
                                doneEvents[i] = new System.Threading.ManualResetEvent(false);

                                DeleteFolder deleteFolder;
                                if (i == s - 1)
                                {
                                    deleteFolder = new DeleteFolder(i * j, subDirInfos.Count, doneEvents[i]);
                                }
                                else
                                {
                                    deleteFolder = new DeleteFolder(i * j, (i + 1) * j, doneEvents[i]);
                                }
                                System.Threading.ThreadPool.QueueUserWorkItem(deleteFolder.ThreadPoolCallback, i);
                            }
                        }
                        else
                        {
                            dirs.Delete(true);
                        }
                    }
                }
                catch
                {
                    // ignore errors - we cannot interact with user anyway
                }
                return;
            }
            // this case - if we are the only running exporter, we can delete wildcarded 
            // temp dirs in temp path (we do not know and do not care about the pids)
            DirectoryInfo tmpDir = new DirectoryInfo(Path.GetTempPath());
            // Matches every numbered store, including this process's own, so the loop below must
            // skip CurrentTmpStorePath.
            var subDirPaths = tmpDir.GetDirectories(tmpStore + "*", SearchOption.TopDirectoryOnly);
            int count = subDirPaths.Length;
            while (count > 0)
            {
                try
                {                    
                    // The index is decremented before any continue or exception, so the loop
                    // always terminates. Each directory has its own try, so one failure does not
                    // stop the rest.
                    DirectoryInfo dir = subDirPaths[--count];
                    // Both paths are built from Path.GetTempPath, and the comparison ignores case
                    // as Windows paths do.
                    if (dir.FullName.Equals(CurrentTmpStorePath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    dir.Delete(true);
                }
                catch 
                {
                    // ignore errors - we cannot interact with user anyway
                }
            }
        }

        internal static void DeleteTempStores(string tmpStore)
        {           
            DirectoryInfo tmpDir = new DirectoryInfo(Path.GetTempPath());
            var subDirPaths = tmpDir.GetDirectories(tmpStore + "*", SearchOption.TopDirectoryOnly);
            int count = subDirPaths.Length;
            while (count > 0)
            {
                try
                {
                    DirectoryInfo dir = subDirPaths[--count];
                    if (dir.FullName.Equals(CurrentTmpStorePath, StringComparison.InvariantCultureIgnoreCase))
                    {
                        continue;
                    }
                    // if the directory is locked by indicator file, the its must running exporter
                    if (File.Exists(Path.Combine(dir.FullName, STOREUSAGEINDICATOR)))
                    {
                        continue;
                    }
                    DirectoryInfo t = new DirectoryInfo(dir.FullName);
                    t.Delete(true);
                }
                catch
                {
                    // ignore errors - we cannot interact with user anyway
                }
            }
        }
    }
}
