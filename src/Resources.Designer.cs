namespace GSDeviceMonitor
{
    /// <summary>
    /// Strongly typed access to Resources.resx, in the form the resource designer generates.
    /// </summary>
    internal class Resources
    {
        private static global::System.Resources.ResourceManager resourceMan;

        /// <summary>
        /// The ResourceManager of this assembly's Resources.resx.
        /// </summary>
        internal static global::System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new global::System.Resources.ResourceManager("GSDeviceMonitor.Resources", typeof(Resources).Assembly);
                }
                return resourceMan;
            }
        }

        /// <summary>
        /// The tray icon.
        /// </summary>
        internal static global::System.Drawing.Icon Rendalor_icon
        {
            get { return (global::System.Drawing.Icon)ResourceManager.GetObject("Rendalor_icon"); }
        }
    }
}
