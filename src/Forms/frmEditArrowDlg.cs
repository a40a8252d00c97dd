/*
 * Builds an arrow edit dialog on the generic entity editor. Each field starts from First's value
 * and carries a setter lambda that writes the edited value back into an arrow.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits arrows: start and end (one arrow only), head size and colour.
    /// </summary>
    public class frmEditArrowDlg : frmEntityEditDlg<ArrowClass>
    {
        internal frmEditArrowDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Edit arrow", entityOwner, entities)
        {
            // Start and end are offered only when Single holds. Head size and colour are offered
            // for any selection and are seeded from First.
            if (Single)
            {
                AddCoords("Start", First.StartCoords, (e, v) => e.StartCoords = v);
                AddCoords("End", First.EndCoords, (e, v) => e.EndCoords = v);
            }
            AddNumber("Head size", First.HeadSize, (e, v) => e.HeadSize = v, 1);
            AddColour("Colour", First.DrawingColor, (e, v) => e.DrawingColor = v);
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmEditArrowDlg(entityOwner, entities).Run(owner);
        }
    }
}
