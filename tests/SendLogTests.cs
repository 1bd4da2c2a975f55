/*
 * Tests QuickClone.SendLastLog and Utilities.ReportFatalException against a Python crash-report
 * server on a free loopback port, with the URL taken from SCC_CRASH_REPORT_URL. The server stores
 * each upload in _reports as named parts and replies with what it stored, so the tests compare
 * both. The constructor clears QuickClone.LastSource so no earlier clone in the process decides
 * which log is sent. Because ReportFatalException ends its process, that test reruns itself in a
 * child process and checks its output afterwards. Further cases cover no log on any volume and a
 * port with no listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace ShadowCopyCloner.Tests
{
    /// <summary>
    /// QuickClone.SendLastLog and Utilities.ReportFatalException against stubs/crashreports.py,
    /// with no clone in the process.
    /// </summary>
    public class SendLogTests : IDisposable
    {
        readonly Machine _machine = new Machine("C: System 1073741824 0 0", "D: Backup 1073741824 1 0");
        readonly string _reports;
        Process _server;

        public SendLogTests()
        {
            // Reflection sets the static LastSource property to null before each test.
            typeof(QuickClone).GetProperty("LastSource").SetValue(null, null);
            _reports = _machine.Folder + "/reports";
        }

        public void Dispose()
        {
            if (_server != null)
            {
                // The server is killed and awaited so it has let go of the reports folder before
                // Dispose deletes the machine folder.
                _server.Kill();
                _server.WaitForExit();
            }
            _machine.Dispose();
        }

        static int FreePort()
        {
            // Port 0 lets the system choose a free port; the listener stops at once so the number
            // can be handed on.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static void PointAt(int port)
        {
            Environment.SetEnvironmentVariable("SCC_CRASH_REPORT_URL", "http://127.0.0.1:" + port + "/crashreports/sccCrashReport.php");
        }

        void StartServer()
        {
            int port = FreePort();
            // The script path is resolved from the test assembly's folder, four levels up.
            string script = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/crashreports.py"));
            _server = Process.Start(new ProcessStartInfo("python3", "\"" + script + "\" " + port + " \"" + _reports + "\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
            _server.StandardOutput.ReadLine(); // it says so once it listens
            PointAt(port);
        }

        [Fact]
        public void SendsTheNewestLogAndReturnsTheServersAnswer()
        {
            StartServer();
            string older = _machine.Write("C:", QuickClone.LogFileName, "older log");
            string newer = _machine.Write("D:", QuickClone.LogFileName, "newer log");
            // The C: log is made an hour older, so SendLastLog must choose the D: log by its last
            // write time.
            File.SetLastWriteTime(older, DateTime.Now.AddHours(-1));

            string message;
            Assert.Equal(QuickClone.QCSendLogResult.Success, QuickClone.SendLastLog(out message));

            string report = Directory.GetFiles(_reports)[0];
            // The server's reply names the stored file and the parts it received, and SendLastLog
            // hands that text back as message.
            Assert.Equal("Stored " + Path.GetFileName(report) + ": qcErrorReport, customerVersion", message);
            // The upload carries two parts, the log text and the product version.
            Assert.Equal("--- qcErrorReport\nnewer log\n--- customerVersion\n" + Application.ProductVersion + "\n", File.ReadAllText(report));
        }

        [Fact]
        [Trait("Display", "Xvfb")]
        public void AFatalExceptionIsWrittenAndSentOnYes()
        {
            // Only the child process started below has this variable set, so its presence selects
            // the child branch.
            string current = Environment.GetEnvironmentVariable("SCC_TEST_FATAL");
            if (current != null)
            {
                // The process of its own started below: the report ends it. The runner moved to the tests' folder.
                Directory.SetCurrentDirectory(current);
                // The timer polls for the Critical Error form and presses Yes so the report is
                // sent.
                Timer timer = new Timer { Interval = 100 };
                timer.Tick += delegate
                {
                    Form question = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == "Critical Error");
                    if (question != null)
                    {
                        timer.Stop();
                        question.Controls.OfType<Button>().Single(b => b.Text == "Yes").PerformClick();
                    }
                };
                timer.Start();
                try
                {
                    throw new InvalidOperationException("The test's own fatal error.");
                }
                catch (Exception e)
                {
                    Utilities.ReportFatalException(e);
                }
                // The return keeps the child from running the parent half of the test.
                return;
            }

            StartServer();
            // This folder becomes the child's working directory and TMPDIR, so the written report
            // is searched for there.
            string folder = Directory.CreateDirectory(_machine.Folder + "/current").FullName;
            // ReportFatalException ends its process, so it runs in one of its own: this test alone, under the same runner.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Environment.GetCommandLineArgs()[0] + "\" \"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Tests.dll") + "\" -method " + GetType().FullName + "." + nameof(AFatalExceptionIsWrittenAndSentOnYes))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
            };
            // This variable makes the child take the branch above.
            start.EnvironmentVariables["SCC_TEST_FATAL"] = folder;
            start.EnvironmentVariables["TMPDIR"] = folder;
            using (Process process = Process.Start(start))
            {
                // All output is read before WaitForExit so a full pipe cannot block the child.
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
            }

            // Single requires exactly one written report, and it throws if there is none or more.
            string written = File.ReadAllText(Directory.GetFiles(folder, "*SCCCrashReport*.txt").Single());
            // User Comments is empty because Yes is pressed with no text entered.
            Assert.Matches("\nWindows Version: [^\n]+\nDetected Bitness: (32|64)\nUser Comments:\n\n\nException Trace:\n.*The test's own fatal error\\.", written);
            // The stored upload is the written file followed by the version part, so what was sent
            // is exactly what was written.
            Assert.Equal("--- crashReport\n" + written + "--- customerVersion\n" + Application.ProductVersion + "\n", File.ReadAllText(Directory.GetFiles(_reports).Single()));
        }

        [Fact]
        public void NoLogOnAnyVolumeIsLogFileNotFound()
        {
            string message;
            // Neither volume holds a log file, so nothing is sent.
            Assert.Equal(QuickClone.QCSendLogResult.LogFileNotFound, QuickClone.SendLastLog(out message));
        }

        [Fact]
        public void NothingListeningIsServerNotResponding()
        {
            _machine.Write("C:", QuickClone.LogFileName, "log");
            // The port was found free and then released, so requests to it find no listener.
            PointAt(FreePort());

            string message;
            Assert.Equal(QuickClone.QCSendLogResult.ServerNotResponding, QuickClone.SendLastLog(out message));
        }
    }
}
