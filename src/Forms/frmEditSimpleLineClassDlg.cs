/*
 * Builds a line edit dialog whose only fields are the start and end points, seeded from First and
 * written back through setter lambdas.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits simple lines: the start and end points (one line only).
    /// </summary>
    public class frmEditSimpleLineClassDlg : frmEntityEditDlg<SimpleLineClass>
    {
        internal frmEditSimpleLineClassDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Edit line", entityOwner, entities)
        {
            // When Single does not hold, this constructor adds no field at all.
            if (Single)
            {
                AddCoords("Start", First.StartCoords, (e, v) => e.StartCoords = v);
                AddCoords("End", First.EndCoords, (e, v) => e.EndCoords = v);
            }
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmEditSimpleLineClassDlg(entityOwner, entities).Run(owner);
        }
    }
}
