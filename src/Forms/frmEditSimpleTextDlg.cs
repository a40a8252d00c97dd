/*
 * Builds a text label edit dialog. Fields are seeded from First and written back through lambdas,
 * and the font style list is shared with the TextClass dialog.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits simple text labels: location (one label only), text, size and style.
    /// </summary>
    public class frmEditSimpleTextDlg : frmEntityEditDlg<SimpleText>
    {
        /// <summary>
        /// Offers four style choices, with bold and italic together given as one combined flag
        /// value.
        /// </summary>
        internal static readonly object[] FontStyles = { FontStyle.Regular, FontStyle.Bold, FontStyle.Italic, FontStyle.Bold | FontStyle.Italic };

        internal frmEditSimpleTextDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Edit text", entityOwner, entities)
        {
            if (Single)
                AddCoords("Coordinates", First.Coords, (e, v) => e.Coords = v);
            AddText("Text", First.Text, (e, v) => e.Text = v, true);
            // The size is edited as a number and cast to float when it is written to TextSize.
            AddNumber("Text size", First.TextSize, (e, v) => e.TextSize = (float)v, 1);
            AddChoice("Style", FontStyles, First.TextStyle, (e, v) => e.TextStyle = (FontStyle)v);
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmEditSimpleTextDlg(entityOwner, entities).Run(owner);
        }
    }
}
