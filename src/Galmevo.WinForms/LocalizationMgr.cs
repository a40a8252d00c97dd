using System.ComponentModel;
using System.Windows.Forms;

namespace Galmevo.WinForms
{
    public static class LocalizationMgr
    {
        /// <summary>
        /// Applies the resources of the current UI culture to every control inside control, by
        /// name, as the designer code does when the control is built.
        /// </summary>
        public static void RefreshControlResources(ComponentResourceManager resources, Control control)
        {
            foreach (Control child in control.Controls)
            {
                resources.ApplyResources(child, child.Name);
                RefreshControlResources(resources, child);
            }
        }
    }
}
