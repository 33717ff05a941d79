using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Threading;
using System.Diagnostics;
using CyUSB;
using Microsoft.Win32;

namespace GSDeviceMonitor
{
    /// <summary>
    /// holds info about a discovered device
    /// </summary>
    public class DeviceInfo
    {
        public Process Backend; // Process object representing the backend instance handling this device
        public string VID = ""; // USB Vendor ID
        public string PID = ""; // USB Product ID
        public string Model = ""; // Device Model number
        public string Serial = ""; // Device serial number
        public string Port = "59001"; // SCPI port assigned to this device
    }


    /// <summary>
    /// GrayskullDeviceController
    /// Discovers and initiailizes connected GrayskullDevice Instruments.
    /// </summary>
    public sealed class GSDeviceController
    {

        /// <summary>
        /// Vendor request codes sent as the control request code. They must match what the device
        /// firmware handles.
        /// </summary>
        private const byte vendorReqCodeReadEprom = 0xBB;
        private const byte vendorReqCodeProgramFPGA = 0xB2;
        private const byte vendorReqCodeGetFPGAProgramStatus = 0xB1;
        private const byte vendorReqCodeReset = 0xE0;
        /// <summary>
        /// The model and serial fields are 16 bytes each, which is also the 16-byte spacing of the
        /// EpromAddress offsets (10, 26, 42).
        /// </summary>
        private const int serialAndModelNumberLength = 16;

        /// <summary>
        /// Text file in the user's Documents folder holding only the SCPI port number.
        /// CreateBackendProcess creates it with the default if it is missing.
        /// </summary>
        private string ScpiPortConfigFile = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + "\\Rendalor\\DeviceMonitor\\port.txt";
        private int ScpiPort = 59001;

        private bool recallLastUse = true;
        /// <summary>
        /// Opened writable under HKLM. It is null when the key is absent, and the constructor then
        /// tries the 32-bit registry view.
        /// </summary>
        private RegistryKey registryKeyDeviceMon = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Rendalor\DeviceMonitor", true);

        /// <summary>
        /// The delegate function to display a popup message in UI
        /// </summary>
        /// <param name="msg"></param>
        public delegate void DisplayMessageFunction(String msg);

        /// <summary>
        /// Specifies the memory locations to read from for model/serial number
        /// </summary>
        private enum EpromAddress
        {
            MemoryMapVersionNumber = 8,
            ModelNumber = 10,
            IntSerialNumber = 26,
            ExtSerialNumber = 42
        }

        /// <summary>
        /// FPGA programming status
        /// </summary>
        private enum FpgaStatus
        {
            Programmed = 0,
            AlreadyProgrammed = 1,
            Error = 2
        }

        /// <summary>
        /// Deployment path for the MA24500A
        /// </summary>
        public String DeployPathForGrayskull { get; set; }

        /// <summary>
        /// The deployment path for the MS276XA
        /// </summary>
        public String DeployPathForJacuzzi { get; set; }

        private bool softwareInstalled; // flags when the software is correctly installed

        /// <summary>
        /// Keyed by buildDeviceKey. Holds only devices whose backend process actually started.
        /// </summary>
        private Dictionary<string, DeviceInfo> _devices; // Dictionary of connected devices
        public Dictionary<string,DeviceInfo> devices { get { return _devices; } internal set { _devices = value; } }
        
        private int jacuzziDeviceCount; // number of MS276XA devices connected
        private int grayskullDeviceCount; // number of MA24500A devices connected

        private DisplayMessageFunction display;

        private String jacuzziModelNum = "";

        private String BackendFile { get; set; } // file name of the backend exe
        private String FirmwareFile { get; set; } // file name of the .img firmware
        private String FpgaFile { get; set; } // file name of the .bit Fpga programming

