namespace Talremex.Resources
{
    /// <summary>
    /// Strongly typed access to the applng resources (applng.resx beside this file; the build
    /// embeds it as "Talremex.Resources.applng"): texts of the scheduler's notifications.
    /// </summary>
    internal class applng
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    resourceMan = new System.Resources.ResourceManager("Talremex.Resources.applng", typeof(applng).Assembly);
                }
                return resourceMan;
            }
        }
    }
}
