/*
 * Parses the command line and dispatches it: the first argument picks a subcommand (skip or unskip
 * a source path, send the last clone log, install or remove a licence key), and anything else is
 * read as a source and target pair with clone options. Each branch returns the process exit code,
 * which Main hands to Environment.Exit; a wrong argument count or an unknown option prints the
 * usage text and gives 1. Skipped paths are kept per source volume in SccSourceConfig, written by
 * /skip and /unskip and read when a clone is built. RunClone holds the calling thread until the
 * clone thread has raised its completion event and ended.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;

namespace ShadowCopyCloner
{
    static class Program
    {
        const string Usage =
            "Usage:\n" +
            "  SOURCE TARGET [/sync] [/archive] [/security] [/attributes] [/timestamps] [/bootable] [/background]\n" +
            "                              Quick Clone of the source volume onto the target volume\n" +
            "  /skip SOURCE [START]        choose a path of the source volume to skip (START: a folder, e.g. Users\\Bob)\n" +
            "  /unskip SOURCE PATH         stop skipping PATH (as /skip printed it)\n" +
            "  /sendlog                    send the last clone log\n" +
            "  /register NAME SERIAL HASH  install a licence key\n" +
            "  /unregister                 remove the licence key";

        /// <summary>
        /// Every argument after SOURCE and TARGET must be one of these once lower-cased; order and
        /// repeats do not matter, and any other word sends Run to the usage text.
        /// </summary>
        static readonly string[] CloneOptions = { "/sync", "/archive", "/security", "/attributes", "/timestamps", "/bootable", "/background" };

        [STAThread]
        static void Main(string[] args)
        {
            // Anything that nothing else catches ends in a crash report.
            AppDomain.CurrentDomain.UnhandledException += delegate(object sender, UnhandledExceptionEventArgs e)
            {
                Utilities.ReportFatalException((Exception)e.ExceptionObject);
            };
            Application.ThreadException += delegate(object sender, ThreadExceptionEventArgs e)
            {
                Utilities.ReportFatalException(e.Exception);
            };

            // Run's result becomes the exit code: 1 for a malformed command, a refused key, a
            // failed log send or a clone with errors or an abort, 2 for a clone refused for want
            // of a licence, 0 otherwise.
            Environment.Exit(Run(args));
        }

        internal static int Run(string[] args)
        {
            // With no arguments the switch sees an empty string, falls to default and, having
            // fewer than two arguments, prints the usage. A subcommand name with the wrong number
            // of arguments breaks out to the usage too, so "/sendlog x" is never taken as a clone
            // from a source named "/sendlog".
            switch (args.Length > 0 ? args[0].ToLower() : string.Empty)
            {
                case "/skip":
                    if (args.Length == 2 || args.Length == 3)
                    {
                        return Skip(args[1], args.Length == 3 ? args[2] : null);
                    }
                    break;
                case "/unskip":
                    if (args.Length == 3)
                    {
                        // PATH is passed as typed, so it has to match the form /skip printed: the
                        // path from the volume root with a leading backslash, such as \Users\Bob.
                        SccSourceConfig config = new SccSourceConfig(WELLEVIK.FileSystem.GetVolumeForPath(args[1]));
                        config.RemoveSkippedPath(args[2]);
                        config.Save();
                        Console.WriteLine("No longer skipped: " + args[2]);
                        return 0;
                    }
                    break;
                case "/sendlog":
                    if (args.Length == 1)
                    {
                        string serverMessage;
                        QuickClone.QCSendLogResult result = QuickClone.SendLastLog(out serverMessage);
                        Console.WriteLine(result + ": " + serverMessage);
                        // Only Success gives 0; the result and the server's message are printed
                        // either way.
                        return result == QuickClone.QCSendLogResult.Success ? 0 : 1;
                    }
                    break;
                case "/register":
                    if (args.Length == 4)
                    {
                        // The key is checked first, so an invalid key is never passed to
                        // InstallLicenseKey.
                        if (!Licensing.CheckSCCKeyValidity(args[1], args[2], args[3]))
                        {
                            Console.WriteLine("The licence key is invalid.");
                            return 1;
                        }
                        Licensing.InstallLicenseKey(args[1], args[2], args[3]);
                        Console.WriteLine("Registered to " + args[1] + ".");
                        return 0;
                    }
                    break;
                case "/unregister":
                    if (args.Length == 1)
                    {
                        Licensing.RemoveLicenseKey();
                        Console.WriteLine("The licence key was removed.");
                        return 0;
                    }
                    break;
                default:
                    List<string> options = new List<string>();
                    // Options start after SOURCE and TARGET. Example: "C: E: /Sync /BOOTABLE"
                    // gives "/sync" and "/bootable", both in CloneOptions, so Clone runs; "C: E:
                    // /fast" fails TrueForAll and prints the usage.
                    for (int i = 2; i < args.Length; i++)
                    {
                        options.Add(args[i].ToLower());
                    }
                    if (args.Length >= 2 && options.TrueForAll(o => Array.IndexOf(CloneOptions, o) >= 0))
                    {
                        return Clone(args[0], args[1], options);
                    }
                    break;
            }

            Console.WriteLine(Usage);
            return 1;
        }

        static int Clone(string source, string target, List<string> options)
        {
            // The licence is checked before any QuickClone is built, so an unregistered copy
            // starts no clone and returns 2, a code apart from the 1 of a failed clone.
            if (!Licensing.CheckSCCKeyValidity())
            {
                Console.WriteLine("This copy is not registered; it has been in use since " + Licensing.GetFirstLaunch() + ". Nothing was cloned.");
                return 2;
            }

            // Each option is a plain presence test, and the skip list is read once from the source
            // volume's SccSourceConfig as the clone is built.
            QuickClone qc = new QuickClone(source, target,
                options.Contains("/sync"), options.Contains("/archive"), options.Contains("/security"), options.Contains("/attributes"),
                options.Contains("/timestamps"), options.Contains("/bootable"), options.Contains("/background"),
                new SccSourceConfig(WELLEVIK.FileSystem.GetVolumeForPath(source)).GetSkippedPaths());

            QCCompletedEventArgs result = RunClone(qc);
            Console.WriteLine("Bytes scanned: " + qc.BytesScanned + ", bytes copied: " + qc.BytesCopied);
            // A clone that ended with errors or was aborted gives 1, though the byte counts above
            // are printed in every case.
            return result.CompletedWithErros || result.DidAbort ? 1 : 0;
        }

        /// <summary>
        /// Runs a clone to its end, its log lines on the console and Ctrl+C aborting it, and waits
        /// for the clone thread to end too.
        /// </summary>
        internal static QCCompletedEventArgs RunClone(QuickClone qc)
        {
            // The main thread waits on this event; the clone thread sets it only after writing
            // result and cloneThread, so both are visible once WaitOne returns.
            ManualResetEvent completed = new ManualResetEvent(false);
            QCCompletedEventArgs result = null;
            Thread cloneThread = null;
            qc.LogUpdatedEvent += delegate(object sender, QCLogUpdateEventArgs e) { Console.WriteLine(e.NewLogEntry); };
            qc.CloneCompletedEvent += delegate(object sender, QCCompletedEventArgs e)
            {
                // Raised on the clone thread.
                result = e;
                // The handler runs on the clone thread before that thread ends, so the thread is
                // captured here and joined below, waiting out whatever the clone does after
                // raising the event.
                cloneThread = Thread.CurrentThread;
                completed.Set();
            };
            ConsoleCancelEventHandler abort = delegate(object sender, ConsoleCancelEventArgs e)
            {
                // Setting Cancel keeps Ctrl+C from ending the process; the clone is asked to stop
                // through Abort instead.
                e.Cancel = true;
                qc.Abort();
            };
            Console.CancelKeyPress += abort;

            qc.Start();
            completed.WaitOne();
            cloneThread.Join();
            // The handler is removed once the clone thread has ended, so a later Ctrl+C ends the
            // process as usual.
            Console.CancelKeyPress -= abort;
            return result;
        }

        static int Skip(string source, string start)
        {
            string volume = WELLEVIK.FileSystem.GetVolumeForPath(source);
            SccSourceConfig config = new SccSourceConfig(volume);
            SCCFileSystemBrowser browser = start == null ? new SCCFileSystemBrowser(volume) : new SCCFileSystemBrowser(volume, start);

            // The browser's root node is the volume name up to its colon, so what follows it is the
            // path from the volume root, starting with a backslash as the clone's ignore list has it.
            string root = volume.Split(':')[0] + ":";
            // The choice is read as the dialog closes: under Mono the tree no longer gives it afterwards.
            string chosen = null;
            browser.FormClosing += delegate(object sender, FormClosingEventArgs e) { chosen = browser.Path; };
            // A cancelled dialog, no choice, or the volume root itself (a path no longer than
            // root) skips nothing and gives 1.
            if (browser.ShowDialog() != DialogResult.OK || chosen == null || chosen.Length <= root.Length)
            {
                return 1;
            }
            // Example: a volume such as "C:\" gives root "C:", and a choice of "C:\Users\Bob"
            // leaves "\Users\Bob", the form /unskip expects back.
            string path = chosen.Substring(root.Length);
            config.AddSkippedPath(path);
            config.Save();
            Console.WriteLine("Skipped: " + path);
            return 0;
        }
    }
}
