/*
 * Builds the edit dialog for flat images: corner editors only when exactly one image is listed,
 * and a picture chooser always. On OK, the inherited appliers write each changed value into every
 * listed image as one undoable step.
 */
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits flat images: the top-left and bottom-right corners (one image only) and the picture.
    /// </summary>
    public class frmAddImageClassDlg : frmEntityEditDlg<FlatImageClass>
    {
        internal frmAddImageClassDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Image", entityOwner, entities)
        {
            if (Single)
            {
                // SetCorners takes both corners, so each applier passes a copy of the entity's
                // other current corner. When both corners change, the bottom-right applier runs
                // second and copies the top left that was just written.
                AddCoords("Top left", First.TopLeft, (e, v) => e.SetCorners(v, new T3DVector(e.BottomRight)));
                AddCoords("Bottom right", First.BottomRight, (e, v) => e.SetCorners(new T3DVector(e.TopLeft), v));
            }
            AddImage("Picture", (e, v) => e.Image = v);
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmAddImageClassDlg(entityOwner, entities).Run(owner);
        }
    }
}
