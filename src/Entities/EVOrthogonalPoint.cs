/*
 * A point entity that carries a bearing, a burden and a spacing. The point's coordinates act as
 * the origin, and the burden and spacing offsets are rotated about the Z axis by the negative
 * bearing. The Enabled flag chooses the green or gray display color. Moving the point raises
 * RequiresReCalc. Copies and clones take the three parameters through AssignData, and the point is
 * drawn only in an OpenGL viewer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Galmevo.EVLibrary.ViewObjects;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Properties;
namespace Galmevo.EVLibrary.Entities
{


    public class EVOrthogonalPoint : BasePoint
    {
        /// <summary>
        /// Colors returned by DisplayColor: green when Enabled is true, gray otherwise.
        /// </summary>
        private static readonly Color EnabledColor = Color.Green;
        private static readonly Color DisabledColor = Color.Gray;
        protected static Pen EnabledPen = Pens.Green;

        protected static Pen DisabledPen = Pens.Gray;

        protected static Brush EnabledBrush = Brushes.Green;

        protected static Brush DisabledBrush = Brushes.Gray;

        protected static Pen BWPen = Pens.Black;

        protected static Brush BWBrush = Brushes.Black;

        /// <summary>
        /// Offsets in GetBurdenEnd, GetSpacingEnd and GetGrip are rotated about Z by the negative
        /// of this value.
        /// </summary>
        protected double _Bearing;

        protected double _Burden;
        protected double _Spacing;

        protected bool _Enabled;

        protected PolylineClass _Polygon;

        public Color DisplayColor
        {
            get
            {
                if (!_Enabled)
                {
                    return EVOrthogonalPoint.DisabledColor;
                }
                return EVOrthogonalPoint.EnabledColor;
            }
        }
        [Category("Parameters"), Description("Bearing"), DefaultValue(0.0), BrowsableAttribute(false)]
        [Localizable(true)]
        [Bindable(false)]
        [ReadOnly(true)]
        public double Bearing { get { return this._Bearing; } set { this._Bearing = value; } }
        [Category("Parameters"), Description("Burden"), DefaultValue(30.0), BrowsableAttribute(false)]
        [Localizable(true)]
        [Bindable(false)]
        [ReadOnly(true)]
        public double Burden { get { return this._Burden; } set { this._Burden = value; } }

        [Category("Parameters"), Description("Spacing"), DefaultValue(30.0), BrowsableAttribute(false)]
        [Bindable(false)]
        [Localizable(true)]
        [ReadOnly(true)]
        public double Spacing { get { return this._Spacing; } set { this._Spacing = value; } }

        [Browsable(false)]
        [Bindable(false)]
        [Description("Need this to set off an island balance calc")]
        [ReadOnly(false)]
        public bool RequiresReCalc { get; set; }

        [Category("Design"), DefaultValue(true)]
        [Description("Apply the new M Code if blast is manually timed")]
        public bool ApplyToManuallyTimed { get; set; }
        [Browsable(false)]
        [ReadOnly(false)]
        public bool Enabled { get { return this._Enabled; } set { this._Enabled = value; } }
        [Browsable(false)]
        [ReadOnly(false)]
        public PolylineClass Polygon { get { return this._Polygon; } set { this._Polygon = value; } }

        /// <summary>
        /// Builds a new one-element list holding the current Coords on every read, so changes to
        /// the list do not reach the entity.
        /// </summary>
        public List<T3DVector> TestCoords
        {
            get
            {
                var items = new List<T3DVector>();
                items.Add(this.Coords);
                return items;
            }
        }

        public EVOrthogonalPoint()
        {
        }

        public EVOrthogonalPoint(T3DVector aPt, ILayer alayer)
            : base(aPt, alayer)
        {
        }

        public override void AddInformation(List<string> info, int grip)
        {
            info.Add(strResources.stOrthogonalPointInfo + " " +
            UIEditControlsMgr.ShowCoords(null, this.Coords.X, this.Coords.Y, this.Coords.Z));
            base.AddInformation(info, grip);
        }

        /// <summary>
        /// Sets RequiresReCalc before the base handling runs, so any move marks the point for
        /// recalculation.
        /// </summary>
        public override void AfterMove()
        {
            RequiresReCalc = true;
            base.AfterMove();
        }

        /// <summary>
        /// Runs the base copy first, then throws if the source is not an EVOrthogonalPoint. Only
        /// bearing, burden and spacing are copied here, so Enabled, Polygon and RequiresReCalc keep
        /// their current values.
        /// </summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            base.AssignData(anObj, assignType);
            var ep = anObj as EVOrthogonalPoint;
            if (ep == null)
                throw new ArgumentException("Attempted AssignData from non EVOrthogonalPoint object");
            this._Bearing = ep._Bearing;
            this._Burden = ep._Burden;
            this._Spacing = ep._Spacing;
        }

        /// <summary>
        /// Starts from a fresh point and fills it through the AssignData path.
        /// </summary>
        public override object Clone()
        {
            var res = new EVOrthogonalPoint();
            res.AssignData(this);
            return res;
        }

        /// <summary>
        /// Gives a tab-separated line of X, Y and Z to three decimals, a label and the layer name;
        /// for example, an X of 1.5 becomes "1.500".
        /// </summary>
        public override string CopyText()
        {
            return String.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}",
                this._Coords.X, this._Coords.Y, this._Coords.Z, strResources.stOrthogonalPoint, this.Layer.Name);
        }

        /// <summary>
        /// Always returns false, so this entity offers no interactive edit through the tool
        /// manager.
        /// </summary>
        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return false;
        }

        /// <summary>
        /// Takes the offset (0, Burden, 0), rotates it about Z by minus Bearing and adds it to the
        /// point. With bearing 0 and burden 30, the end lies 30 units along +Y from the point.
        /// </summary>
        public T3DVector GetBurdenEnd()
        {
            var Res = new T3DVector(0, this._Burden, 0);
            Res.Rotate(T3DVector.ZUnitVector, -this._Bearing);
            Res.AddVector(this._Coords);
            return Res;
        }

        /// <summary>
        /// Grip 0 is the point itself, and grip 1 is the same position as GetSpacingEnd. Grip 2
        /// lies along the burden direction at three times the burden; with burden 30 that is 90
        /// units out. Any other index returns null, which matches GripCount of 3.
        /// </summary>
        public override T3DVector GetGrip(int grip)
        {
            if (grip == 0)
                return this._Coords;
            if (grip == 1)
            {
                var Res = new T3DVector(this._Spacing, 0, 0);
                Res.Rotate(T3DVector.ZUnitVector, -this._Bearing);
                Res.AddVector(this._Coords);
                return Res;
            }
            if (grip == 2)
            {
                var Res = new T3DVector(0, 3 * this._Burden, 0);
                Res.Rotate(T3DVector.ZUnitVector, -this._Bearing);
                Res.AddVector(this._Coords);
                return Res;
            }
            return null;
        }

        public T3DVector GetSpacingEnd()
        {
            var Res = new T3DVector(this._Spacing, 0, 0);
            Res.Rotate(T3DVector.ZUnitVector, -this._Bearing);
            Res.AddVector(this._Coords);
            return Res;
        }

        public override string GetStatusString()
        {
            return strResources.stOrthogonalPointStatus;
        }

        /// <summary>
        /// Non-OpenGL viewers get null, so the point is not drawn in them.
        /// </summary>
        public override IViewObject GetViewObject(IDataView viewer)
        {
            if (!(viewer is EVOpenGLControl))
            {
                return null;
            }
            return new EVOrthogonalPointViewObj(this, viewer);
        }

        public override int GripCount()
        {
            return 3;
        }

        public override string ToString()
        {
            return strResources.stOrthogonalPointToString;
        }
    }
}
