using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits text labels: location (one label only), text, size, style, and turning the text to
    /// face the given view (as the text tool places new text).
    /// </summary>
    public class frmEditTextClassDlg : frmEntityEditDlg<TextClass>
    {
        internal frmEditTextClassDlg(IEntityOwner entityOwner, List<BaseEntity> entities, IEditView view)
            : base("Edit text", entityOwner, entities)
        {
            if (Single)
                AddCoords("Coordinates", First.Coords, (e, v) => e.Coords = v);
            AddText("Text", First.Text, (e, v) => e.Text = v, true);
            AddNumber("Text size", First.TextSize, (e, v) => e.TextSize = v, 2);
            AddChoice("Style", frmEditSimpleTextDlg.FontStyles, First.TextStyle, (e, v) => e.TextStyle = (FontStyle)v);
            CheckBox face = AddCheck("Face the view", false, (e, v) =>
            {
                if (v)
                {
                    e.Normal = view.ScreenNormal;
                    e.UpVector = view.UpVector;
                }
            });
            face.Enabled = view != null;
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities, IEditView view)
        {
            return new frmEditTextClassDlg(entityOwner, entities, view).Run(owner);
        }
    }
}