        /// <summary>
        /// Compared with ToString("X4") output, which is upper-case hex padded to four digits. For
        /// example, 0x0B5B gives "0B5B".
        /// </summary>
        private string rendalorVID = "0B5B"; // USB VID of FX3 for both instruments
        private string GrayskullBootloaderPID = "FF85"; // USB code indicating FX3 is waiting for firmware image on the MA24500A
        private string JacuzziBootloaderPID = "FF87"; // USB code indicating FX3 is waiting for firmware image on the MS276XA
        private string loadedDevicePID = "FF86"; // USB code for both when firmware has been flashed
        private int lengthOfGetFPGAProgramStatus = 16; // length of the expected response back from the FPGA
        private string missingRegistryKeyMsg = "Unable to locate backend software installation directory"; // message displayed if neither the MA24500A nor MS276XA backend software is installed
        private string missingJacuzziInstallMsg = "MS276XA backend software not installed"; // message displayed if the MS276XA backend software is not installed
        private string missingGrayskullInstallMsg = "MA24500A backend software not installed"; // message displayed if the MA24500A backend software is not installed
        private string unexpectedModelNumberErrorMsg = "Model number not recognized: "; // message displayed if the model number is something other than MA24500A or MS276XA
        private string programmingGrayskullMsg = "Loading MA24500A firmware..."; // message displayed when loading firmware to MA24500A
        private string programmingJacuzziMsg = "Loading MS276XA firmware..."; // message displayed when loading firmware to MS276XA
        private string programmingGrayskullErrorMsg = "Failed to load MA24500A firmware"; // message displayed if firmware could not be loaded onto MA24500A
        private string programmingJacuzziErrorMsg = "Failed to load MS276XA firmware"; // message displayed if firmware could not be loaded onto MS276XA
        private string grayskullDisconnectMsg = "MA24500A Power Master disconnected"; // message displayed when MA24500A disconnects
        private string jacuzziDisconnectMsg = "MS276XA Spectrum Master disconnected"; // message displayed when MS276XA disconnects
        private string grayskullConnectMsg = "MA24500A Power Master is ready"; // message displayed when the MA24500A is connected and ready
        private string jacuzziConnectMsg = "MS276XA Spectrum Master is ready"; // message displayed when the MS276XA is connected and ready
        private string initializingGrayskullMsg = "Initializing MA24500A Power Master...";// message displayed notifying that initialization of MA24500A is being attempted
        private string initializingJacuzziMsg = "Initializing MS276XA Spectrum Master..."; // message displayed notifying that initialization of MS276XA is being attempted
        private string initFailGrayskullMsg = "Initialize MA24500A Power Master failed"; // message displayed when initialization of MA24500A failed
        private string initFailJacuzziMsg = "Initialize MS276XA Spectrum Master failed"; // message displayed when initialization of the MS276XA failed
        private string jacuzziBackendStartFailMsg = "MS276XA backend software failed to start"; // message displayed when MS276XA backends could not be created
        private string grayskullBackendStartFailMsg = "MA24500A backend software failed to start"; // message displayed when MA24500A backends could not be created

        /// <summary>
        /// The setter writes the registry at once. The value is read only when a backend is
        /// started, where it decides whether Jacuzzi models get "-c".
        /// </summary>
        public bool RecallLastUse
        {
            get { return recallLastUse; }
            set
            {
                recallLastUse = value;
                if (registryKeyDeviceMon != null)
                {
                    registryKeyDeviceMon.SetValue("RestoreLastUseSettings", recallLastUse);
                }
            }
        }

        /// <summary>
        /// Install paths are looked up in order: the monitor's own key, its 32-bit view, then the
        /// separate Grayskull-only key. Empty strings mean not found.
        /// </summary>
        public GSDeviceController(DisplayMessageFunction display)
        {
            this.display = display;

            devices = new Dictionary<string, DeviceInfo>();

            DeployPathForGrayskull = "";
            DeployPathForJacuzzi = "";

            BackendFile = "backendloader.exe";
            FirmwareFile = "bin\\deviceFirmware.img";
            FpgaFile = "bin\\fpgaConfig.bit";

            // Checks registry for path to the instrument backends
            if (registryKeyDeviceMon == null)
            {
                registryKeyDeviceMon = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Rendalor\DeviceMonitor", true);
            }
            if (registryKeyDeviceMon != null)
            {
                // Checks for MA24500A path
                var valueGrayskull = registryKeyDeviceMon.GetValue("MA24500A_InstallLocation");
                if (valueGrayskull != null)
                {
                    // Paths are later joined with plain string concatenation, so the trailing
                    // backslash is needed.
                    DeployPathForGrayskull = valueGrayskull.ToString() + "\\";
                }
                // Checks for MS276XA path
                var valueJacuzzi = registryKeyDeviceMon.GetValue("MS2760A_InstallLocation");
                if (valueJacuzzi != null)
                {
                    DeployPathForJacuzzi = valueJacuzzi.ToString() + "\\";
                }
                var backendFile = registryKeyDeviceMon.GetValue("Application");
                if (backendFile != null)
                {
                   BackendFile = backendFile.ToString();
                }
                // Check settings for settings from previous session to restore
                var lastUseSettings = registryKeyDeviceMon.GetValue("RestoreLastUseSettings");
                if (lastUseSettings != null)
                {
                    // The value may be the DWORD written at first run or the string written by the
                    // RecallLastUse setter. Convert.ToBoolean accepts both, with a nonzero DWORD
                    // giving true.
                    recallLastUse = Convert.ToBoolean(lastUseSettings);
                }
                else
                {
                    // First run: store the default so later sessions and the setter find the
                    // value.
                    registryKeyDeviceMon.SetValue("RestoreLastUseSettings", recallLastUse, RegistryValueKind.DWord);
                }
            }

            // If we didn't find the MA24500A with the above, try looking for just the MA24500A backend
            if (DeployPathForGrayskull == "")
            {
                RegistryKey registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Rendalor\PowerXpert");
                if (registryKey == null)
                {
                    registryKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Wow6432Node\Rendalor\PowerXpert");
                }
                if (registryKey != null)
                {
                    var installPath = registryKey.GetValue("MA24500A_InstallLocation");
                    if (installPath != null)
                    {
                        DeployPathForGrayskull = installPath.ToString() + "\\";
                    }
                }
            }

            // Only registry entries are checked here. The files themselves are checked per device
            // type in isGrayskullInstalled and isJacuzziInstalled.
            if (DeployPathForJacuzzi != "" ||  DeployPathForGrayskull != "")
            {
                softwareInstalled = true;
            }
        }

