/*
 * Drives Program.Run with argument arrays as Main passes them, and checks the return codes and the
 * effects on the volumes of a Machine. The commands tested are registration, a clone while
 * unregistered, /skip, /unskip and unknown arguments. Two tests open the SCCFileSystemBrowser form
 * and carry the Display trait. In one, a WinForms Timer polls for the dialog Run opens and clicks
 * its accept button so Run can return.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ShadowCopyCloner.Tests
{
    /// <summary>The typed commands, through Program.Run as Main calls it.</summary>
    public class ProgramTests : IDisposable
    {
        readonly Machine _machine = new Machine("C: System 1073741824 0 0", "D: Backup 1073741824 1 0");

        public void Dispose()
        {
            _machine.Dispose();
        }

        [Fact]
        public void RegisterWithAWrongHashInstallsNothingAndTheCloneRefusesWhileUnregistered()
        {
            // WINDIR points into the C: root so that the first-launch marker lands in the machine
            // folder, where the last assertion looks for it.
            Environment.SetEnvironmentVariable("WINDIR", _machine.Root("C:") + "Windows");
            _machine.Write("C:", "file.txt", "x");

            // Return codes seen here: 0 for success, 1 for a refused registration or bad usage,
            // and 2 for a clone refused while unregistered.
            Assert.Equal(1, Program.Run(new[] { "/register", "Jane Doe", "1234-5678", "0BADF00D" }));
            Assert.Null(Licensing.GetSCCKeyCustomerName());
            // The refused /sync clone must copy nothing and write no log file on the source.
            Assert.Equal(2, Program.Run(new[] { _machine.Root("C:"), _machine.Root("D:"), "/sync" }));

            Assert.False(File.Exists(_machine.Root("D:") + "file.txt"));
            Assert.False(File.Exists(_machine.Root("C:") + QuickClone.LogFileName));
            // With the colon, the marker is a file named Windows:... in the C: root, not a file
            // inside a Windows folder.
            Assert.True(File.Exists(_machine.Root("C:") + "Windows:sccFirstLaunchVersion119.txt"));
        }

        [Fact]
        public void UnskipTakesAPathOutOfTheSourceConfig()
        {
            SccSourceConfig config = new SccSourceConfig(_machine.Root("C:"));
            config.AddSkippedPath("\\Temp");
            config.AddSkippedPath("\\Users");
            config.Save();

            // /unskip takes the volume root and the path as stored, so only "\Temp" goes and
            // "\Users" stays.
            Assert.Equal(0, Program.Run(new[] { "/unskip", _machine.Root("C:"), "\\Temp" }));

            Assert.Equal(new[] { "\\Users" }, new SccSourceConfig(_machine.Root("C:")).GetSkippedPaths());
        }

        [Fact]
        public void UnknownArgumentsGiveTheUsage()
        {
            Assert.Equal(1, Program.Run(new string[0]));
            // Even with two valid volume roots, the unknown option /fast makes Run return the
            // usage code 1.
            Assert.Equal(1, Program.Run(new[] { _machine.Root("C:"), _machine.Root("D:"), "/fast" }));
        }

        [Fact]
        [Trait("Display", "Xvfb")]
        public void SkipAddsThePathChosenInTheBrowser()
        {
            _machine.Write("C:", "Users/Bob/notes.txt", "notes");
            // The Timer polls every 100 ms on the UI thread while the browser is shown. Once the
            // tree has a selected node, it stops and presses the accept button.
            Timer timer = new Timer { Interval = 100 };
            timer.Tick += delegate
            {
                SCCFileSystemBrowser browser = Application.OpenForms.OfType<SCCFileSystemBrowser>().FirstOrDefault();
                TreeView tree = browser == null ? null : browser.Controls.OfType<TreeView>().Single();
                if (tree != null && tree.SelectedNode != null)
                {
                    timer.Stop();
                    ((Button)browser.AcceptButton).PerformClick();
                }
            };
            timer.Start();

            // The path is given without a leading backslash, but the stored skip path has one.
            Assert.Equal(0, Program.Run(new[] { "/skip", _machine.Root("C:"), "Users\\Bob" }));

            Assert.Equal(new[] { "\\Users\\Bob" }, new SccSourceConfig(_machine.Root("C:")).GetSkippedPaths());
        }

        [Fact]
        [Trait("Display", "Xvfb")]
        public void BrowserListsAFoldersEntriesWithoutTheConfigFiles()
        {
            _machine.Write("C:", "Users/Bob/notes.txt", "notes");
            _machine.Write("C:", "pagefile.sys", "x");
            _machine.Write("C:", SccSourceConfig.FileName, "x");
            // Both config files are created so the listing can be shown to leave them out while
            // pagefile.sys still appears.
            _machine.Write("C:", SccTargetConfig.FileName, "x");

            using (SCCFileSystemBrowser browser = new SCCFileSystemBrowser(_machine.Root("C:")))
            {
                TreeNode root = browser.Controls.OfType<TreeView>().Single().Nodes[0];
                // OrderBy uses the culture-sensitive comparer, which puts pagefile.sys before
                // Users; an ordinal sort would reverse them.
                Assert.Equal(new[] { "pagefile.sys", "Users" }, root.Nodes.Cast<TreeNode>().Select(n => n.Text).OrderBy(t => t));
            }
        }
    }
}
