/*
 * Typed access to the assembly's embedded images and icon, each looked up by name through one
 * ResourceManager created on first use.
 */
using System.Drawing;
using System.Resources;

namespace SolutionsFrameworkService.HPDIA.Properties
{
    /// <summary>
    /// The images and icon kept in Resources.resx.
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceMan;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                    resourceMan = new ResourceManager("SolutionsFrameworkService.HPDIA.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        internal static Icon HPSA_updater
        {
            // Each call fetches the object again; the cast fails if the stored object has a
            // different type.
            get { return (Icon)ResourceManager.GetObject("HPSA_updater"); }
        }

        internal static Bitmap folder_24
        {
            get { return (Bitmap)ResourceManager.GetObject("folder_24"); }
        }

        internal static Bitmap feedback_24
        {
            get { return (Bitmap)ResourceManager.GetObject("feedback_24"); }
        }
    }
}
