using System.Drawing;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Asks for the text of a new label placed by the text tool, with its size and style. The
    /// dialog opens at the clicked screen point.
    /// </summary>
    public class frmEnterTextDlg : frmDlgBase
    {
        internal readonly TextBox txtText;
        internal readonly NumericUpDown numSize;
        internal readonly ComboBox cmbStyle;

        internal frmEnterTextDlg(TextClass text, Point location)
        {
            Text = "Enter text";
            StartPosition = FormStartPosition.Manual;
            Location = location;
            txtText = AddRow("Text", new TextBox { Multiline = true, Height = 60, AcceptsReturn = true, ScrollBars = ScrollBars.Vertical });
            numSize = AddRow("Text size", NewNumber(text.TextSize, 2));
            cmbStyle = AddRow("Style", NewChoice(frmEditSimpleTextDlg.FontStyles, text.TextStyle));
        }

        /// <summary>
        /// Fills in the new label from the dialog. Returns true on OK with some text; false (and
        /// the label untouched) on Cancel or when no text was entered.
        /// </summary>
        public static bool EnterNewText(IEntityOwner entityOwner, TextClass text, Point location)
        {
            using (frmEnterTextDlg dlg = new frmEnterTextDlg(text, location))
            {
                if (dlg.ShowModal(null) != DialogResult.OK || dlg.txtText.Text.Length == 0)
                    return false;
                text.TextSize = (double)dlg.numSize.Value;
                text.TextStyle = (FontStyle)dlg.cmbStyle.SelectedItem;
                text.Text = dlg.txtText.Text;
                return true;
            }
        }
    }
}