        /// <summary>
        /// The finalizer also stops backends in case the controller is collected without an
        /// explicit KillAllProcesses.
        /// </summary>
        ~GSDeviceController()
        {
            KillAllProcesses();
        }

        /// <summary>
        /// check if the MA24500A backend software is installed
        /// </summary>
        private bool isGrayskullInstalled()
        {
            // All three files must exist under the deploy path. An empty path makes these checks
            // relative to the working directory.
            return File.Exists(DeployPathForGrayskull + BackendFile) && File.Exists(DeployPathForGrayskull + FirmwareFile) && File.Exists(DeployPathForGrayskull + FpgaFile);
        }

        /// <summary>
        /// check if the MS276XA backend software is properly installed
        /// </summary>
        private bool isJacuzziInstalled()
        {
            return File.Exists(DeployPathForJacuzzi + BackendFile) && File.Exists(DeployPathForJacuzzi + FirmwareFile) && File.Exists(DeployPathForJacuzzi + FpgaFile);
        }



        /// <summary>
        /// Enumerates connected USB devices and initializes any devices that are LorviRio instruments
        /// </summary>
        /// <param name="usbDevices">list of connected usb devices</param>
        public void SetupDevices(ref USBDeviceList usbDevices)
        {

            List<string> lstSerialNums = new List<string>(); // keep list of serial numbers currently in use
            int jzdc = 0; // keep track of number of jacuzzi devices emunerated
            int gsdc = 0; // keep track of number of grayskull devices enumerated
            // The count is taken once and the list is not changed during the loop.
            int enumerated = usbDevices.Count;

            if (!softwareInstalled)
            {
                display(missingRegistryKeyMsg);
            }

            // Enumerate list of connected USB devices
            for (int count = 0; count < enumerated; count++)
            {
                // Only FX3 devices are considered; the as cast yields null for every other device
                // type.
                CyFX3Device device = usbDevices[count] as CyFX3Device;
                if (device != null)
                {
                    if (isGrayskullBootloader(device))
                    {
                        if (isGrayskullInstalled())
                        {
                            display(programmingGrayskullMsg);
                            string pathToImgFile = DeployPathForGrayskull + FirmwareFile;
                            // After the download, the device is handled on a later pass, once it
                            // reports loadedDevicePID.
                            bool programmed = ProgramFX3(ref device, ref pathToImgFile);
                            if (!programmed)
                            {
                                display(programmingGrayskullErrorMsg);
                                return;
                            }
                        }
                        else
                        {
                            display(missingGrayskullInstallMsg);
                            return;
                        }
                    }
                    else if (isJacuzziBootloader(device))
                    {
                        if (isJacuzziInstalled())
                        {
                            display(programmingJacuzziMsg);
                            string pathToImgFile = DeployPathForJacuzzi + FirmwareFile;
                            bool programmed = ProgramFX3(ref device, ref pathToImgFile);
                            if (!programmed)
                            {
                                display(programmingJacuzziErrorMsg);
                                return;
                            }
                        }
                        else
                        {
                            display(missingJacuzziInstallMsg);
                            return;
                        }
                    }
                    else if (isLoadedDevice(device))
                    {
                        // The helpers take ref CyUSBDevice, and a ref argument must be a variable
                        // of exactly that type, so the FX3 device is upcast here.
                        CyUSBDevice loadedDevice = device;
                        try
                        {
                            String model = ReadModelNumber(ref loadedDevice);
                            String deployPath;
                            // A model containing "MA" is treated as Grayskull before the Jacuzzi
                            // check. An empty model from a failed EEPROM read matches neither and
                            // reaches the unrecognized-model branch.
                            if (isModelGrayskull(model))
                            {
                                gsdc++;
                                if (isGrayskullInstalled()) deployPath = DeployPathForGrayskull;
                                else
                                {
                                    display(missingGrayskullInstallMsg);
                                    return;
                                }
                            }
                            else if (isModelJacuzzi(model))
                            {
                                jzdc++;
                                // Only the last Jacuzzi model seen is kept. It is used to word the
                                // connect and disconnect messages for all Jacuzzi devices.
                                jacuzziModelNum = model;
                                if (isJacuzziInstalled()) deployPath = DeployPathForJacuzzi;
                                else
                                {
                                    display(missingJacuzziInstallMsg);
                                    return;
                                }
                            }
                            else
                            {
                                display(unexpectedModelNumberErrorMsg + model);
                                return;
                            }
                            
                            string pathToConfigFile = deployPath + FpgaFile;
                            // AlreadyProgrammed and Programmed both continue; only Error stops the
                            // pass.
                            FpgaStatus fpgaProgrammed = ProgramFPGA(ref loadedDevice, ref pathToConfigFile);
                            if (fpgaProgrammed == FpgaStatus.Error)
                            {
                                if (isModelGrayskull(model))
                                {
                                    display(programmingGrayskullErrorMsg);
                                }
                                else
                                {
                                    display(programmingJacuzziErrorMsg);
                                }
                                return;
                            }

                            // send packet on control pipe
                            Byte[] buffer = new Byte[1024];
                            int bufferLength = 1024;
                            // Address 0x83 has the direction bit set, so this is an IN transfer of
                            // up to 1024 bytes. A failure throws into the reset handler below.
                            if (!loadedDevice.EndPointOf(0x83).XferData(ref buffer, ref bufferLength))
                            {
                                throw new System.ApplicationException("Failed to send packet on control pipe");
                            }

                            // Serials are matched without regard to VID, PID or model. A serial
                            // that already has a backend is only marked as still present.
                            string serialNum = ReadExtSerialNumber(ref loadedDevice);
                            var exists = false;
                            foreach(var kvp in devices)
                            {
                                if (kvp.Value.Serial == serialNum)
                                {
                                    exists = true;
                                    break;
                                }
                            }
                            if (exists)
                            {
                                lstSerialNums.Add(serialNum);
                            }
                            else
                            {
                                // create backend instance
                                bool canRun = CreateBackendProcess(ref loadedDevice, ref deployPath);
                                if (canRun)
                                {
                                    if (isModelGrayskull(model))
                                    {
                                        display(initializingGrayskullMsg);
                                    }
                                    else if (isModelJacuzzi(model))
                                    {
                                        display(initializingJacuzziMsg.Replace("MS276XA", model));
                                    }
                                }
                                else
                                {
                                    if (isModelGrayskull(model))
                                    {
                                        display(grayskullBackendStartFailMsg);
                                    }
                                    else if (isModelJacuzzi(model))
                                    {
                                        display(jacuzziBackendStartFailMsg);
                                    }
                                    return;
                                }

                                // This connects to the ScpiPort field, which CreateBackendProcess
                                // set just before.
                                bool connected = checkConnectionToDevice();
                                if (!connected)
                                {
                                    if (isModelGrayskull(model))
                                    {
                                        display(initFailGrayskullMsg);
                                        return;
                                    }
                                    else if (isModelJacuzzi(model))
                                    {
                                        display(initFailJacuzziMsg);
                                        return;
                                    }
                                }
                                // A serial is recorded only after its backend answered. Pruning
                                // keeps exactly the backends whose serials are in this list.
                                lstSerialNums.Add(serialNum);
                            }
                        }
                        catch (ApplicationException)
                        {
                            // The serial is not recorded on this path, so an existing backend for
                            // the device is pruned in this same pass.
                            ResetDevice(ref loadedDevice);
                        }
                    }
                }
            }

            // Counts are compared with the previous pass before pruning, so connect and disconnect
            // messages reflect the change since then.
            HandleConnectionNotifications(gsdc, jzdc);

            // see if any instances are still in use and kill any others
            PruneUnusedProcesses(lstSerialNums);
        }

