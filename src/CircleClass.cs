/*
 * Models a circle by its centre, unit plane normal and radius. GetVertex turns these into a
 * polygon of 36 or 72 vertices, which extents, grips, DXF export and printing all reuse. Grip 0
 * moves the centre through the base class; grips 1 to 4 sit at the quarter points of that polygon
 * and resize the circle. Rotations and transform moves carry the normal along by transforming a
 * tip one unit from the centre. Any radius set through the property is capped at MAX_RADIUS, and
 * copying, cloning and XML keep the normal, radius, fine flag and centre cross together.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Xml;
using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// A circle in 3D: a centre (Coords), the normal of its plane and a radius. It is drawn as a
    /// polygon of VertexCount vertices. Grip 0 is the centre; grips 1 to 4 are the quarter points,
    /// and moving one of them changes the radius.
    /// </summary>
    [XSerializable]
    public class CircleClass : BasePoint
    {
        /// <summary>
        /// The Radius setter clamps larger values to this, so 250000 becomes 100000.
        /// </summary>
        public const double MAX_RADIUS = 100000;

        /// <summary>
        /// The four quarter grips follow the centre grip 0 and are spaced a quarter of the polygon
        /// apart.
        /// </summary>
        private const int QUARTER_GRIPS = 4;

        /// <summary>
        /// By default the circle is horizontal (normal +Z) with radius 1. ReadXml falls back to the
        /// same radius when none is stored.
        /// </summary>
        private T3DVector _Normal = new T3DVector(0, 0, 1);
        private double _Radius = 1;
        private bool _Fine;
        private bool _CentreCross = true;

        public CircleClass()
        {
            _CanRotate = true;
        }

        /// <param name="centre">The centre of the circle.</param>
        /// <param name="normal">The normal of the circle's plane.</param>
        /// <param name="radius">The radius.</param>
        /// <param name="alayer">The layer of the circle.</param>
        /// <param name="fine">Draws the circle with twice the vertices.</param>
        public CircleClass(T3DVector centre, T3DVector normal, double radius, ILayer alayer, bool fine)
            : base(centre, alayer)
        {
            // The normal is stored at unit length. In GetVertex the second in-plane vector, normal
            // cross u, then also has unit length, so the vertices lie exactly at the radius.
            _Normal = normal.Normalized();
            _Radius = radius;
            _Fine = fine;
            _CanRotate = true;
        }

        #region Properties
        public double Radius
        {
            get { return _Radius; }
            set { _Radius = Math.Min(MAX_RADIUS, value); }
        }

        /// <summary>Whether a cross marks the centre.</summary>
        public bool CentreCross
        {
            get { return _CentreCross; }
        }

        /// <summary>A circle always closes on itself.</summary>
        public bool IsComplete
        {
            get { return true; }
        }

        public int VertexCount
        {
            // Fine doubles the count, giving steps of 5 degrees instead of 10.
            get { return _Fine ? 72 : 36; }
        }
        #endregion

        /// <summary>
        /// Gets a vertex of the polygon that draws the circle, counterclockwise about the normal.
        /// </summary>
        public T3DVector GetVertex(int index)
        {
            // Two unit vectors in the circle's plane: u is horizontal where the plane allows.
            T3DVector u = T3DVector.CrossProduct(new T3DVector(0, 0, 1), _Normal);
            // When the normal is vertical, its cross product with Z vanishes, so X is used
            // instead. For normal (0,0,1), u is (1,0,0) and v is (0,1,0), so vertex 0 lies one
            // radius along X from the centre.
            if (u.Magnitude() < 1e-9)
                u = new T3DVector(1, 0, 0);
            u.Normalize();
            T3DVector v = T3DVector.CrossProduct(_Normal, u);
            // With 36 vertices, index 9 gives an angle of pi/2, the point one radius along v.
            // Indices outside 0..VertexCount-1 wrap round the circle.
            double angle = 2 * Math.PI * index / VertexCount;
            return _Coords + (_Radius * Math.Cos(angle)) * u + (_Radius * Math.Sin(angle)) * v;
        }

        #region Grips and moves
        public override IEnumerable<T3DVector> Grips()
        {
            for (int i = 0; i < GripCount(); i++)
                yield return GetGrip(i);
        }

        public override T3DVector GetGrip(int grip)
        {
            // Any grip index below 1, not only 0, returns the centre.
            if (grip < 1)
                return _Coords;
            // The multiplication comes before the integer division. With 36 vertices, grips 1 to 4
            // map to vertices 0, 9, 18 and 27; with 72 vertices they map to 0, 18, 36 and 54.
            return GetVertex((grip - 1) * VertexCount / QUARTER_GRIPS);
        }

        public override int GripCount()
        {
            return QUARTER_GRIPS + 1;
        }

        public override void Move(T3DVector offset, int grip)
        {
            if (grip < 1)
            {
                base.Move(offset, grip);
                return;
            }
            // A quarter point moved by offset sets the radius to its new distance from the centre.
            Radius = T3DVector.Distance3D(GetGrip(grip) + offset, _Coords);
            AfterMove();
        }

        public override void Rotate(double angleRotate, T3DVector normal, T3DTransform trans)
        {
            base.Rotate(angleRotate, normal, trans);
            // The normal is turned by transforming the centre and a tip one unit along it, then
            // renormalising their difference. This relies on ApplyTransform changing the vectors
            // passed to it.
            T3DVector tip = _Coords + _Normal;
            trans.ApplyTransform(_Coords);
            trans.ApplyTransform(tip);
            _Normal = (tip - _Coords).Normalized();
            AfterMove();
        }

        public override void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotation, bool provUndo)
        {
            // The tip is taken before the base call moves the centre, so it is the old centre plus
            // the normal. After the same transform moves the tip, tip minus the new centre gives
            // the new normal.
            T3DVector tip = _Coords + _Normal;
            base.TransformMove(aMoveTrans, scale, angle, rotation, provUndo);
            aMoveTrans.ApplyTransform(tip);
            _Normal = (tip - _Coords).Normalized();
            // Scaling goes through the property, so radius 3 with scale 2 becomes 6, and anything
            // past MAX_RADIUS is capped.
            Radius = _Radius * scale;
        }

        public override IEnumerable<T3DVector> GetExtentPoints()
        {
            for (int i = 0; i < VertexCount; i++)
                yield return GetVertex(i);
        }
        #endregion

        #region From BaseEntity / ICloneable
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            base.AssignData(anObj, assignType);
            CircleClass fromObj = anObj as CircleClass;
            if (fromObj == null)
                throw new ArgumentException("Attempted AssignData from non CircleClass object");
            // The normal is copied into a new vector so the two circles do not share it.
            _Normal = new T3DVector(fromObj._Normal);
            _Radius = fromObj._Radius;
            _Fine = fromObj._Fine;
            _CentreCross = fromObj._CentreCross;
        }

        public override object Clone()
        {
            CircleClass result = new CircleClass();
            result.AssignData(this);
            return result;
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
            XmlExtendedReader xmlEr = reader as XmlExtendedReader;
            // Fields are read in the order WriteXml writes them. The defaults 1, false and true
            // match the field initialisers.
            _Normal = (T3DVector)xmlEr.ReadObjectValue("Normal");
            _Radius = xmlEr.ReadDouble("Radius", 1);
            _Fine = xmlEr.ReadBool("Fine", false);
            _CentreCross = xmlEr.ReadBool("CentreCross", true);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter xmlEw = writer as XmlExtendedWriter;
            xmlEw.WriteValue("Normal", _Normal);
            xmlEw.WriteValue("Radius", _Radius);
            xmlEw.WriteValue("Fine", _Fine);
            xmlEw.WriteValue("CentreCross", _CentreCross);
        }
        #endregion

        #region From IEntityObject
        public override IViewObject GetViewObject(IDataView viewer)
        {
            // Only the OpenGL view gets a view object; any other view gets null.
            if (viewer is EVOpenGLControl)
                return new EVCircleViewObj(this, viewer);
            return null;
        }

        public override string GetStatusString()
        {
            return Properties.strResources.st3DCircle;
        }

        public override void AddInformation(List<string> info, int grip)
        {
            // The circle's line and its radius line come before whatever the base class adds.
            info.Add(Properties.strResources.st3DCircle + " " + UIEditControlsMgr.ShowCoords(null, _Coords.X, _Coords.Y, _Coords.Z));
            info.Add(UIEditControlsMgr.ShowMeasure(Properties.strResources.stRadius, _Radius));
            base.AddInformation(info, grip);
        }

        public override bool WriteDXF(StringBuilder sb, int bestColor)
        {
            // The export uses the same polygon that GetExtentPoints yields, so the DXF shape has
            // VertexCount vertices.
            EVDxfHelper.WriteDxfPolyline(sb, Layer.Name, bestColor, new List<T3DVector>(GetExtentPoints()), true);
            return true;
        }

        public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
            Point[] pts = new Point[VertexCount];
            // Each polygon vertex is mapped into the page rectangle by the viewport.
            for (int i = 0; i < VertexCount; i++)
                pts[i] = viewport.WorldToRect(GetVertex(i), rect);
            // Black-and-white prints use black; otherwise the pen takes the layer colour. Its
            // width is the layer's line weight and its dash style comes from the layer's line
            // style. The pen is disposed after drawing.
            using (Pen pn = new Pen(viewport.BlackAndWhite ? Color.Black : Layer.LayerColor, (float)Layer.LineWeight))
            {
                pn.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(Layer.LineStyle);
                gr.DrawPolygon(pn, pts);
            }
        }
        #endregion
    }
}
