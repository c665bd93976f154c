/*
 * A first-in, first-out queue of attachments whose Clone builds a new queue holding a copy of each
 * attachment in the same order.
 */
using System;
using System.Collections.Generic;

namespace Talnelio.Common.EcmNotesExporter.CApiWrapper
{
    #region DuplicateNotesAttachmentQueue
    public class DuplicateNotesAttachmentQueue : Queue<NotesAttachment>, ICloneable
    {
        public object Clone()
        {
            var queue = new DuplicateNotesAttachmentQueue();
            foreach (NotesAttachment na in this)
            {
                // Each element is cloned, so changing an attachment in the copy leaves the
                // original queue's attachment untouched.
                queue.Enqueue((NotesAttachment) na.Clone());
            }
            return queue;
        }
    }
    #endregion
}
