// Stand-in for the device and endpoint classes of Cypress's CyUSB.dll, a Windows driver library
// that can't be had here. Each device is simulated by its file in the CYUSB_DEVICES folder, and the
// vendor requests are carried out as the instruments' firmware does; the FPGA state ("fpga=1") is
// kept in that file, because the program makes new device objects on every attach and remove.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace CyUSB
{
    public enum FX3_FWDWNLOAD_ERROR_CODE
    {
        SUCCESS = 0,
        FAILED
    }

    public enum FX3_FWDWNLOAD_MEDIA_TYPE
    {
        RAM = 1
    }

    /// <summary>
    /// A simulated USB device, read from its file when the device list is made.
    /// </summary>
    public class CyUSBDevice
    {
        internal readonly string path;
        internal long fpgaAnnounced;
        internal long fpgaReceived;
        private readonly CyUSBEndPoint inEndPt;

        internal CyUSBDevice(string path)
        {
            this.path = path;
            Dictionary<string, string> state = ReadState(path);
            VendorID = ushort.Parse(state["vid"], NumberStyles.HexNumber);
            ProductID = ushort.Parse(state["pid"], NumberStyles.HexNumber);
            ControlEndPt = new CyControlEndPoint(this);
            BulkOutEndPt = new CyBulkEndPoint(this);
            inEndPt = new CyUSBEndPoint(this);
        }

        public ushort VendorID { get; private set; }

        public ushort ProductID { get; private set; }

        public CyControlEndPoint ControlEndPt { get; private set; }

        public CyBulkEndPoint BulkOutEndPt { get; private set; }

        /// <summary>
        /// The simulated instruments have one IN endpoint, 0x83.
        /// </summary>
        public CyUSBEndPoint EndPointOf(byte address)
        {
            return address == 0x83 ? inEndPt : null;
        }

        /// <summary>
        /// The key=value lines of a device file; null if it is gone or has no valid hex vid and pid.
        /// </summary>
        internal static Dictionary<string, string> ReadState(string path)
        {
            Dictionary<string, string> state = new Dictionary<string, string>();
            try
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        state[line.Substring(0, eq).Trim().ToLowerInvariant()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            catch (IOException)
            {
                return null;
            }
            ushort id;
            bool valid = new[] { "vid", "pid" }.All(k => state.ContainsKey(k) && ushort.TryParse(state[k], NumberStyles.HexNumber, null, out id));
            return valid ? state : null;
        }

        /// <summary>
        /// The device's current state; null once it is unplugged.
        /// </summary>
        internal Dictionary<string, string> State()
        {
            return ReadState(path);
        }

        internal void Save(Dictionary<string, string> state)
        {
            File.WriteAllLines(path, state.Select(kv => kv.Key + "=" + kv.Value));
        }
    }

    /// <summary>
    /// A simulated FX3 controller.
    /// </summary>
    public class CyFX3Device : CyUSBDevice
    {
        internal CyFX3Device(string path) : base(path)
        {
        }

        public bool IsBootLoaderRunning()
        {
            Dictionary<string, string> state = State();
            return state != null && state.ContainsKey("loadedpid");
        }

        /// <summary>
        /// Reads the image into the bootloader, then re-enumerates: the device file goes away and
        /// comes back with the firmware's PID.
        /// </summary>
        public FX3_FWDWNLOAD_ERROR_CODE DownloadFw(string fileName, FX3_FWDWNLOAD_MEDIA_TYPE media)
        {
            Dictionary<string, string> state = State();
            try
            {
                if (state == null || !state.ContainsKey("loadedpid") || File.ReadAllBytes(fileName).Length == 0)
                {
                    return FX3_FWDWNLOAD_ERROR_CODE.FAILED;
                }
            }
            catch (IOException)
            {
                return FX3_FWDWNLOAD_ERROR_CODE.FAILED;
            }
            state["pid"] = state["loadedpid"];
            state.Remove("loadedpid");
            File.Delete(path);
            Save(state);
            return FX3_FWDWNLOAD_ERROR_CODE.SUCCESS;
        }
    }

    /// <summary>
    /// An endpoint of a simulated device; as the IN endpoint its transfers succeed while the device
    /// is attached.
    /// </summary>
    public class CyUSBEndPoint
    {
        protected readonly CyUSBDevice device;

        internal CyUSBEndPoint(CyUSBDevice device)
        {
            this.device = device;
        }

        public int XferSize { get; set; }

        public virtual bool XferData(ref byte[] buf, ref int len)
        {
            return device.State() != null;
        }
    }

    /// <summary>
    /// Takes the FPGA image that the 0xB2 request announced; the FPGA is configured once all of
    /// its bytes have arrived.
    /// </summary>
    public class CyBulkEndPoint : CyUSBEndPoint
    {
        internal CyBulkEndPoint(CyUSBDevice device) : base(device)
        {
        }

        public override bool XferData(ref byte[] buf, ref int len)
        {
            Dictionary<string, string> state = device.State();
            if (state == null)
            {
                return false;
            }
            device.fpgaReceived += len;
            if (device.fpgaAnnounced > 0 && device.fpgaReceived >= device.fpgaAnnounced)
            {
                state["fpga"] = "1";
                device.Save(state);
            }
            return true;
        }
    }

    /// <summary>
    /// Carries out the instruments' vendor requests: 0xBB reads the EEPROM, 0xB1 the FPGA status,
    /// 0xB2 announces the FPGA image length and 0xE0 resets the device.
    /// </summary>
    public class CyControlEndPoint : CyUSBEndPoint
    {
        public byte Target;
        public byte ReqType;
        public byte Direction;
        public byte ReqCode;
        public ushort Value;
        public ushort Index;

        internal CyControlEndPoint(CyUSBDevice device) : base(device)
        {
        }

        public override bool XferData(ref byte[] buf, ref int len)
        {
            Dictionary<string, string> state = device.State();
            if (state == null)
            {
                // Unplugged: nothing is transferred.
                len = 0;
                return false;
            }
            switch (ReqCode)
            {
                case 0xBB when Direction == 0x80:
                    byte[] eeprom = Eeprom(state);
                    if (Index + len > eeprom.Length)
                    {
                        return false;
                    }
                    Array.Copy(eeprom, Index, buf, 0, len);
                    return true;
                case 0xB1 when Direction == 0x80:
                    // The status is one byte, sent when the request has room for it.
                    len = Math.Min(len, 1);
                    if (len == 1)
                    {
                        buf[0] = (byte)(state.ContainsKey("fpga") && state["fpga"] == "1" ? 1 : 0);
                    }
                    return true;
                case 0xB2 when Direction == 0x00:
                    device.fpgaAnnounced = BitConverter.ToUInt32(buf, 0);
                    device.fpgaReceived = 0;
                    return true;
                case 0xE0 when Direction == 0x00:
                    state.Remove("fpga");
                    device.Save(state);
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// 64 bytes: the model at 10, each byte XOR 0x0F, and the extended serial at 42, both 16
        /// bytes padded with spaces.
        /// </summary>
        private static byte[] Eeprom(Dictionary<string, string> state)
        {
            byte[] eeprom = Enumerable.Repeat((byte)0xFF, 64).ToArray();
            byte[] model = Field(state, "model");
            byte[] serial = Field(state, "serial");
            for (int i = 0; i < 16; i++)
            {
                eeprom[10 + i] = (byte)(model[i] ^ 0x0F);
                eeprom[42 + i] = serial[i];
            }
            return eeprom;
        }

        private static byte[] Field(Dictionary<string, string> state, string key)
        {
            string value = state.ContainsKey(key) ? state[key] : "";
            return Encoding.ASCII.GetBytes(value.PadRight(16).Substring(0, 16));
        }
    }
}
