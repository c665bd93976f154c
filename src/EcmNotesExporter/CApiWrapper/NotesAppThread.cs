/*
 * Wraps Notes C API thread initialization in a disposable object: create it on a thread before
 * making API calls there, and dispose it on that same thread to end them.
 */
using System;
using System.Threading;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    public class NotesAppThread : IDisposable
    {
        #region Private Members
        private bool _disposed;
        private readonly int _notesApplicationThreadId;
        #endregion

        public NotesAppThread()
        {
            NotesApplication.GetInstance();
            
            var temp = NotesApi.NotesInitThread();
            // A nonzero status means initialization failed, so the status is turned into an error
            // message and thrown, and no object is returned.
            if (temp != 0)
            {
                throw new NotesException(NotesUtils.GetAPIError(temp));
            }
            _notesApplicationThreadId = Thread.CurrentThread.ManagedThreadId;
            _disposed = false;
        }

        #region Public Methods

        public void Dispose()
        {
             lock (this)
             {
                 // Termination runs at most once and only on the creating thread; a Dispose call
                 // from any other thread only suppresses finalization.
                 if (!_disposed && _notesApplicationThreadId == Thread.CurrentThread.ManagedThreadId)
                 {
                     NotesApi.NotesTermThread();
                     _disposed = true;
                 }
                 GC.SuppressFinalize(this);
             }
        }
        #endregion
    }
}
