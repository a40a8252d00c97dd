using System.Windows.Forms;
using DevExpress.XtraPrinting;

namespace Galmevo.Utils.Forms
{
    /// <summary>
    /// The print preview: builds the link's document and shows its pages, with print and export.
    /// </summary>
    public static class frmPrintPreview
    {
        public static void Execute(IWin32Window owner, PrintableComponentLink link)
        {
            link.ShowPreviewDialog(owner);
        }
    }
}
