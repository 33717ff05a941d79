// Stand-in for the device list of Cypress's CyUSB.dll, a Windows driver library that can't be had
// here. The attached devices are simulated: one plain-text file of key=value lines a device
// (vid, pid, model, serial, and loadedpid while in bootloader mode) in the folder named by the
// environment variable CYUSB_DEVICES.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace CyUSB
{
    /// <summary>
    /// Device class masks for USBDeviceList.
    /// </summary>
    public static class CyConst
    {
        public const byte DEVICES_CYUSB = 0x01;
    }

    /// <summary>
    /// The devices in the CYUSB_DEVICES folder when the list was made. Once a handler is added, a
    /// timer on the UI thread compares that folder at each tick and raises DeviceRemoved and
    /// DeviceAttached, as the device-change window messages do for the real list.
    /// </summary>
    public class USBDeviceList : IDisposable
    {
        private readonly string folder = Environment.GetEnvironmentVariable("CYUSB_DEVICES");
        private readonly List<CyUSBDevice> devices;
        private Dictionary<string, string> known;
        private Timer timer;
        private EventHandler attached;
        private EventHandler removed;

        public USBDeviceList(byte deviceMask)
        {
            known = Scan();
            devices = known.Keys.Select(path => (CyUSBDevice)new CyFX3Device(path)).ToList();
        }

        public int Count
        {
            get { return devices.Count; }
        }

        public CyUSBDevice this[int index]
        {
            get { return devices[index]; }
        }

        public event EventHandler DeviceAttached
        {
            add { attached += value; Watch(); }
            remove { attached -= value; }
        }

        public event EventHandler DeviceRemoved
        {
            add { removed += value; Watch(); }
            remove { removed -= value; }
        }

        /// <summary>
        /// Stops watching: a disposed list raises no more events.
        /// </summary>
        public void Dispose()
        {
            attached = null;
            removed = null;
            if (timer != null)
            {
                timer.Dispose();
            }
        }

        private void Watch()
        {
            if (timer == null)
            {
                timer = new Timer { Interval = 250 };
                timer.Tick += Timer_Tick;
                timer.Start();
            }
        }

        /// <summary>
        /// A device whose file is gone, or whose VID or PID changed (re-enumeration), is removed;
        /// a new file, or the changed one, is attached.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            Dictionary<string, string> before = known;
            known = Scan();
            foreach (string path in before.Keys.Where(p => !known.ContainsKey(p) || known[p] != before[p]).ToList())
            {
                if (removed != null) removed(this, EventArgs.Empty);
            }
            foreach (string path in known.Keys.Where(p => !before.ContainsKey(p) || before[p] != known[p]).ToList())
            {
                if (attached != null) attached(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Device file path to "VID:PID" for every readable device file in the folder.
        /// </summary>
        private Dictionary<string, string> Scan()
        {
            Dictionary<string, string> found = new Dictionary<string, string>();
            if (!string.IsNullOrEmpty(folder) && Directory.Exists(folder))
            {
                foreach (string path in Directory.GetFiles(folder).OrderBy(p => p, StringComparer.Ordinal))
                {
                    Dictionary<string, string> state = CyUSBDevice.ReadState(path);
                    if (state != null)
                    {
                        found[path] = state["vid"] + ":" + state["pid"];
                    }
                }
            }
            return found;
        }
    }
}
