/*
 * Each test builds a fresh Rig, plugs simulated instruments by writing device files, and drives a
 * GSDeviceController with Rig.Pass, which hands it a new USBDeviceList just as an attach or remove
 * would. Assertions then read the messages the controller reported, its devices table, the backend
 * processes it started and the device files that the simulated firmware rewrote. Some tests keep
 * one controller across passes to check what it carries from pass to pass; others make a new
 * controller for each pass, so each pass starts with an empty devices table.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using GSDeviceMonitor;
using Microsoft.Win32;
using Xunit;

namespace GSDeviceMonitor.Tests
{
    /// <summary>
    /// The device jobs and their rules, through GSDeviceController as GSTrayApplicationContext
    /// joins it: a new USBDeviceList handed to SetupDevices on every attach and remove.
    /// </summary>
    public class ControllerTests
    {
        [Fact]
        public void FirmwareLoadBringsTheInstrumentBackAsLoaded()
        {
            using (Rig rig = new Rig())
            {
                // Bootloader mode is pid FF85 plus loadedpid=FF86; a successful DownloadFw
                // rewrites the file so that pid becomes FF86 and loadedpid is gone, which the last
                // assertion checks.
                string ma = rig.Plug("ma", "FF85", "MA24500A", "S1", "loadedpid=FF86");

                Rig.Pass(rig.Controller());

                Assert.Equal(new[] { "Loading MA24500A firmware..." }, rig.Messages);
                Assert.Contains("pid=FF86", File.ReadAllLines(ma));
            }
        }

        [Fact]
        public void BringUpStartsOneCheckedBackend()
        {
            using (Rig rig = new Rig())
            {
                // PID FF86 without loadedpid is an instrument already running firmware, so no
                // firmware message is expected.
                rig.Plug("ma", "FF86", "MA24500A", "S1");
                GSDeviceController controller = rig.Controller();

                Rig.Pass(controller);

                DeviceInfo info = controller.devices.Values.Single();
                Assert.Equal(new[] { "MA24500A", "S1", "59001" }, new[] { info.Model, info.Serial, info.Port });
                // -c is present because the Rig stores no RestoreLastUseSettings value; the tray
                // tests show it disappears when that setting is on.
                Assert.Equal("--enable-gui-connection -m=\"MA24500A\" -c -p 59001", info.Backend.StartInfo.Arguments);
                // The copied backendloader.exe keeps listening until it is killed, so HasExited
                // stays false.
                Assert.False(info.Backend.HasExited);
                Assert.Equal(new[] { "Initializing MA24500A Power Master...", "MA24500A Power Master is ready" }, rig.Messages);
            }
        }

        [Fact]
        public void UnplugKillsTheBackendAndDropsTheEntry()
        {
            using (Rig rig = new Rig())
            {
                string ma = rig.Plug("ma", "FF86", "MA24500A", "S1");
                GSDeviceController controller = rig.Controller();
                Rig.Pass(controller);
                Process backend = controller.devices.Values.Single().Backend;

                // Deleting the file unplugs the instrument: ReadState gets an IOException for the
                // missing file and Scan leaves it out of the next list.
                File.Delete(ma);
                Rig.Pass(controller);

                // Waits up to five seconds, since the killed process need not have exited yet.
                Assert.True(backend.WaitForExit(5000));
                Assert.Empty(controller.devices);
                Assert.Equal("MA24500A Power Master disconnected", rig.Messages.Last());
            }
        }

        [Fact]
        public void InstallLookupFallsBackToPowerXpertAndNeedsAllFiles()
        {
            // register: false leaves no install key at all, so the first pass finds no install
            // folder.
            using (Rig rig = new Rig(register: false))
            {
                string ma = rig.Plug("ma", "FF85", "MA24500A", "S1", "loadedpid=FF86");
                Rig.Pass(rig.Controller());
                Assert.Equal(new[] { "Unable to locate backend software installation directory", "MA24500A backend software not installed" }, rig.Messages);

                // The location is now given only under the second key; a new controller is
                // expected to find it there and load firmware.
                Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Rendalor\PowerXpert").SetValue("MA24500A_InstallLocation", rig.Install);
                rig.Messages.Clear();
                Rig.Pass(rig.Controller());
                Assert.Equal(new[] { "Loading MA24500A firmware..." }, rig.Messages);

                // That firmware load rewrote the file to pid FF86, so this pass sees an instrument
                // in firmware mode, and one missing FPGA file is expected to count as software not
                // installed.
                File.Delete(Path.Combine(rig.Install, "bin", "fpgaConfig.bit"));
                rig.Messages.Clear();
                Rig.Pass(rig.Controller());
                Assert.Equal(new[] { "MA24500A backend software not installed" }, rig.Messages);
            }
        }

        [Fact]
        public void FailedLoadsAreReportedAndConfiguredFpgaIsNotSentAgain()
        {
            using (Rig rig = new Rig())
            {
                // Empty images make both loads fail: DownloadFw refuses a zero-length file, and an
                // FPGA image announced as 0 bytes through 0xB2 never makes the bulk endpoint write
                // fpga=1, so the status read returns 0.
                File.WriteAllBytes(Path.Combine(rig.Install, "bin", "deviceFirmware.img"), new byte[0]);
                File.WriteAllBytes(Path.Combine(rig.Install, "bin", "fpgaConfig.bit"), new byte[0]);
                // One controller serves the whole test, so each pass starts with what earlier
                // passes left in it.
                GSDeviceController controller = rig.Controller();
                string boot = rig.Plug("boot", "FF85", "MA24500A", "S1", "loadedpid=FF86");
                Rig.Pass(controller);
                Assert.Equal(new[] { "Loading MA24500A firmware...", "Failed to load MA24500A firmware" }, rig.Messages);

                File.Delete(boot);
                string ma = rig.Plug("ma", "FF86", "MA24500A", "S2");
                rig.Messages.Clear();
                Rig.Pass(controller);
                // Only the failure is expected here, with no firmware message, because pid FF86
                // already marks the instrument as running firmware.
                Assert.Equal(new[] { "Failed to load MA24500A firmware" }, rig.Messages);

                // Unplugged while the FPGA status is polled: that failed read must not spoil later reads.
                Thread pass = new Thread(() => Rig.Pass(controller));
                pass.Start();
                // The one-second pause lets the pass reach the FPGA status polling before the file
                // is deleted; the control endpoint then answers with len 0 and false.
                Thread.Sleep(1000);
                File.Delete(ma);
                pass.Join();

                // Replugged with fpga=1 already stored, the 0xB1 read returns 1, so ready is
                // expected even though the FPGA image on disk is empty.
                rig.Plug("ma", "FF86", "MA24500A", "S2", "fpga=1");
                rig.Messages.Clear();
                Rig.Pass(controller);
                Assert.Equal("MA24500A Power Master is ready", rig.Messages.Last());
            }
        }

        [Fact]
        public void UnrecognizedModelIsReported()
        {
            using (Rig rig = new Rig())
            {
                // XY1234 is a model the controller does not know; a message and no devices entry
                // are expected.
                rig.Plug("xy", "FF86", "XY1234", "S1");
                GSDeviceController controller = rig.Controller();

                Rig.Pass(controller);

                Assert.Equal(new[] { "Model number not recognized: XY1234" }, rig.Messages);
                Assert.Empty(controller.devices);
            }
        }

        [Theory]
        [InlineData(null, "59001")]
        [InlineData("59123", "59123")]
        [InlineData("65535", "59001")]
        public void ScpiPortComesFromPortFile(string content, string port)
        {
            using (Rig rig = new Rig())
            {
                // null means no port file; the Rig constructor already deleted any file left by an
                // earlier test.
                if (content != null)
                {
                    File.WriteAllText(rig.PortFile, content);
                }
                rig.Plug("ma", "FF86", "MA24500A", "S1");
                GSDeviceController controller = rig.Controller();

                Rig.Pass(controller);

                Assert.EndsWith(" -p " + port, controller.devices.Values.Single().Backend.StartInfo.Arguments);
                Assert.Equal("MA24500A Power Master is ready", rig.Messages.Last());
                // With no file, the default 59001 is written back; a given value, even the
                // rejected 65535, is left untouched.
                Assert.Equal(content ?? "59001", File.ReadAllText(rig.PortFile));
            }
        }

        [Fact]
        public void EachBackendGetsItsOwnPortAndEachKindOneConnectMessage()
        {
            using (Rig rig = new Rig())
            {
                // Scan reads paths in ordinal order (ma1, ma2, ms), which is the order of the
                // expected ports 59001, 59002 and 59003.
                rig.Plug("ma1", "FF86", "MA24500A", "S1");
                rig.Plug("ma2", "FF86", "MA24500A", "S2");
                rig.Plug("ms", "FF86", "MS2760A", "S3");
                GSDeviceController controller = rig.Controller();

                Rig.Pass(controller);

                Assert.Equal(1, rig.Messages.Count(m => m == "MA24500A Power Master is ready"));
                Assert.Equal(1, rig.Messages.Count(m => m == "MS2760A Spectrum Master is ready"));
                Assert.Equal(new[] { "59001", "59002", "59003" }, controller.devices.Values.Select(d => d.Port));
                // Each backend must still be running after 500 ms; one that exited, for example
                // with code 1 because it could not listen on its port, fails the test.
                Assert.DoesNotContain(controller.devices.Values, d => d.Backend.WaitForExit(500));
            }
        }
    }
}
