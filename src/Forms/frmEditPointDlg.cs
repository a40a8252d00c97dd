/*
 * Builds a point edit dialog. The location field is added only when Single holds, while the label
 * field, seeded from First's DisplayText, is added for any selection.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits points: the location (one point only) and the label text.
    /// </summary>
    public class frmEditPointDlg : frmEntityEditDlg<PointClass>
    {
        internal frmEditPointDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Edit point", entityOwner, entities)
        {
            if (Single)
                AddCoords("Coordinates", First.Coords, (e, v) => e.Coords = v);
            // The label lambda sets DisplayText on whichever point it is called with.
            AddText("Label", First.DisplayText, (e, v) => e.DisplayText = v);
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmEditPointDlg(entityOwner, entities).Run(owner);
        }
    }
}
