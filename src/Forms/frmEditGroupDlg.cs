/*
 * Builds a group edit dialog with a single check box, seeded from First's CompoundGroup. The
 * dialog's result is whatever Run returns.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits groups: whether the group owns its members (a compound group).
    /// </summary>
    public class frmEditGroupDlg : frmEntityEditDlg<BaseGroupEntity>
    {
        internal frmEditGroupDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Edit group", entityOwner, entities)
        {
            // There is no Single check here, so the box is added for any number of selected
            // groups.
            AddCheck("Compound group", First.CompoundGroup, (e, v) => e.CompoundGroup = v);
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmEditGroupDlg(entityOwner, entities).Run(owner);
        }
    }
}
