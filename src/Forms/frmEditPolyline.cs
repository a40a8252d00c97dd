using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits polylines: the vertex at the picked grip (one polyline only), the label text, where
    /// the label sits, its font size and the line colour.
    /// </summary>
    public class frmEditPolyline : frmEntityEditDlg<PolylineClass>
    {
        internal frmEditPolyline(IEntityOwner entityOwner, List<BaseEntity> entities, int grip)
            : base("Edit polyline", entityOwner, entities)
        {
            if (Single && grip >= 0 && grip < First.CoordsList.Count)
                AddCoords(string.Format("Vertex {0}", grip + 1), First.CoordsList[grip], (e, v) => e.CoordsList[grip] = v);
            AddText("Label", First.DisplayText, (e, v) => e.DisplayText = v);
            AddChoice("Label position", new object[] { PolylineClass.DisplayTextLocation.centre, PolylineClass.DisplayTextLocation.edge },
                First.DisplayTextLoc, (e, v) => e.DisplayTextLoc = (PolylineClass.DisplayTextLocation)v);
            AddNumber("Font size", First.FontSize, (e, v) => e.FontSize = (int)v, 0);
            AddColour("Colour", First.DrawingColor, (e, v) => e.DrawingColor = v);
        }

        /// <summary>
        /// editViewObj is the view object the edit started on; grip is the picked vertex, or -1.
        /// </summary>
        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities, IViewObject editViewObj, int grip)
        {
            return new frmEditPolyline(entityOwner, entities, grip).Run(owner);
        }
    }
}
