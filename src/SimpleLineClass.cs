/*
 * Represents a straight 3D segment between a start point and an end point held by BaseLineObj,
 * with rotation enabled by every constructor through InternalCreate. It adds no persisted fields,
 * so cloning, XML reading and XML writing defer to the base. Its own code supplies the status
 * text, the information lines, tab-separated copy text, the edit dialog and printing as one styled
 * line.
 */
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Drawing;
using System;
using System.Linq;
using System.Text;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Forms;
using System.Xml;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;
using Galmevo.Utils;


namespace Galmevo.EVLibrary
{
	public class SimpleLineClass : BaseLineObj
	{
        public SimpleLineClass()
            : base()
        {
            InternalCreate();
        }

        public SimpleLineClass(T3DVector aPt, T3DVector bPt)
            : base(aPt, bPt)
        {
            InternalCreate();
        }

        public SimpleLineClass(T3DVector aPt, T3DVector bPt, ILayer alayer)
            : base(aPt, bPt, alayer)
        {
            InternalCreate();
        }

        #region BaseObj Overrides
        /// <summary>
        /// Base data is copied before the type check, and no fields of this class are copied after
        /// it.
        /// </summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            base.AssignData(anObj, assignType);

            SimpleLineClass obj = anObj as SimpleLineClass;

            if (obj == null)
            {
                throw new System.ArgumentException("Attempted AssignData from non SimpleLineClass object");
            }
        }

        /// <summary>
        /// A fresh instance receives all of its data through AssignData.
        /// </summary>
        public override object Clone()
        {
            var lineObj = new SimpleLineClass();
            lineObj.AssignData(this);
            return lineObj;
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);

            XmlExtendedReader aReader = reader as XmlExtendedReader;
        }

    
        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            XmlExtendedWriter aWriter = writer as XmlExtendedWriter;
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            if (viewer is EVOpenGLControl)
                return new EVSimpleLineViewObj(this, viewer);
            else
                return null;
        }

        public override string GetStatusString()
        {
            return Properties.strResources.st3DArrow;
        }

        /// <summary>
        /// Adds the start point, the end point, the length, and the bearing and dip, before the
        /// base lines. Bearing and dip are both converted to bearing units and formatted with the
        /// BEARING and DIP_ANGLE number formats.
        /// </summary>
        public override void AddInformation(List<string> info, int grip)
        {
            info.Add(Properties.strResources.st3DArrow + " " + UIEditControlsMgr.ShowCoords(null, _StartCoords.X, _StartCoords.Y, _StartCoords.Z));
            info.Add(Properties.strResources.st3DArrowEnd + " " + UIEditControlsMgr.ShowCoords(null, _EndCoords.X, _EndCoords.Y, _EndCoords.Z));
            info.Add(UIEditControlsMgr.ShowMeasure(Properties.strResources.stLength, Length));
            info.Add(string.Format(Properties.strResources.stBearingDip, Utils.UnitsMgr.Convert(Bearing, Utils.UnitType.Bearing).ToString(UIEditControlsMgr.UINumberFormat("BEARING")), Utils.UnitsMgr.Convert(Dip, Utils.UnitType.Bearing).ToString(UIEditControlsMgr.UINumberFormat("DIP_ANGLE"))));

            base.AddInformation(info, grip);
        }


        /// <summary>
        /// Produces one tab-separated row: start X, Y, Z and end X, Y, Z at three decimals, then
        /// the type label and the layer name. A start of (1,2,3) begins the row with 1.000, 2.000
        /// and 3.000.
        /// </summary>
        public override string CopyText()
        {
            return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3:f3}\t{4:f3}\t{5:f3}\t{6}\t{7}", _StartCoords.X, _StartCoords.Y, _StartCoords.Z, 
                                                                                            _EndCoords.X, _EndCoords.Y, _EndCoords.Z, 
                                                                                        Properties.strResources.st3DArrow, 
                                                                                        this.Layer.Name);
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return frmEditSimpleLineClassDlg.Execute(AppUtils.MainForm, this.Owner, group);
        }

        /// <summary>
        /// Projects both ends to page points and draws one line with the layer's dash style and
        /// weight, in black in black-and-white mode and otherwise in the layer colour.
        /// </summary>
        public override void PrintRender(System.Drawing.Graphics gr, System.Drawing.Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
       
            Point start = viewport.WorldToRect(_StartCoords, rect);
            Point end = viewport.WorldToRect(_EndCoords, rect);

            Color lineCol = viewport.BlackAndWhite ? Color.Black : _Layer.LayerColor;
            using (Pen aPen = new Pen(lineCol))
            {
                aPen.DashStyle = EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
                aPen.Width = _Layer.LineWeight;
                gr.DrawLine(aPen, start, end);
            }
        }
        #endregion

        #region Internal code

        /// <summary>
        /// Shared by all constructors so that each instance can be rotated.
        /// </summary>
        private void InternalCreate()
        {
            _CanRotate = true;
        }
        #endregion
    }
}
