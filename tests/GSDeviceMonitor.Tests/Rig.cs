/*
 * Rig gives each test its own temporary install folder, device folder and registry keys, and
 * points CYUSB_DEVICES at that device folder, so every USBDeviceList made afterwards sees only
 * this test's instruments. Tests plug and unplug instruments by writing and deleting files, run
 * passes or start trays through it, and read back the reported messages. The environment variable,
 * the registry and the port file are shared by the whole process, so test parallelization is
 * turned off, and Dispose kills and waits for the backends so that the next test can listen on the
 * same ports.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using CyUSB;
using GSDeviceMonitor;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GSDeviceMonitor.Tests
{
    /// <summary>
    /// One test's world: a backend install registered in the test registry, an empty folder of
    /// simulated devices, the port file's folder in the test home, and the messages shown.
    /// </summary>
    public sealed class Rig : IDisposable
    {
        public readonly string Install;
        public readonly string Devices;
        /// <summary>
        /// The same HOME-based path for every test, which is why the constructor deletes it.
        /// </summary>
        public readonly string PortFile = Environment.GetEnvironmentVariable("HOME") + "/Rendalor/DeviceMonitor/port.txt";
        public readonly List<string> Messages = new List<string>();
        /// <summary>
        /// Every controller made here or taken from a tray, so that Dispose can kill all their
        /// backends.
        /// </summary>
        private readonly List<GSDeviceController> controllers = new List<GSDeviceController>();
        private readonly List<GSTrayApplicationContext> trays = new List<GSTrayApplicationContext>();

        [DllImport("libc")]
        private static extern int symlink(string target, string link);

        public Rig(bool register = true)
        {
            // The tests write to Registry.LocalMachine and refuse to run without
            // MONO_REGISTRY_PATH set.
            Assert.True(Environment.GetEnvironmentVariable("MONO_REGISTRY_PATH") != null, "run the tests as the README says");
            // A new GUID keeps each Rig's folders apart from every other Rig's.
            string root = Path.Combine(Path.GetTempPath(), "gsdm-" + Guid.NewGuid().ToString("N"));
            Install = Path.Combine(root, "install");
            Devices = Path.Combine(root, "devices");
            Directory.CreateDirectory(Path.Combine(Install, "bin"));
            Directory.CreateDirectory(Devices);
            Directory.CreateDirectory(Path.GetDirectoryName(PortFile));
            File.Delete(PortFile);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "backendloader.exe"), Path.Combine(Install, "backendloader.exe"));
            // Non-empty images, so that DownloadFw accepts the firmware and an FPGA load has bytes
            // to send.
            File.WriteAllBytes(Path.Combine(Install, "bin", "deviceFirmware.img"), new byte[512]);
            File.WriteAllBytes(Path.Combine(Install, "bin", "fpgaConfig.bit"), new byte[4096]);
            // Makes a link named as the install path plus a backslash, which on Unix is an
            // ordinary file-name character, so that path also leads to the install folder; the
            // return value is ignored.
            symlink(Install, Install + "\\");
            // Set before any USBDeviceList is made, since each list reads the variable when it is
            // constructed.
            Environment.SetEnvironmentVariable("CYUSB_DEVICES", Devices);

            // false: no exception when the tree does not exist yet.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Rendalor", false);
            if (register)
            {
                RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Rendalor\DeviceMonitor");
                key.SetValue("MA24500A_InstallLocation", Install);
                key.SetValue("MS2760A_InstallLocation", Install);
            }
        }

        /// <summary>
        /// Plugs in a simulated instrument.
        /// </summary>
        public string Plug(string name, string pid, string model, string serial, params string[] more)
        {
            string path = Path.Combine(Devices, name);
            // Every simulated instrument gets vid 0B5B; extra lines such as loadedpid=FF86 or
            // fpga=1 follow the four fixed ones.
            File.WriteAllLines(path, new[] { "vid=0B5B", "pid=" + pid, "model=" + model, "serial=" + serial }.Concat(more));
            return path;
        }

        /// <summary>
        /// A controller as GSTrayApplicationContext makes it, with its messages kept here.
        /// </summary>
        public GSDeviceController Controller()
        {
            // Messages.Add is the sink, so Messages holds the messages in the order they were
            // reported.
            GSDeviceController controller = new GSDeviceController(Messages.Add);
            controllers.Add(controller);
            return controller;
        }

        /// <summary>
        /// The tray as Program.Main starts it.
        /// </summary>
        public GSTrayApplicationContext Tray()
        {
            GSTrayApplicationContext tray = new GSTrayApplicationContext();
            trays.Add(tray);
            // The tray's controller is a private field, so reflection fetches it for Dispose.
            controllers.Add(Field<GSDeviceController>(tray, "deviceController"));
            return tray;
        }

        /// <summary>
        /// One pass over the attached devices, as an attach or remove event starts it.
        /// </summary>
        public static void Pass(GSDeviceController controller)
        {
            // A new list each pass reads the device files at construction; with no handler added,
            // it starts no timer.
            USBDeviceList usbDevices = new USBDeviceList(CyConst.DEVICES_CYUSB);
            controller.SetupDevices(ref usbDevices);
        }

        public static T Field<T>(object owner, string name)
        {
            // Searches only the owner's runtime type; for a wrong name GetField returns null and
            // GetValue then throws.
            return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
        }

        public void Dispose()
        {
            foreach (GSDeviceController controller in controllers)
            {
                // Waiting after the kill frees each backend's port for the next test; entries
                // already dropped, as after an unplug, are not waited on here.
                controller.KillAllProcesses();
                foreach (DeviceInfo info in controller.devices.Values)
                {
                    info.Backend.WaitForExit();
                }
            }
            foreach (GSTrayApplicationContext tray in trays)
            {
                tray.Dispose();
            }
        }
    }
}
