using System;
using System.Threading;
using System.Collections.Generic;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{   
    public class NotesApplication : IDisposable
    {
        /// It is the Singleton instance of the NotesApplication. It provides access to the
        /// Notes Engine (C-API implemented inside <see cref="NotesApi"/>).

        #region Private Members
        /// Holds the reference to the instance so far.
        private static NotesApplication Instance;
        private bool _disposed;
        private readonly ManualResetEvent _stopEvent;
        private readonly ManualResetEvent _finishedInit;
        private readonly Thread _runThread;
        private Exception _ex;
        #endregion
        #region Internal Methods

        /// <summary>
        /// Creates the engine on first call; if the constructor throws, Instance stays null and the
        /// next call tries again.
        /// </summary>
        internal static NotesApplication GetInstance()
        {
            if (Instance == null)
            {
                Instance = new NotesApplication();
            }
            return Instance;
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Initialization runs on a dedicated thread; the constructor blocks until that thread
        /// signals _finishedInit, then rethrows any failure it recorded.
        /// </summary>
        private NotesApplication()
        { 
            _disposed = false;
            _stopEvent = new ManualResetEvent(false);
            _finishedInit = new ManualResetEvent(false);
            _ex = null;
            _runThread = new Thread(NoteApplicationRun);
            _runThread.Start();
            _finishedInit.WaitOne();
            if (_ex != null) throw _ex;
        }

        /// <summary>
        /// Destructor. Will be called by the Garbage collector when object is destroyed.
        /// </summary>
        ~NotesApplication()
        {
            Dispose();
        }
        /// <summary>
        /// Retrieves all servers from Notes
        /// </summary>
        /// <returns>A list of servers the user can access. Never null but might be empty.</returns>
        public static unsafe List<NotesServer> GetServers()
        {
            var servers = new List<NotesServer>();
            var serverBufferHandle = IntPtr.Zero;
            try
            {
                // A nonzero status means no server list; the handle is still freed in finally if
                // it was set.
                if (NotesApi.NSGetServerList(null, ref serverBufferHandle) != 0)
                {
                    return new List<NotesServer>(0);
                }
                var serverBufferPtr = NotesApi.OSLockObject(serverBufferHandle);
                // Buffer layout: a ushort count, then count ushort name lengths, then the names
                // packed back to back.
                var serverCount = UnsafeBitConverter.ToUInt16(serverBufferPtr, 0);
                Log.WriteLine("NotesApplication", "Server Count retrieved from notes {0}", serverCount);
                // Names start after the count and the length table, e.g. 3 servers give 2 + 3 * 2
                // = 8.
                var offset = 2 + serverCount * sizeof(ushort);
                var buffer = new byte[1];
                servers = new List<NotesServer>(serverCount);
                for (var i = 0; i < serverCount; ++i)
                {
                    var nameLength = UnsafeBitConverter.ToUInt16(serverBufferPtr, 2 + i * sizeof(ushort));
                    if (buffer.Length < offset + nameLength)
                    {
                        buffer = new byte[offset + nameLength + 1024];
                    }
                    for (var j = 0; j < offset + nameLength; j++)
                    {
                        buffer[j] = serverBufferPtr[j];
                    }
                    var server = NotesUtils.OSTranslate(serverBufferPtr + offset,
                        (ushort) nameLength);
                    Log.WriteLine("NotesApplication", "Server Name {0} ", server);
                    // Empty names are skipped, so the list can be shorter than serverCount.
                    if (!String.IsNullOrEmpty(server))
                    {
                        servers.Add(new NotesServer(server));
                        Log.WriteLine("NotesApplication", "Server Name {0} added to ServerList with count of i {1}", server, i);
                    }
                    // Each name begins where the previous one ended, so lengths must be consumed
                    // in table order.
                    offset += nameLength;
                }
            }
            catch (Exception ex)
            {
                // Errors are logged and swallowed; servers read before the failure are still
                // returned.
                Log.WriteLine("NotesApplication", "Failed to read servers ", ex); 
            }
            finally
            {
                if (serverBufferHandle != IntPtr.Zero)
                {
                    // The handle is unlocked before it is freed.
                    NotesApi.OSUnlockObject(serverBufferHandle);
                    NotesApi.OSMemFree(serverBufferHandle);
                }
            }
            return servers;
        }
        /// <summary>
        /// Every exit path must reach the finally block, or the constructor waits on _finishedInit
        /// forever.
        /// </summary>
        private void NoteApplicationRun()
        {
            var notesInstallation = NotesUtils.GetLotusNotesInfo();
            try
            {
                // The version check comes before any native call, so too old an installation fails
                // without loading the Notes libraries.
                if (notesInstallation.Version < 5.0)
                {
                    _ex = new NotesInitException("Lotus Notes Exporter requires an installation of Lotus Notes Client/Domino version 5 or newer to proceed. For details on exporter pre-requisites please refer to the 'Requirements' section in Lotus Notes Exporter Guide.");
                    return;
                }
                // A false result ends initialization with the restart message, before
                // NotesInitExtended is tried.
                if (!NotesUtils.SetNotesEnvironmentVariable(notesInstallation.Path.TrimEnd('\\')))
                {
                    _ex = new NotesInitException("Lotus Notes installation path has been registered in the 'PATH' System Environment Variable. Please restart the exporter for the settings to take effect.");
                    return;
                }
                if (NotesApi.NotesInitExtended() != 0)
                {
                    _ex = new NotesInitException("Failed to initialize Lotus Notes. Please restart the exporter. \r\nIf your Notes Client is running, please close it before restarting.");
                }
            }
            catch (DllNotFoundException)
            {
                _ex =
                    new NotesInitException(
                        String.Format("Failed to initialize Lotus Notes. Please verify that the Lotus Notes Client/Domino is installed in the path '{0}' and is not corrupted. If it is installed in a different location, please register that path in the System Environment Variable 'PATH' and try again.", notesInstallation.Path));
            }
            catch (Exception ex)
            {
                _ex = ex;
            }
            finally
            {
                _finishedInit.Set();
            }
        }

        /// <summary>
        /// Joins _runThread, so it must not be called from that thread.
        /// </summary>
        public void Dispose()
        {
            lock (this)
            {
                if (!_disposed)
                {
                    _stopEvent.Set();
                    _runThread.Join();
                    _disposed = true;
                }
                GC.SuppressFinalize(this);
            }
        }
        #endregion
    }
}
