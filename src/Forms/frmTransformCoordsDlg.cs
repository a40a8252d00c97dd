using System;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Asks how to transform the selection: the base point, where it moves to, the rotation about
    /// the vertical through the base point, and the scale.
    /// </summary>
    public class frmTransformCoordsDlg : frmDlgBase
    {
        internal readonly ucCoordsEdit ucFrom;
        internal readonly ucCoordsEdit ucTo;
        internal readonly NumericUpDown numAngle;
        internal readonly NumericUpDown numScale;

        internal frmTransformCoordsDlg(T3DVector origin, T3DVector destination)
        {
            Text = "Transform coordinates";
            ucFrom = AddRow("From (base point)", new ucCoordsEdit { Coords = origin });
            ucTo = AddRow("To", new ucCoordsEdit { Coords = destination });
            numAngle = AddRow("Rotation (degrees, anticlockwise)", NewNumber(0, 4));
            numScale = AddRow("Scale", NewNumber(1, 6));
        }

        /// <summary>
        /// On OK, origin and destination take the entered points, angle the rotation in radians
        /// (anticlockwise about Z) and scale the scale factor; returns true. On Cancel returns
        /// false with angle 0 and scale 1 and both points untouched.
        /// </summary>
        public static bool Execute(IWin32Window owner, T3DVector origin, T3DVector destination, out double angle, out double scale)
        {
            angle = 0.0;
            scale = 1.0;
            using (frmTransformCoordsDlg dlg = new frmTransformCoordsDlg(origin, destination))
            {
                if (dlg.ShowModal(owner) != DialogResult.OK)
                    return false;
                origin.AssignValues(dlg.ucFrom.Coords);
                destination.AssignValues(dlg.ucTo.Coords);
                angle = (double)dlg.numAngle.Value * Math.PI / 180.0;
                scale = (double)dlg.numScale.Value;
                return true;
            }
        }
    }
}
