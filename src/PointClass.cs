/*
 * Models a point entity on a layer, extending BasePoint with an optional display text that it adds
 * to XML persistence, cloning and data assignment. It also supplies its own status and info
 * strings, clipboard text, OpenGL view object, print rendering and DXF output. Clone creates an
 * empty instance and copies through AssignData, where the base copies its data before the text is
 * taken. ReadXml and WriteXml handle the base data first and then the text, so both keep the same
 * order.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Text;
using System.Xml;
using Galmevo.Utils.IO;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Properties;
using Galmevo.Utils.UndoManager;
using Galmevo.EVLibrary.Classes;
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    [XSerializable]
    public class PointClass : BasePoint
    {
        /// <summary>
        /// Label printed beside the point. It is persisted under the "Tag" key and read back with a
        /// null default.
        /// </summary>
        private string _DisplayText;
        #region Properties
        public PointClass()
        {

        }
        public PointClass(T3DVector aPt, ILayer alayer) : base(aPt, alayer)
        {

        }
        public string DisplayText
        {
            get
            {
                return _DisplayText;
            }

            set
            {
                _DisplayText = value;
            }
        }
        #endregion
        #region Overrides
        public override string ToString()
        {
            return String.Format(strResources.stPointToString, UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z), Layer.Name);
        }

        public override object Clone()
        {
            PointClass result = new PointClass();
            result.AssignData(this);
            return result;
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);

            XmlExtendedReader exReader = reader as XmlExtendedReader;

            // The base reader has already consumed its own values at this point.
            _DisplayText = exReader.ReadString("Tag", null);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);

            XmlExtendedWriter exWriter = writer as XmlExtendedWriter;

            exWriter.WriteValue("Tag", _DisplayText);
        }

        public override void AssignData(Object anObj, AssignDataType assignType = AssignDataType.AllAndID)
        {
            // Any other type is rejected before the base copies anything, so a rejected call
            // leaves this object unchanged.
            if (!(anObj is PointClass BColl))
            {
                throw (new ArgumentException("Attempted AssignData from non PointClass object"));
            }

            base.AssignData(anObj, assignType);

            _DisplayText = BColl.DisplayText;

        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            // Only the OpenGL control gets a view object. Every other viewer gets null.
            if (viewer is EVOpenGLControl)
            {
                return new EVPointViewObj(this, viewer);
            }
            return null;
        }

        public override string GetStatusString()
        {
            return strResources.st3DPoint;
        }

        public override void AddInformation(List<String> info, int grip)
        {
            info.Add(strResources.st3DPoint + " " + UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z));

            base.AddInformation(info, grip);
        }

        public override string CopyText()
        {
            // Produces one tab-separated line: three coordinates with three decimals, then the
            // type label and the layer name. For example, coordinates 1.5, 2, 0 begin
            // "1.500\t2.000\t0.000".
            return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}",
                               _Coords.X, _Coords.Y, _Coords.Z, strResources.st3DPoint, Layer.Name);
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return frmEditPointDlg.Execute(Galmevo.WinForms.AppUtils.MainForm, this.Owner, group);
        }

        public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
            // Arm length of the printed cross in device units. Each line spans from 2 units before
            // to 2 units after the point.
            int size = 2;
            Color cPrint = GetColor(viewport.BlackAndWhite, viewport.UseLayerColor);

            using (Pen p = new Pen(cPrint))
            {
                Point pt = viewport.WorldToRect(_Coords, rect);
                gr.DrawLine(p, pt.X - size, pt.Y, pt.X + size, pt.Y);
                gr.DrawLine(p, pt.X, pt.Y - size, pt.X, pt.Y + size);
                if (!String.IsNullOrEmpty(_DisplayText))
                {
                    // The label is always drawn in black, whatever the cross color, with its
                    // top-left corner at the point.
                    gr.DrawString(_DisplayText, viewport.TextPrintFont, Brushes.Black, pt);
                }
            }
        }


        public override string GetID()
        {
            // Fixed identifier shared by every instance of this class.
            return "point";
        }

        public override bool WriteDXF(StringBuilder sb, int bestColor)
        {
            EVDxfHelper.WriteDxfPoint(sb, this.Layer.Name, bestColor, this._Coords);
            // Reports success unconditionally once the point has been appended.
            return true;
        }

        #endregion
    }
}