        /// <summary>
        /// At most one message per device type per pass, however many devices changed. Going from 2
        /// Grayskull devices to 0 gives a single disconnect message.
        /// </summary>
        private void HandleConnectionNotifications(int numGrayskull, int numJacuzzi)
        {
            if (numGrayskull < grayskullDeviceCount)
            {
                display(grayskullDisconnectMsg);
            } 
            else if (numGrayskull > grayskullDeviceCount)
            {
                display(grayskullConnectMsg);
            }

            if (numJacuzzi < jacuzziDeviceCount)
            {
                display(jacuzziDisconnectMsg.Replace("MS276XA", jacuzziModelNum));
            }
            else if (numJacuzzi > jacuzziDeviceCount)
            {
                display(jacuzziConnectMsg.Replace("MS276XA", jacuzziModelNum));
            }

            grayskullDeviceCount = numGrayskull;
            jacuzziDeviceCount = numJacuzzi;
        }
       

        /// <summary>
        /// checks the PID of the USB device to see if it's a grayskull device in boot loader mode
        /// </summary>
        private bool isGrayskullBootloader(CyFX3Device device)
        {
            bool isGrayskull = false;
            UInt16 VID = device.VendorID;
            if (VID.ToString("X4").Contains(rendalorVID))
            {
                isGrayskull = device.ProductID.ToString("X4").Contains(GrayskullBootloaderPID);
            }
            return isGrayskull;
        }

