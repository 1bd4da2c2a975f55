/*
 * Carries one new log line to event subscribers; the text is fixed at construction.
 */
using System;

namespace ShadowCopyCloner
{
    class QCLogUpdateEventArgs : EventArgs
    {
        public QCLogUpdateEventArgs(string newEntry)
        {
            NewLogEntry = newEntry;
        }
        public string NewLogEntry { get; private set; }
    }
}
