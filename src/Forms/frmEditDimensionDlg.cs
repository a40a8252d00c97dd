/*
 * Builds a dimension edit dialog whose fields start from First's values and whose lambdas set each
 * property on a dimension.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits dimensions: the two measured points (one dimension only) and the advanced mode.
    /// </summary>
    public class frmEditDimensionDlg : frmEntityEditDlg<EVDimensionClass>
    {
        internal frmEditDimensionDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Edit dimension", entityOwner, entities)
        {
            if (Single)
            {
                // The start field reads and writes Coords, not a StartCoords property, and pairs
                // it with EndCoords.
                AddCoords("Start", First.Coords, (e, v) => e.Coords = v);
                AddCoords("End", First.EndCoords, (e, v) => e.EndCoords = v);
            }
            // Advanced mode is offered whatever the selection size, outside the Single check.
            AddCheck("Advanced mode", First.AdvancedMode, (e, v) => e.AdvancedMode = v);
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmEditDimensionDlg(entityOwner, entities).Run(owner);
        }
    }
}
