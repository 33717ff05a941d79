using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GSDeviceMonitor
{
    /// <summary>
    /// DetailForm class
    /// Display some details about the devices discovered by the DeviceMonitor
    /// </summary>
    public partial class DetailForm : Form
    {

        /// <summary>
        /// Designer-generated setup; the only control is treeView1, which UpdateForm rebuilds on
        /// every call.
        /// </summary>
        public DetailForm()
        {
            InitializeComponent();
        }

        private delegate void UpdateFormDelegate(Dictionary<string, DeviceInfo> devices);

        private void DetailForm_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Updates the form with the latest device info
        /// </summary>
        /// <param name="devices">dictionary of devices discovered by the DeviceMonitor</param>
        public void UpdateForm(Dictionary<string, DeviceInfo> devices)
        {

            // UpdateForm can be called from the thread that raises USB attach and remove events.
            // Invoke re-runs it on the UI thread and waits for it to finish.
            if (this.InvokeRequired)
            {
                this.Invoke(new UpdateFormDelegate(this.UpdateForm), devices);
            }
            else
            {
                // The tree is rebuilt from scratch each time, so an empty dictionary leaves it
                // blank.
                treeView1.Nodes.Clear();

                
                if (devices.Count > 0) // there is at least one device connected
                {
                    // Go through the list of devices and create a new TreeNode with device info to add to the tree display
                    foreach (DeviceInfo di in devices.Values)
                    {
                        TreeNode[] info = 
                        { 
                            new TreeNode("Model: " + di.Model),
                            new TreeNode("Serial Num: " + di.Serial),
                            new TreeNode("VID_" + di.VID + " PID_" + di.PID),
                            new TreeNode("Backend: " + di.Backend.Id.ToString()),
                            new TreeNode("SCPI Port: " + di.Port)
                        };
                        string nodeName = "";
                        // Any model not matched by isModelJacuzzi is labelled as a Power Master.
                        if (GSDeviceController.isModelJacuzzi(di.Model))
                        {
                            nodeName = di.Model + " Spectrum Master";
                        }
                        else
                        {
                            nodeName = di.Model + " Power Master";
                        }
                        TreeNode device = new TreeNode(nodeName, info);
                        treeView1.Nodes.Add(device);
                    }
                    treeView1.ExpandAll();
                }
            }

        }
    }
}