        /// <summary>
        /// checks the PID of the USB device to see if it's a jacuzzi device in boot loader mode
        /// </summary>
        private bool isJacuzziBootloader(CyFX3Device device)
        {
            bool isJacuzzi = false;
            UInt16 VID = device.VendorID;
            if (VID.ToString("X4").Contains(rendalorVID))
            {
                isJacuzzi = device.ProductID.ToString("X4").Contains(JacuzziBootloaderPID);
            }
            return isJacuzzi;
        }

        /// <summary>
        /// checks PID of the USB device to see if it's a device with the code already loaded
        /// </summary>
        private bool isLoadedDevice(CyFX3Device device)
        {
            bool isLoadedDevice = false;
            UInt16 VID = device.VendorID;
            if (VID.ToString("X4").Contains(rendalorVID))
            {
                isLoadedDevice = device.ProductID.ToString("X4").Contains(loadedDevicePID);
            }
            return isLoadedDevice;
        }

        /// <summary>
        /// Loads the FX3 firmware onto the device
        /// </summary>
        private bool ProgramFX3(ref CyFX3Device device, ref String pathToImgFile)
        {
            FX3_FWDWNLOAD_ERROR_CODE result = FX3_FWDWNLOAD_ERROR_CODE.FAILED;
            // The image goes to RAM only, so each power-up in bootloader mode needs it downloaded
            // again.
            if (device.IsBootLoaderRunning())
            {
                result = device.DownloadFw(pathToImgFile, FX3_FWDWNLOAD_MEDIA_TYPE.RAM);
                return (result == FX3_FWDWNLOAD_ERROR_CODE.SUCCESS);
            }
            return false;
        }

        /// <summary>
        /// Loads the FPGA firmware onto the device
        /// </summary>
        private FpgaStatus ProgramFPGA(ref CyUSBDevice device, ref String pathToConfigFile)
        {
            // The status is checked first so a device that is already configured does not have its
            // FPGA image sent again.
            bool alreadyProgrammed = CheckFPGAProgramStatus(ref device);
            if (alreadyProgrammed) return FpgaStatus.AlreadyProgrammed;

            bool sentToFpga = SendFPGAImage(ref device, ref pathToConfigFile);
            if (sentToFpga) return FpgaStatus.Programmed;
            return FpgaStatus.Error;
        }

