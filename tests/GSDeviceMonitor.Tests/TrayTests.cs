/*
 * The tests start a full GSTrayApplicationContext through Rig.Tray and reach its private notify
 * icon, menu, detail form and controller by reflection. Menu clicks are driven with PerformClick.
 * The device list's Windows Forms timer only ticks while messages are pumped, which WaitForNodes
 * does with Application.DoEvents. Registry values written before a tray starts decide the Restore
 * Settings check mark and whether backends get -c.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using GSDeviceMonitor;
using Microsoft.Win32;
using Xunit;

namespace GSDeviceMonitor.Tests
{
    /// <summary>
    /// The tray jobs, through GSTrayApplicationContext as Program.Main starts it.
    /// </summary>
    public class TrayTests
    {
        /// <summary>
        /// Items 1 and 3 are not ToolStripMenuItems, so the three menu entries sit at indexes 0, 2
        /// and 4.
        /// </summary>
        private static ToolStripItemCollection Menu(GSTrayApplicationContext tray)
        {
            return Rig.Field<NotifyIcon>(tray, "trayApp").ContextMenuStrip.Items;
        }

        private static DeviceInfo[] Devices(GSTrayApplicationContext tray)
        {
            return Rig.Field<GSDeviceController>(tray, "deviceController").devices.Values.ToArray();
        }

        /// <summary>
        /// Pumps messages every 20 ms so that the list's 250 ms timer can raise attach and remove
        /// events; after ten seconds it gives up without failing and leaves that to the next
        /// assertion.
        /// </summary>
        private static void WaitForNodes(TreeView tree, int count)
        {
            Stopwatch waited = Stopwatch.StartNew();
            while (tree.Nodes.Count != count && waited.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
        }

        [Fact]
        public void StartShowsMenuCheckedFromRegistryAndBringsUpAttachedInstruments()
        {
            using (Rig rig = new Rig())
            {
                // A DWORD 1 should give a checked Restore Settings item and backends started
                // without -c.
                Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Rendalor\DeviceMonitor", true).SetValue("RestoreLastUseSettings", 1, RegistryValueKind.DWord);
                rig.Plug("ms", "FF86", "MS2760A", "S2");

                GSTrayApplicationContext tray = rig.Tray();

                Assert.Equal(new[] { "Show &Details", "&Restore Settings", "&Exit" }, Menu(tray).OfType<ToolStripMenuItem>().Select(i => i.Text));
                Assert.True(((ToolStripMenuItem)Menu(tray)[2]).Checked);
                // The ready message of the one instrument is expected as the balloon text.
                Assert.Equal("MS2760A Spectrum Master is ready", Rig.Field<NotifyIcon>(tray, "trayApp").BalloonTipText);
                Assert.DoesNotContain(" -c", Devices(tray).Single().Backend.StartInfo.Arguments);
            }
        }

        [Fact]
        public void ShowDetailsListsEachInstrumentAndIsRebuiltOnRemove()
        {
            using (Rig rig = new Rig())
            {
                string ma = rig.Plug("ma", "FF86", "MA24500A", "S1");
                rig.Plug("ms", "FF86", "MS2760A", "S2");
                GSTrayApplicationContext tray = rig.Tray();

                // Show Details opens the detail form, whose tree has one node per instrument with
                // five child lines each.
                Menu(tray)[0].PerformClick();

                TreeView tree = Rig.Field<TreeView>(Rig.Field<DetailForm>(tray, "detailForm"), "treeView1");
                Assert.Equal(new[] { "MA24500A Power Master", "MS2760A Spectrum Master" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));
                // The backend line carries the process id, so the expected text is built from the
                // running process.
                string backend = "Backend: " + Devices(tray)[0].Backend.Id;
                Assert.Equal(new[] { "Model: MA24500A", "Serial Num: S1", "VID_0B5B PID_FF86", backend, "SCPI Port: 59001" }, tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text));

                // No Pass here: the removal reaches the tree only through the tray's own
                // device-list timer.
                File.Delete(ma);
                WaitForNodes(tree, 1);
                Assert.Equal(new[] { "MS2760A Spectrum Master" }, tree.Nodes.Cast<TreeNode>().Select(n => n.Text));

                // The list that replaced the first one reports the next attach.
                rig.Plug("ma", "FF86", "MA24500A", "S1");
                WaitForNodes(tree, 2);
                // WaitForNodes does not fail on timeout, so the count is asserted after it.
                Assert.Equal(2, tree.Nodes.Count);
            }
        }

        [Fact]
        public void RestoreSettingsClickIsStoredAndDecidesMinusCAtNextStart()
        {
            using (Rig rig = new Rig())
            {
                ToolStripMenuItem item = (ToolStripMenuItem)Menu(rig.Tray())[2];
                Assert.True(item.Checked);

                // The click clears the check and stores the string "False", not a DWORD.
                item.PerformClick();

                Assert.False(item.Checked);
                Assert.Equal("False", Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Rendalor\DeviceMonitor").GetValue("RestoreLastUseSettings"));
                rig.Plug("ms", "FF86", "MS2760A", "S2");
                // A second tray reads that value at start: the item is unchecked and the backend
                // gets -c.
                GSTrayApplicationContext next = rig.Tray();
                Assert.False(((ToolStripMenuItem)Menu(next)[2]).Checked);
                Assert.Contains(" -c", Devices(next).Single().Backend.StartInfo.Arguments);
            }
        }

        [Fact]
        public void ExitKillsBackendsClosesDetailsAndHidesIcon()
        {
            using (Rig rig = new Rig())
            {
                rig.Plug("ma", "FF86", "MA24500A", "S1");
                GSTrayApplicationContext tray = rig.Tray();
                // ThreadExit is raised when the context ends its message loop, so ended shows that
                // Exit ended the context.
                bool ended = false;
                tray.ThreadExit += (sender, e) => ended = true;
                Menu(tray)[0].PerformClick();
                Process backend = Devices(tray).Single().Backend;

                // Item 4 is Exit.
                Menu(tray)[4].PerformClick();

                Assert.True(backend.WaitForExit(5000));
                Assert.Null(Rig.Field<DetailForm>(tray, "detailForm"));
                Assert.False(Rig.Field<NotifyIcon>(tray, "trayApp").Visible);
                Assert.True(ended);
            }
        }

        [Fact]
        public void LeftClickOpensTheMenu()
        {
            using (Rig rig = new Rig())
            {
                GSTrayApplicationContext tray = rig.Tray();
                NotifyIcon icon = Rig.Field<NotifyIcon>(tray, "trayApp");
                Assert.Equal("LorviRio", icon.Text);

                // The mouse-up handler is private, so it is invoked by reflection with a
                // left-button event.
                MethodInfo mouseUp = typeof(GSTrayApplicationContext).GetMethod("trayApp_MouseUp", BindingFlags.Instance | BindingFlags.NonPublic);
                mouseUp.Invoke(tray, new object[] { icon, new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) });

                Assert.True(icon.ContextMenuStrip.Visible);
                // Closes the menu so it does not stay open after the test.
                icon.ContextMenuStrip.Close();
            }
        }
    }
}
