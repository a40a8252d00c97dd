using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using DevExpress.XtraPrinting;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;
using Galmevo.Utils.IO;
using Galmevo.Utils;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Classes;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// This class is used to represdent an arrow.
    /// </summary>
    [XSerializable]
    public class ArrowClass : BaseLineObj
    {
        #region Fields

        private double _HeadSize = 8;
        #endregion

        #region Construction

        /// <summary>
        /// Constructor that defines the line attributes.
        /// </summary>
        public ArrowClass()
            : base()
        {
            InternalCreate();
        }

        ///<summary>
        /// Creates an arrow defined by the supplied vector to pick information from.
        ///</summary>
        ///<param name="aPt">The start of the arrow.</param>
        ///<param name="bPt">The head of the arrow.</param>
        public ArrowClass(T3DVector aPt, T3DVector bPt)
            : base(aPt, bPt)
        {
            InternalCreate();
        }

        ///<summary>
        /// Creates an arrow defined by the supplied vector to pick information from.
        ///</summary>
        ///<param name="aPt">The start of the arrow.</param>
        ///<param name="bPt">The head of the arrow.</param>
        ///<param name="alayer">The layer of the arrow.</param>
        public ArrowClass(T3DVector aPt, T3DVector bPt, ILayer alayer)
            : base(aPt, bPt, alayer)
        {
            InternalCreate();
        }

        #endregion

        #region Properties

        ///<summary>
        /// Gets or sets the size of the head.
        ///</summary>
        public double HeadSize
        {
            get { return _HeadSize; }
            set { _HeadSize = value; }
        }

        #endregion

        #region From BaseEntity / ICloneable

        /// <summary>
        /// Copys the properties froom one arrow to another.
        /// </summary>
        /// <param name="anObj"></param>
        /// <param name="assignType"></param>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            base.AssignData(anObj, assignType);
            ArrowClass fromObj = anObj as ArrowClass;
            if (fromObj == null)
            {
                throw new ArgumentException("Attempted AssignData from non ArrowClass object");
            }
            // The base data is assigned before the type check, so a wrong source type throws after
            // the base fields have already been overwritten.
            _HeadSize = fromObj._HeadSize;
        }

        ///<summary>
        /// Returns a cloned copy of this object.
        ///</summary>
        ///<returns>A cloned copy of this object.</returns>
        public override object Clone()
        {
            ArrowClass Result = new ArrowClass();
            Result.AssignData(this);
            return Result;
        }

        ///<summary>
        /// Reads the xml snippet for this object.
        ///</summary>
        ///<param name="reader">The stream reader to use.</param>
        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
            XmlExtendedReader xmlEr = reader as XmlExtendedReader;
            // A value of 4 is used when the file has no HeadSize, while a new arrow defaults to 8
            // or the user setting.
            _HeadSize = xmlEr.ReadDouble("HeadSize", 4);
        }

        ///<summary>
        /// Writes the xml snippet for this object.
        ///</summary>
        ///<param name="writer">The stream writer to use.</param>
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter xmlEw = writer as XmlExtendedWriter;
            xmlEw.WriteValue("HeadSize", _HeadSize);
        }
        #endregion

        #region From IEntityObject

        public override IViewObject GetViewObject(IDataView viewer)
        {
            if (viewer is EVOpenGLControl)
                return new EVArrowViewObj(this, viewer);
            return null;
        }

        ///<summary>
        /// Used to populate the status text area.
        ///</summary>
        ///<returns>The text description to use.</returns>
        public override string GetStatusString()
        {
            return Properties.strResources.st3DArrow;
        }

        /// <summary>
        /// Adds the information about this drawn entity to the information dialog.
        /// </summary>
        /// <param name="info">The string collection to add to.</param>
        /// <param name="grip">The grip the user is pointing at.</param>
        public override void AddInformation(List<string> info, int grip)
        {
            info.Add(Properties.strResources.st3DArrow + " " + UIEditControlsMgr.ShowCoords(null, _StartCoords.X, _StartCoords.Y, _StartCoords.Z));
            info.Add(Properties.strResources.st3DArrowEnd + " " + UIEditControlsMgr.ShowCoords(null, _EndCoords.X, _EndCoords.Y, _EndCoords.Z));
            info.Add(UIEditControlsMgr.ShowMeasure(Properties.strResources.stLength, this.Length));
            info.Add(string.Format(Properties.strResources.stBearingDip,
                UnitsMgr.Convert(Bearing, UnitType.Angle).ToString(UIEditControlsMgr.UINumberFormat("BEARING")),
                UnitsMgr.Convert(Dip, UnitType.Angle).ToString(UIEditControlsMgr.UINumberFormat("DIP_ANGLE"))));

            base.AddInformation(info, grip);
        }

        /// <summary>
        /// Compiles information to be entered onto the Copy List
        /// </summary>
        public override string CopyText()
        {
            return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3:f3}\t{4:f3}\t{5:f3}\t{6}",
                _StartCoords.X,_StartCoords.Y,_StartCoords.Z,_EndCoords.X,_EndCoords.Y,_EndCoords.Z,
                Properties.strResources.st3DArrow,Layer.Name);
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return frmEditArrowDlg.Execute(Galmevo.WinForms.AppUtils.MainForm, Owner, group);
        }

        #endregion

        #region From IPrintRenderEntity

        public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
            // The head size is in pixels and is converted to document units. A non-zero
            // screenPrint halves it.
            float szHead = GraphicsUnitConverter.Convert((float)_HeadSize, GraphicsUnit.Pixel, GraphicsUnit.Document);
            if (screenPrint != 0)
                szHead = szHead / 2.0F;
            const float TanEl = 0.5f;

            Point p1, p2;
            p1 = viewport.WorldToRect(_StartCoords, rect);
            p2 = viewport.WorldToRect(_EndCoords, rect);
            float distX = p2.X - p1.X;    // dx
            float distY = p2.Y - p1.Y;    // dy , slope dy / dx
            float dist = (float)Math.Sqrt(distX * distX + distY * distY);
            // Start and end points that fall on the same device point draw nothing, which also
            // avoids a division by zero.
            if (dist == 0)
                return;

            distX = distX / dist;
            distY = distY / dist;

            // draw arrow line
            Color clrLine = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
            using (var pn = new Pen(clrLine))
            {
                pn.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
                pn.Width = (float)_Layer.LineWeight;
                gr.DrawLine(pn, p1.X, p1.Y, p2.X, p2.Y);
            }

            // draw arrow head

            using (Brush br = new SolidBrush(clrLine))
            {
                Point[] ppts = new Point[3];
                ppts[0] = p2;
                // The two base corners lie szHead back along the unit direction and spread by
                // TanEl either side. A TanEl of 0.5 gives a head half as wide on each side as it
                // is long.
                ppts[1] = new Point(Convert.ToInt32(p2.X - szHead * (distX + distY * TanEl)),
                    Convert.ToInt32(p2.Y + szHead * (distX * TanEl - distY)));
                ppts[2] = new Point(Convert.ToInt32(p2.X - szHead * (distX - distY * TanEl)),
                    Convert.ToInt32(p2.Y - szHead * (distX * TanEl + distY)));
                gr.FillPolygon(br, ppts);

            }

        }
        #endregion

        #region Local Functions

        ///<summary>
        ///Code shared by all constructors
        ///</summary>
        private void InternalCreate()
        {
            // A user-stored default overrides the 8 set on the field, and this runs in every
            // constructor.
            _HeadSize = Galmevo.WinForms.AppUtils.UserData.asDouble("ArrowHeadDefaultSize", _HeadSize);
            // Arrows can be rotated.
            _CanRotate = true;
        }

        #endregion
    }
}//namespace Galmevo.EVLibrary