        /// <summary>
        /// Send the config image to the FPGA over the control endpoint
        /// </summary>
        private bool SendFPGAImage(ref CyUSBDevice device, ref String configFilePath)
        {
            Byte[] configImage = File.ReadAllBytes(configFilePath);
            int configSize = configImage.Count();

            CyControlEndPoint ctrlEndPt = device.ControlEndPt;

            ctrlEndPt.Target = 0;
            // ReqType 0x40 is a vendor request and Direction 0x00 is host to device. The 4-byte
            // payload carries only the image length.
            ctrlEndPt.ReqType = 0x40;
            ctrlEndPt.Direction = 0x00;
            ctrlEndPt.ReqCode = vendorReqCodeProgramFPGA;
            ctrlEndPt.Value = 0;
            ctrlEndPt.Index = 1;

            int dataLength = 4;
            Byte[] lengthBuffer = new Byte[dataLength];

            // The length is sent little-endian. For example, 1,222,896 bytes (0x0012A8F0) is sent
            // as F0 A8 12 00.
            lengthBuffer[0] = (byte)(configSize & 0xFF);
            lengthBuffer[1] = (byte)((configSize & 0xFF00) >> 8);
            lengthBuffer[2] = (byte)((configSize & 0xFF0000) >> 16);
            lengthBuffer[3] = (byte)((configSize & 0xFF000000) >> 24);

            Thread.Sleep(200);

            if (!ctrlEndPt.XferData(ref lengthBuffer, ref dataLength))
            {
                return false;
            }

            CyBulkEndPoint boEP = device.BulkOutEndPt;
            // The bulk transfer is split into 4096-byte chunks by the library.
            boEP.XferSize = 4096;

            if (!boEP.XferData(ref configImage, ref configSize))
            {
                return false;
            }

            // Polls up to 200 more times, 10 ms apart, which gives roughly 2 s plus transfer time
            // for the FPGA to report done.
            int statusRetries = 0;
            int maxRetries = 200;
            bool status = CheckFPGAProgramStatus(ref device);
            while (!status && statusRetries++ < maxRetries)
            {
                Thread.Sleep(10);
                status = CheckFPGAProgramStatus(ref device);
            }

            return status;
        }

        /// <summary>
        /// Checks to see if the FPGA is done programming
        /// </summary>
        /// <returns>true if the FPGA is programmed</returns>
        private bool CheckFPGAProgramStatus(ref CyUSBDevice device)
        {
            CyControlEndPoint ctrlEndPt = device.ControlEndPt;

            ctrlEndPt.Target = 0;
            ctrlEndPt.ReqType = 0x40;
            // Direction 0x80 reads from the device. The status request has no Index.
            ctrlEndPt.Direction = 0x80;
            ctrlEndPt.ReqCode = vendorReqCodeGetFPGAProgramStatus;
            ctrlEndPt.Value = 0;
            ctrlEndPt.Index = 0;

            // XferData sets the length to the bytes read, so it gets a copy of the expected length.
            int statusLength = lengthOfGetFPGAProgramStatus;
            Byte[] statusBuffer = new Byte[statusLength];
            if (!ctrlEndPt.XferData(ref statusBuffer, ref statusLength))
            {
                return false;
            }

            if (statusBuffer.Length == 0) return false;

            // Only the first status byte matters; 1 means the FPGA is configured.
            return (statusBuffer[0] == 1);

        }


        /// <summary>
        /// Read the model number off the serial number eprom
        /// </summary>
        /// <returns>a string of the model number with any unwanted characters removed</returns>
        private String ReadModelNumber(ref CyUSBDevice device)
        {
            String mdl = "";
            CyControlEndPoint ctrlEndPt = device.ControlEndPt;

            ctrlEndPt.Target = 0;
            ctrlEndPt.ReqType = 0x40;
            ctrlEndPt.Direction = 0x80;
            ctrlEndPt.ReqCode = vendorReqCodeReadEprom;
            ctrlEndPt.Value = 0;
            ctrlEndPt.Index = (ushort)EpromAddress.ModelNumber;

            Byte[] buffer = new Byte[serialAndModelNumberLength];
            int bufferLength = serialAndModelNumberLength;

            // If the read fails, mdl stays empty and the method returns an empty model.
            bool rv = ctrlEndPt.XferData(ref buffer, ref bufferLength);
            if (rv)
            {
                mdl = System.Text.Encoding.UTF8.GetString(buffer);
            }

            var modelDecoded = "";
            for (var i = 0; i < mdl.Length; i++)
            {
                // Each character of the model field is XORed with 0x0F. The serial field is not.
                modelDecoded += (char)(mdl[i] ^ 0x0F);
            }

            // Upper case lets the "MA" and "MS" tests in isModelGrayskull and isModelJacuzzi match
            // regardless of the stored case.
            return modelDecoded.Trim().ToUpper();
        }

