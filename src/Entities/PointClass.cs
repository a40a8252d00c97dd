/*
 * Represents a 3D point entity built on BasePoint, with an optional display text that is saved
 * under the XML key "Tag", copied by AssignData and Clone, and printed beside the point. It also
 * supplies status and info strings, tab-separated copy text, DXF output and an edit dialog. A view
 * object is created only for OpenGL viewers.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using Galmevo.EVLibrary.DataViews.ViewObjects;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils;
using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;


namespace Galmevo.EVLibrary.Entities
{
    [XSerializable]
    public class PointClass : BasePoint
    {
        /// <summary>
        /// Optional label; when null or empty, nothing is printed beside the point.
        /// </summary>
        string _DisplayText;

        #region Public methods

        #region Constructors
        
        public PointClass()
        {
        }

        public PointClass(T3DVector aPt, ILayer alayer): base(aPt, alayer)
        {
        }
        #endregion


        public string DisplayText
        {
            get { return _DisplayText; }
            set { _DisplayText = value; }
        }

        public override string ToString()
        {
            return string.Format(EVLibrary.Properties.strResources.stPointToString, UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z), Layer.Name);
        }

        public override object Clone()
        {
            // The new point gets its state through AssignData, so base data and display text are
            // copied by the same path.
            var aCirc = new PointClass();
            aCirc.AssignData(this);
            return aCirc;
        }

        public override void ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
            var sr = reader as XmlExtendedReader;
            // Base fields are read before the label, in the same order WriteXml writes them.
            _DisplayText = sr.ReadString("Tag", null);
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            var wr = writer as XmlExtendedWriter;
            wr.WriteValue("Tag", _DisplayText);
        }

        public override void AssignData(object anObj, AssignDataType assignType)
        {
            PointClass pt = anObj as PointClass;
            // The type check runs before base.AssignData, so a source of the wrong type leaves
            // this point unchanged.
            if (pt == null)
            {
                throw new ArgumentException("Attempted AssignData from non PointClass object");
            }

            base.AssignData(anObj, assignType);
            _DisplayText = pt.DisplayText;
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            if (viewer is EVOpenGLControl)
            {
                return new EVPointViewObj(this, viewer);
            }

            // Any viewer other than EVOpenGLControl gets no view object.
            return null;
        }

        public override string GetStatusString()
        {
            return EVLibrary.Properties.strResources.st3DPoint;
        }

        public override void AddInformation(List<string> info, int grip)
        {
            info.Add(EVLibrary.Properties.strResources.st3DPoint + " " + UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z));
            base.AddInformation(info, grip);
        }

        public override string CopyText()
        {
            // Z is multiplied by UnitsMgr.ZDirection, so if it is -1, coords (1, 2, 3) copy as
            // "1.000\t2.000\t-3.000" followed by the type text and layer name.
            return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}", _Coords.X, _Coords.Y, _Coords.Z * UnitsMgr.ZDirection, EVLibrary.Properties.strResources.st3DPoint, Layer.Name);
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            // Only the owner and the group reach the dialog; the manager, view object and grip are
            // ignored.
            return frmEditPointDlg.Execute(AppUtils.MainForm, Owner, group);
        }

        public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport)
        {
            Color theColor = GetColor(viewport.BlackAndWhite,viewport.UseLayerColor);
            using (var pen = new Pen(theColor))
            {
                var pt = viewport.WorldToRect(_Coords, rect);
                // Draws a cross centred on the projected point, with arms 5 pixels long on each
                // side.
                gr.DrawLine(pen, pt.X -5, pt.Y, pt.X + 5, pt.Y);
                gr.DrawLine(pen, pt.X, pt.Y - 5, pt.X, pt.Y + 5);

                if (!String.IsNullOrEmpty(_DisplayText))
                {
                    // The label is always black, whatever the black-and-white or layer-colour
                    // settings.
                    gr.DrawString(_DisplayText, viewport.TextPrintFont, Brushes.Black, pt);
                }

            }
        }

        public override string GetID()
        {
            return "point";
        }

        public override bool WriteDXF(StringBuilder sb, int bestColor)
        {
            EVDxfHelper.WriteDxfPoint(sb, Layer.Name, bestColor, _Coords);
            // Always reports success.
            return true;
        }
        #endregion
    }
}
