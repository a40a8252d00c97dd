/*
 * Holds an ordered list of 3D points as a contour line, which can be filled from an EVPolyline's
 * coordinates and printed one point per line. Clone builds an empty instance and lets AssignData
 * put in a list made by DeepCloneList from the source, so the copy's list is not the source's own
 * field.
 */
using System;
using System.Collections.Generic;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    public class ContourPolyline : ICloneable
    {
        public List<T3DVector> Line = new List<T3DVector>();

        public ContourPolyline() { }

        public ContourPolyline(EVPolyline poly) : this()
        {
            Line.AddRange(poly.CoordsList);
        }

        private void AssignData(object anObj, Galmevo.Utils.UndoManager.AssignDataType assignType)
        {
            ContourPolyline NewObj = anObj as ContourPolyline;
            if (NewObj == null)
                throw new ArgumentException("Attempted AssignData from non ContourPolyline object");
            // Replaces the list object rather than adding to it, so any points this instance
            // already held are dropped.
            Line = NewObj.Line.DeepCloneList<T3DVector>();
        }

        public override string ToString()
        {
            string result = "Line" + Environment.NewLine;
            foreach (T3DVector vec in Line)
                result += vec.ToString() + Environment.NewLine;
            return result;
        }
        public object Clone()
        {
            ContourPolyline result = new ContourPolyline();
            result.AssignData(this, Galmevo.Utils.UndoManager.AssignDataType.StandardXml);
            return result;
        }
    }
}