        /// <summary>
        /// Reads the extended serial number off the serial number eprom 
        /// </summary>
        /// <returns>a string of the serial number with any unwanted characters removed</returns>
        private String ReadExtSerialNumber(ref CyUSBDevice device)
        {
            String serial = "";

            CyControlEndPoint ctrlEndPt = device.ControlEndPt;

            ctrlEndPt.Target = 0;
            ctrlEndPt.ReqType = 0x40;
            ctrlEndPt.Direction = 0x80;
            ctrlEndPt.ReqCode = vendorReqCodeReadEprom;
            ctrlEndPt.Value = 0;
            ctrlEndPt.Index = (ushort)EpromAddress.ExtSerialNumber;

            Byte[] buffer = new Byte[serialAndModelNumberLength];
            int bufferLength = serialAndModelNumberLength;

            bool rv = ctrlEndPt.XferData(ref buffer, ref bufferLength);
            if (rv)
            {
                serial = System.Text.Encoding.UTF8.GetString(buffer);
            }

            // If the read fails, the serial is empty, and several devices with empty serials would
            // share one entry.
            return serial.Trim().ToUpper();
        }

        /// <summary>
        /// Reset the device
        /// </summary>
        private bool ResetDevice(ref CyUSBDevice device)
        {
            CyControlEndPoint ctrlEndPt = device.ControlEndPt;

            ctrlEndPt.Target = 0;
            ctrlEndPt.ReqType = 0x40;
            ctrlEndPt.Direction = 0x00;
            ctrlEndPt.ReqCode = vendorReqCodeReset;
            ctrlEndPt.Value = 0;
            ctrlEndPt.Index = 0;

            // The reset request is an OUT transfer carrying a 16-byte zero payload.
            Byte[] buffer = new Byte[serialAndModelNumberLength];
            int bufferLength = serialAndModelNumberLength;

            return ctrlEndPt.XferData(ref buffer, ref bufferLength);
        }

