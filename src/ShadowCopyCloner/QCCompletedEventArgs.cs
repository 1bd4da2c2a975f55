/*
 * Carries the outcome of one clone run: whether it ended with errors and whether it was aborted,
 * both fixed at construction.
 */
using System;

namespace ShadowCopyCloner
{
    class QCCompletedEventArgs : EventArgs
    {
        public QCCompletedEventArgs(bool withErrors, bool didAbort)
        {
            CompletedWithErros = withErrors;
            DidAbort = didAbort;
        }

        public bool CompletedWithErros { get; private set; }
        public bool DidAbort { get; private set; }
    }
}
