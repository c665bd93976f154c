using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Talnelio.Common.EcmNotesExporter
{
    /// <summary>
    /// class that helps to delete temp folder in multiple threads
    /// </summary>
    public class DeleteFolder
    {        
        private readonly ManualResetEvent _doneEvent;

        /// <summary>
        /// Shared by every worker, so it must be assigned before any callback is queued.
        /// </summary>
        public static List<DirectoryInfo> Directories;

        private readonly int _start;
        private readonly int _end;

        public DeleteFolder(int start, int end, ManualResetEvent doneEvent)
        {
            _doneEvent = doneEvent;

            _start = start;
            _end = end;
        }

        /// <summary>
        /// Deletes Directories[_start] up to but not including Directories[_end] (recursively),
        /// then signals _doneEvent. The first failure ends this range, but the event is still set
        /// because the catch swallows every error.
        /// </summary>
        public void ThreadPoolCallback(Object state)
        {
            try
            {
                for (int i = _start; i < _end; i++)
                {

                    Directories[i].Delete(true);
                }                
            }
            catch
            {
                // ignore errors - we cannot interact with user anyway
            }
            _doneEvent.Set();
        }

    }
}
