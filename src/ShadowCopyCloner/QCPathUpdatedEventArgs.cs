/*
 * Carries one path string to event subscribers, fixed at construction.
 */
using System;

namespace ShadowCopyCloner
{
    class QCPathUpdatedEventArgs : EventArgs
    {
        public QCPathUpdatedEventArgs(string newPath)
        {
            Path = newPath;
        }
        public string Path { get; private set; }
    }
}