        /// <summary>
        /// Creates a new instance of the backend app to handle control of the device
        /// </summary>
        /// <returns>true if the backend is running for the device</returns>
        private bool CreateBackendProcess(ref CyUSBDevice device, ref String deployPath)
        {

            DeviceInfo info = new DeviceInfo();
            info.PID = device.ProductID.ToString("X4");
            info.VID = device.VendorID.ToString("X4");
            info.Model = ReadModelNumber(ref device);
            info.Serial = ReadExtSerialNumber(ref device);
            var devKey = buildDeviceKey(info);

            // If a backend is already running under this key, the method reports success without
            // starting another, and ScpiPort keeps its last value.
            if (!devices.ContainsKey(devKey))
            {
                
                Process proc = new Process();

                proc.StartInfo.WorkingDirectory = deployPath;
                proc.StartInfo.FileName = Path.Combine(deployPath, BackendFile);
                proc.StartInfo.Arguments = "--enable-gui-connection -m=\"" + info.Model + "\"";
                // Grayskull backends always get "-c". Jacuzzi backends get it only when last-use
                // settings are not restored.
                if (isModelGrayskull(info.Model) || (isModelJacuzzi(info.Model) && !recallLastUse))
                {
                    proc.StartInfo.Arguments += " -c";
                }

                // Default the Scpi port to look up what port to assign
                var scpiPort = "59001";
                // The first backend gets the file value if valid, otherwise 59001.
                ScpiPort = 59001;

                if (File.Exists(ScpiPortConfigFile))
                {
                    // read from file
                    try
                    {
                        string port = File.ReadAllText(ScpiPortConfigFile);
                        int portNum;
                        bool successfulRead = int.TryParse(port, out portNum);
                        // Accepted range is 1 to 65534. Text such as "abc" or "70000" leaves the
                        // default of 59001.
                        if (successfulRead && portNum > 0 && portNum < 65535) 
                        {
                            scpiPort = port;
                            ScpiPort = portNum;
                        }
                    }
                    catch(Exception)
                    {
                        // Do nothing
                    }
                }
                else
                {
                    try
                    {
                        // Any failure to create the folder or write the file is ignored, and the
                        // default port is still used.
                        Directory.CreateDirectory(Path.GetDirectoryName(ScpiPortConfigFile));
                        File.WriteAllText(ScpiPortConfigFile, scpiPort);
                    }
                    catch(Exception)
                    {
                        // Do nothing
                    }
                }
                // Each further backend gets the next port up that no running backend holds.
                while (devices.Values.Any(d => d.Port == scpiPort))
                {
                    scpiPort = (++ScpiPort).ToString();
                }
                info.Port = scpiPort;

                proc.StartInfo.Arguments += " -p " + scpiPort;
                proc.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;

                bool created = proc.Start();
                // The device is added to the dictionary only after Start succeeds, which keeps
                // Backend non-null for every entry.
                if (created)
                {
                    // Raises the backend's scheduling priority above normal.
                    proc.PriorityClass = ProcessPriorityClass.AboveNormal;
                    info.Backend = proc;
                    devices.Add(devKey, info);
                }
                return created;
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// A plain substring test, so any model text containing "MA" counts as Grayskull.
        /// </summary>
        public static bool isModelGrayskull(String model)
        {
            return model.Contains("MA");
        }

        public static bool isModelJacuzzi(String model)
        {
            return model.Contains("MS");
        }

        /// <summary>
        /// Goes through list of running backends and checks if their serial still appears on the USB bus
        /// </summary>
        private void PruneUnusedProcesses(List<String> connectedSerialNumbers)
        {
            // Keys are collected first because removing from a Dictionary while enumerating it
            // throws.
            List<String> lstKeysHwRemoved = new List<string>();
            
            // Close any backend instances for unplugged devices
            foreach(var info in devices.Values)
            {
                try
                {
                    // Presence is judged by serial alone, matching the list built in SetupDevices.
                    if (!connectedSerialNumbers.Contains(info.Serial))
                    {
                        // The key is recorded before Kill, so the entry is removed even if Kill or
                        // the message below throws.
                        lstKeysHwRemoved.Add(buildDeviceKey(info));
                        if (!info.Backend.HasExited)
                        {
                            info.Backend.Kill();
                        }
                        if (isModelGrayskull(info.Model))
                        {
                            display(grayskullDisconnectMsg);
                        }
                        else
                        {
                            display(jacuzziDisconnectMsg.Replace("MS276XA", jacuzziModelNum));
                        }
                    }
                }
                catch
                {
                }
                
            }
            foreach(var key in lstKeysHwRemoved)
            {
                devices.Remove(key);
            }
        }

        /// <summary>
        /// Kill all the running backends
        /// </summary>
        public void KillAllProcesses()
        {
            foreach (var info in devices.Values)
            {
                try
                {
                    // Backends that have already exited are skipped. Errors from a process that
                    // cannot be queried or killed are swallowed so the rest are still tried.
                    if (!info.Backend.HasExited)
                    {
                        info.Backend.Kill();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Builds a unique key for the device to map it to the control process
        /// </summary>
        private String buildDeviceKey(DeviceInfo dev)
        {
            // Fields are joined with no separator. For example, VID "0B5B", PID "FF86", model "M"
            // and serial "S1" give "0B5BFF86MS1".
            return dev.VID + dev.PID + dev.Model + dev.Serial;
        }

        /// <summary>
        /// Sends SCPI commands to the backend to see if it is properly initialized with the device
        /// </summary>
        /// <returns>true if the backend answered</returns>
        private bool checkConnectionToDevice()
        {
            // Up to 100 connection attempts while the backend starts, one second apart.
            TcpClient client = new TcpClient();
            int count; // retry count
            for (count = 0; count < 100; count++)
            {
                try
                {
                    client.Connect("localhost", ScpiPort);
                    client.NoDelay = true;
                    client.Client.NoDelay = true;
                }
                catch
                {
                    Thread.Sleep(1000);
                    continue;
                }
                if (client.Connected)
                {
                    break;
                }
                Thread.Sleep(1000);
            }

            if (client == null || client.Connected == false) // return false if connection was never established
            {
                client.Close();
                return false;
            }

            // Send an *IDN? to get a response from the package      
            Byte[] sendBytes = Encoding.ASCII.GetBytes("*IDN?\n");
            NetworkStream stream = client.GetStream();

            // A failed write, or a read that exceeds the 60 s timeout, surfaces as an IOException
            // and counts as a failed check.
            stream.ReadTimeout = 60000;
            Byte[] rcvBytes = new Byte[10025]; // max of 10000 for c/s + char count + terminators
            int received;
            try
            {
                stream.Write(sendBytes, 0, sendBytes.Length);
                received = stream.Read(rcvBytes, 0, rcvBytes.Length);
            }
            catch (IOException)
            {
                stream.Close();
                client.Close();
                return false;
            }


            String rcvStr = Encoding.ASCII.GetString(rcvBytes, 0, received);

            if (String.IsNullOrEmpty(rcvStr)) // if we got nothing back, assume some problem with initialization and return false
            {
                stream.Close();
                client.Close();
                return false;
            }

            stream.Close();
            client.Close();

            return true;
        }

    }
}
