/*
 * Gives typed access to resources embedded in the assembly, each fetched by name through one
 * shared ResourceManager.
 */
namespace Broadcaster.Properties
{
    /* ресурсы приложения (Resources.resx) */
    internal class Resources
    {
        private static System.Resources.ResourceManager resourceMan;

        internal static System.Resources.ResourceManager ResourceManager
        {
            get
            {
                // Created on first access; the base name must match the embedded resources' name,
                // or every lookup fails.
                if (resourceMan == null)
                    resourceMan = new System.Resources.ResourceManager("Broadcaster.Properties.Resources", typeof(Resources).Assembly);
                return resourceMan;
            }
        }

        /* значок микрофона на карточке станции */
        internal static System.Drawing.Bitmap micro
        {
            get
            {
                // GetObject returns null for an unknown name, and the cast then yields null
                // instead of throwing.
                return ((System.Drawing.Bitmap)(ResourceManager.GetObject("micro")));
            }
        }
    }
}
