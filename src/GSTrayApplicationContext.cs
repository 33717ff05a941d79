using System;
using System.ComponentModel;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using CyUSB;
namespace GSDeviceMonitor
{
    /// <summary>
    /// GrayskullTrayApplicationContext
    /// The tray icon for device monitoring
    /// Reacts to device attach/remove to load firmware on the Grayskull MA24500A
    /// </summary>
    public class GSTrayApplicationContext : ApplicationContext
    {
        #region Tray Management
        private static readonly string DefaultTooltip = "LorviRio";
        private IContainer components;

        private NotifyIcon trayApp;

        #endregion

        private GSDeviceController deviceController;
        private DetailForm detailForm;

        /// <summary>
        /// HandleUSBEvents disposes this list and replaces it on every attach or remove, and
        /// UsbDeviceEventHandler registers the attach and remove handlers on the new list.
        /// </summary>
        private USBDeviceList usbDevices = new USBDeviceList(CyConst.DEVICES_CYUSB);


        /// <summary>
        /// Initialize the application context
        /// </summary>
        public GSTrayApplicationContext()
        {
            // The controller must exist before InitializeContext, which reads RecallLastUse for
            // the menu. The first HandleUSBEvents must come after it, because messages go through
            // trayApp.
            deviceController = new GSDeviceController(this.DisplayPopupMessage);

            InitializeContext();
            HandleUSBEvents();

            // Register for attach/remove events
            usbDevices.DeviceAttached += UsbDeviceEventHandler;
            usbDevices.DeviceRemoved += UsbDeviceEventHandler;

            // Register for app close event
            Application.ApplicationExit += OnApplicationClose;

        }

        /// <summary>
        /// called when the app is closing
        /// </summary>
        private void OnApplicationClose(object sender, EventArgs e)
        {
            if (deviceController != null)
            {
                deviceController.KillAllProcesses();
            }
        }

        /// <summary>
        /// react to a change in connected usb devices by enumerating the list and seeing what's there
        /// </summary>
        private void UsbDeviceEventHandler(object sender, EventArgs e)
        {
            HandleUSBEvents();

            // The new list takes over the attach/remove events of the disposed one
            usbDevices.DeviceAttached += UsbDeviceEventHandler;
            usbDevices.DeviceRemoved += UsbDeviceEventHandler;
        }

        /// <summary>
        /// Deal with the list of USB devices
        /// </summary>
        private void HandleUSBEvents()
        {
            // re-enumerate the list of usb devices, releasing the old list and its device handles
            usbDevices.Dispose();
            usbDevices = new USBDeviceList(CyConst.DEVICES_CYUSB);

            // Pass along the device list to the controller
            deviceController.SetupDevices(ref usbDevices);

            UpdateAppForm();
        }

        /// <summary>
        /// Display a balloon notification message
        /// </summary>
        /// <param name="msg"></param>
        private void DisplayPopupMessage(String msg)
        {
            // NotifyIcon.Text rejects strings longer than 63 characters in this framework, so
            // messages passed here must stay short.
            trayApp.Text = msg;
            trayApp.BalloonTipText = trayApp.Text;
            trayApp.ShowBalloonTip(5);
        }

        private void recallSettingsItem_Click(object sender, EventArgs e)
        {
            if (sender is ToolStripMenuItem)
            {
                ToolStripMenuItem recallSettingsMenuItem = (ToolStripMenuItem)sender;
                // The item does not toggle itself, so the new state is derived from the stored
                // setting and then persisted.
                recallSettingsMenuItem.Checked = !deviceController.RecallLastUse;
                deviceController.RecallLastUse = recallSettingsMenuItem.Checked;
            }
        }

        void detailForm_Closed(object sender, EventArgs e)
        {
            // A closed form is disposed, so the reference is cleared to make ShowAppForm create a
            // new one.
            detailForm = null; // dereference the detail form
        }

        /// <summary>
        /// Create a detail form
        /// </summary>
        private void showDetailsItem_Click(object sender, EventArgs e)
        {
            ShowAppForm();
        }

        private void trayApp_DoubleClick(object sender, EventArgs e)
        {
            ShowAppForm();
        }

        private void ShowAppForm()
        {
            if (detailForm == null) // there is no open detail form
            {
                detailForm = new DetailForm();
                detailForm.Closed += detailForm_Closed;
                // The tree is filled before Show so the window opens with current data.
                detailForm.UpdateForm(deviceController.devices);
                detailForm.Show();
            }
            else // there is already an open detail form
            {
                detailForm.Activate();
            }
        }

        public void UpdateAppForm()
        {
            if (detailForm != null) detailForm.UpdateForm(deviceController.devices); // refresh the detail window with the latest devices
        }

        private void trayApp_MouseUp(object sender, System.Windows.Forms.MouseEventArgs e)
        {
            // Bring up the context menu on left click
            if (e.Button == MouseButtons.Left)
            {
                // Calls NotifyIcon's non-public ShowContextMenu. Where the framework has none, the
                // menu is shown at the cursor.
                MethodInfo mi = typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic);
                if (mi != null) mi.Invoke(trayApp, null);
                else trayApp.ContextMenuStrip.Show(Cursor.Position);
            }
        }

        private void InitializeContext()
        {
            components = new Container();


            trayApp = new NotifyIcon(components)
            {
                ContextMenuStrip = new ContextMenuStrip(),
                Icon = global::GSDeviceMonitor.Resources.Rendalor_icon,
                Text = DefaultTooltip,
                Visible = true
            };

            trayApp.DoubleClick += trayApp_DoubleClick;
            trayApp.MouseUp += trayApp_MouseUp;



            // Create tray icon menu options
            ToolStripMenuItem detailsMenu = new ToolStripMenuItem
            {
                Text = "Show &Details",
            };
            detailsMenu.Click += showDetailsItem_Click;

            ToolStripMenuItem recallSettingsMenuItem = new ToolStripMenuItem
                {
                Text = "&Restore Settings",
                Checked=deviceController.RecallLastUse
            };
            recallSettingsMenuItem.Click += recallSettingsItem_Click;


            ToolStripMenuItem exitMenu = new ToolStripMenuItem
            {
                Text = "&Exit",
            };
            exitMenu.Click += exitItem_Click;

            // add all options to the tray icon
            trayApp.ContextMenuStrip.Items.Add(detailsMenu);
            trayApp.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            trayApp.ContextMenuStrip.Items.Add(recallSettingsMenuItem);
            
            trayApp.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            trayApp.ContextMenuStrip.Items.Add(exitMenu);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null) { components.Dispose(); }
        }

    

        void exitItem_Click(object sender, EventArgs e)
        {
            // Quit without any confirmation
            ExitThread();
        }

        protected override void ExitThreadCore()
        {
            // KillAllProcesses skips backends that have exited, so calling it here and again on
            // ApplicationExit kills only those still running.
            deviceController.KillAllProcesses();
            if (detailForm != null)
            {
                detailForm.Close();
            }

            trayApp.Visible = false;
            base.ExitThreadCore();
        }
    }
}
