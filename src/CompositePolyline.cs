/*
 * Groups several EVPolyline objects into one entity whose extents, origin and grips are all read
 * from those lines; only the OpenGL view gets a view object for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// One entity made of several polylines (for example the contours of a surface), drawn by
    /// EVCompositePolylineViewObj.
    /// </summary>
    public class CompositePolyline : BaseEntity
    {
        private List<EVPolyline> _Lines = new List<EVPolyline>();

        public IEnumerable<EVPolyline> Lines
        {
            get { return _Lines; }
        }

        public override IEnumerable<T3DVector> GetExtentPoints()
        {
            // The extents are every vertex of every line, in line order.
            return _Lines.SelectMany(l => l.CoordsList);
        }

        public override T3DVector GetOrigin()
        {
            // This needs at least one line with at least one vertex; an empty entity throws here.
            // It returns a copy of that vertex.
            return new T3DVector(_Lines[0].CoordsList[0]);
        }

        /// <summary>One grip per line: its first vertex, as the view object shows them.</summary>
        public override IEnumerable<T3DVector> Grips()
        {
            // Yields each line's stored first vertex, one grip for each line.
            return _Lines.Select(l => l.CoordsList[0]);
        }

        public override void AssignData(object anObj, AssignDataType assignType)
        {
            base.AssignData(anObj, assignType);
            CompositePolyline fromObj = anObj as CompositePolyline;
            if (fromObj == null)
                throw new ArgumentException("Attempted AssignData from non CompositePolyline object");
            // Each line is cloned, so the copy shares no polyline with its source.
            _Lines = fromObj._Lines.Select(l => (EVPolyline)l.Clone()).ToList();
        }

        public override object Clone()
        {
            CompositePolyline result = new CompositePolyline();
            result.AssignData(this);
            return result;
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            if (viewer is EVOpenGLControl)
                return new EVCompositePolylineViewObj(this, viewer);
            return null;
        }
    }
}
