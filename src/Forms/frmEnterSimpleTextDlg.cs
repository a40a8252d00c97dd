using System.Drawing;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Asks for the text of a new simple label placed by the simple text tool, with its size and
    /// style. The dialog opens at the clicked screen point.
    /// </summary>
    public class frmEnterSimpleTextDlg : frmDlgBase
    {
        internal readonly TextBox txtText;
        internal readonly NumericUpDown numSize;
        internal readonly ComboBox cmbStyle;

        internal frmEnterSimpleTextDlg(SimpleText text, Point location)
        {
            Text = "Enter text";
            StartPosition = FormStartPosition.Manual;
            Location = location;
            txtText = AddRow("Text", new TextBox());
            numSize = AddRow("Text size", NewNumber(text.TextSize, 1));
            cmbStyle = AddRow("Style", NewChoice(frmEditSimpleTextDlg.FontStyles, text.TextStyle));
        }

        /// <summary>
        /// Fills in the new label from the dialog. Returns true on OK with some text; false (and
        /// the label untouched) on Cancel or when no text was entered.
        /// </summary>
        public static bool EnterNewText(SimpleText text, Point location)
        {
            using (frmEnterSimpleTextDlg dlg = new frmEnterSimpleTextDlg(text, location))
            {
                if (dlg.ShowModal(null) != DialogResult.OK || dlg.txtText.Text.Length == 0)
                    return false;
                text.TextSize = (float)dlg.numSize.Value;
                text.TextStyle = (FontStyle)dlg.cmbStyle.SelectedItem;
                text.Text = dlg.txtText.Text;
                return true;
            }
        }
    }
}
