/*
 * Builds a north point edit dialog on the generic entity editor. Each field is seeded from First
 * and carries a lambda that writes the value back into a north point. The System namespace is
 * needed for Math.PI in the bearing conversion.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Galmevo.EVLibrary.Forms
{
    /// <summary>
    /// Edits north points: location (one only), bearing in degrees (stored in radians), radius,
    /// scale, the two geo-reference pairs, the EPSG code and whether it always prints.
    /// </summary>
    public class frmEditNorthPointDlg : frmEntityEditDlg<NorthPointClass>
    {
        internal frmEditNorthPointDlg(IEntityOwner entityOwner, List<BaseEntity> entities)
            : base("Edit north point", entityOwner, entities)
        {
            if (Single)
                AddCoords("Coordinates", First.Coords, (e, v) => e.Coords = v);
            // The bearing is shown in degrees and converted back to radians on write. For example,
            // a stored 1.5708 shows as about 90, and typing 180 stores about 3.1416.
            AddNumber("Bearing (degrees)", First.Bearing * 180.0 / Math.PI, (e, v) => e.Bearing = v * Math.PI / 180.0, 2);
            AddNumber("Radius", First.Radius, (e, v) => e.Radius = v);
            AddNumber("Scale", First.Scale, (e, v) => e.Scale = v);
            AddNumber("X reference", First.XRef, (e, v) => e.XRef = v);
            AddNumber("Y reference", First.YRef, (e, v) => e.YRef = v);
            // The latitude and longitude fields, in both geo-reference pairs, pass 8 as the final
            // argument, unlike the plain reference numbers.
            AddNumber("Latitude", First.Latitude, (e, v) => e.Latitude = v, 8);
            AddNumber("Longitude", First.Longitude, (e, v) => e.Longitude = v, 8);
            AddNumber("X reference 2", First.XRef2, (e, v) => e.XRef2 = v);
            AddNumber("Y reference 2", First.YRef2, (e, v) => e.YRef2 = v);
            AddNumber("Latitude 2", First.Latitude2, (e, v) => e.Latitude2 = v, 8);
            AddNumber("Longitude 2", First.Longitude2, (e, v) => e.Longitude2 = v, 8);
            AddText("EPSG code", First.EPSGCode, (e, v) => e.EPSGCode = v);
            AddCheck("Always print", First.AlwaysPrint, (e, v) => e.AlwaysPrint = v);
        }

        public static bool Execute(IWin32Window owner, IEntityOwner entityOwner, List<BaseEntity> entities)
        {
            return new frmEditNorthPointDlg(entityOwner, entities).Run(owner);
        }
    }
}
