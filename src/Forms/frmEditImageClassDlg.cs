using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits placed images: the anchor point (one image only), the width (the height follows the
    /// picture's aspect) and the picture.
    /// </summary>
    public class frmEditImageClassDlg : frmEntityEditDlg<ImageClass>
    {
        internal frmEditImageClassDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Edit image", entityOwner, entities)
        {
            if (Single)
                AddCoords("Coordinates", First.Coords, (e, v) => e.Coords = v);
            AddNumber("Width", First.Width, (e, v) => e.Width = v);
            AddImage("Picture", (e, v) => e.Image = v);
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmEditImageClassDlg(entityOwner, entities).Run(owner);
        }
    }
}
