/*
 * Holds an ordered list of 3D coordinates and treats it as a point cloud, an open polyline or a
 * closed polygon, according to _PolylineType. It adds an optional display text, stored in XML
 * under "Tag", and a focused grip index that is clamped to the end of the list. The status text,
 * information lines, printing and DXF export each switch on the same type value. Clone makes an
 * empty instance and fills it through AssignData, which copies the base data and then the display
 * text. Printing projects every coordinate onto the page first, then draws crosses, connected
 * lines or an outlined polygon.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using OpenTK.Graphics.OpenGL;

using Galmevo.Utils.IO;

using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.Drawing;
using Galmevo.Utils.Drawing.OpenGL;
using Galmevo.Utils.Drawing.DirectX;
using Galmevo.WinForms;

using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;

namespace Galmevo.EVLibrary.Entities
{
	[XSerializable()]
	public class PolylineClass : BasePolyline,IXmlSerializable
	{
		private string        _DisplayText;
		/// <summary>
		/// Starts at -1 until a grip is assigned through FocusedGrip.
		/// </summary>
		private int           _FocusedGrip = -1;
		
		public PolylineClass()
		{
		}

		public PolylineClass(PolylineClassType atype)
			: base(atype)
		{
		}

		public PolylineClass(PolylineClassType atype,ILayer layer)
			: base(atype,layer)
		{
		}

		/// <summary>
		/// A closed EVPolyline becomes a Polygon and an open one becomes a Polyline, so this
		/// constructor never produces the Points type; its coordinates are appended to the base
		/// list and its colour is copied.
		/// </summary>
		public PolylineClass(ILayer layer,EVPolyline poly)
			: base(poly.Closed ? PolylineClassType.Polygon : PolylineClassType.Polyline,layer)
		{
            _Coords.AddRange(poly.CoordsList);
            DrawingColor=poly.DrawingColor;
		}

		// This is index of grip that will be displayed in Properties bar.
		#region Properties
		public int FocusedGrip
		{
			get {return _FocusedGrip;}
			// Only values past the end are clamped: with 3 coordinates a value of 7 becomes 2.
			// Negative values pass through unchanged, and on an empty list any positive value
			// becomes -1.
			set 
			{
				if(value>_Coords.Count-1)                   // If we do not condition this set, doing a MergeCoords sets focus wrongly
				{
					_FocusedGrip=_Coords.Count-1;           // Select the last grip.
				}
				else
				{
					_FocusedGrip=value;           
				}
			}
		}

		public string ID
		{
			get 
			{
                // Types other than Points and Polyline fall through to the polygon format; every
                // format receives the layer name and the coordinate count.
                switch (_PolylineType)
                {
                    case PolylineClassType.Points:
                        return string.Format(Properties.strResources.stPolylineClassID1,_Layer.Name,_Coords.Count);
                    case PolylineClassType.Polyline:
                        return string.Format(Properties.strResources.stPolylineClassID2, _Layer.Name, _Coords.Count);
                    case PolylineClassType.Polygon:
                    default:
                        return string.Format(Properties.strResources.stPolylineClassID3, _Layer.Name, _Coords.Count);
                }			
			}
		}


		public string DisplayText
		{
			get {return _DisplayText;}
			set {_DisplayText=value;}
		}
		#endregion

		
		/// <summary>
		/// List.RemoveAt throws if i is out of range; AfterDelete runs only after a successful
		/// removal and is empty here.
		/// </summary>
		public void AtDelete(int i)
		{
			_Coords.RemoveAt(i);
            AfterDelete();
		}

        public virtual void AfterDelete()
        {
        }

		/// <summary>
		///  Returns a copy of this transform.
		/// </summary>
		/// <returns>A copy of this object.</returns>
		public override object Clone()
		{
			// A default-constructed instance is filled from this one, so the copy takes the type,
			// coordinates and display text from AssignData rather than from a constructor.
			PolylineClass p=new PolylineClass();
			p.AssignData(this);
			return p;
		}

		/// <summary>
		/// This function reads the xml node for this object.
		/// </summary>
		/// <param name="reader">Current Xml reader object.</param>
		public override void ReadXml(XmlReader reader)
		{	
			// The reader must be an XmlExtendedReader. A missing "Tag" yields null, which later
			// selects the shorter information format.
			base.ReadXml (reader);
			XmlExtendedReader extreader=reader as XmlExtendedReader;
			_DisplayText=extreader.ReadString("Tag",null);
		}

		public override bool IsLike(IEntity testEntity)
		{
			// The base check runs first, so the cast is reached only once the base has accepted
			// the entity; a polygon is then not like a polyline.
			if(!base.IsLike(testEntity)) return false;
			return _PolylineType==((PolylineClass)testEntity)._PolylineType;
		}


		/// <summary>
		/// This function writes the XML node for this object.
		/// If the class is a parent, it write its children.
		/// </summary>
		/// <param name="writer">Xml writer to use.</param>
		public override void WriteXml( XmlWriter writer)
		{
			base.WriteXml(writer);
			// The writer must be an XmlExtendedWriter; the "Tag" name must match the one ReadXml
			// reads.
			XmlExtendedWriter extwriter=writer as XmlExtendedWriter;
			extwriter.WriteValue("Tag",_DisplayText);
		}


		/// <summary>
		/// This fcuntion will copy all the fields in anObj into this
		/// </summary>
		/// <param name="anObj">Object of this type to copy from.</param>
		/// <param name="assignType">Assignment type to use when copying</param>
		public override void AssignData(object anObj,AssignDataType assignType)
		{
			// The source type is checked before the base copy, so a wrong source throws before any
			// field of this object changes.
			var cObj=anObj as PolylineClass;
			if(cObj==null)
			{
				throw(new ArgumentException("Attempted AssignData from non PolylineClass object"));
			}
			base.AssignData (anObj,assignType);
			_DisplayText=cObj.DisplayText;
		}

		#region Viewing
		public override IViewObject GetViewObject(IDataView viewer)
		{
			// Only OpenGL viewers get a view object; any other viewer gets null.
			if(viewer is EVOpenGLControl)
			{
				return new EVPolylineViewObj(this,viewer);
			}
			return null;
		}


		// Get the status for the 3DPolyline
		public override string GetStatusString()
		{
            switch (_PolylineType)
            {
                case PolylineClassType.Polyline:
                    return Galmevo.EVLibrary.Properties.strResources.st3DPolyline;
                case PolylineClassType.Polygon:
                    return Galmevo.EVLibrary.Properties.strResources.st3DPolygon;
                case PolylineClassType.Points:
                    return Galmevo.EVLibrary.Properties.strResources.st3DPointCloud;
                // Unknown types report the polyline status text.
                default:
                    return Galmevo.EVLibrary.Properties.strResources.st3DPolyline;
            }
		}
        #endregion
        
        #region Properties Information
        public override void AddInformation(List<String> info, int grip)
        {
            // Only a null display text picks the two-argument format; an empty string still uses
            // the three-argument one.
            if (_DisplayText==null)
            {
            info.Add(String.Format(Galmevo.EVLibrary.Properties.strResources.stPolylineInformation,GetStatusString(),_Coords.Count));
            }
            else
            {
                info.Add(String.Format(Galmevo.EVLibrary.Properties.strResources.stPolylineInformation1, GetStatusString(), _Coords.Count,_DisplayText));
            }
            // A grip index above -1 indexes CoordsList directly, so it must be less than the
            // coordinate count.
            if (grip>-1)
            {
                info.Add(Galmevo.EVLibrary.Properties.strResources.st3DPoint+" "+UIEditControlsMgr.ShowCoords(null,CoordsList[grip].X,CoordsList[grip].Y,CoordsList[grip].Z));
            }
			// Polylines report Get3DLength and polygons Get3DPerimeter, both converted from metres
			// to the display unit; point clouds add no length line.
			if(_PolylineType==PolylineClassType.Polyline)
			{
				info.Add(String.Format(Galmevo.EVLibrary.Properties.strResources.stLength
                    , UnitsMgr.Convert(EVGeometricAlgor.Get3DLength(_Coords), UnitType.Metres),UnitsMgr.UnitStr(UnitType.Metres)));
			}
			else if(_PolylineType==PolylineClassType.Polygon)
			{
				info.Add(String.Format(Galmevo.EVLibrary.Properties.strResources.stLength
                    , UnitsMgr.Convert(EVGeometricAlgor.Get3DPerimeter(_Coords),UnitType.Metres),UnitsMgr.UnitStr(UnitType.Metres)));
			}
			base.AddInformation(info, grip);
		}

		public override string ToString()
        {
            // A null display text is formatted as an empty string.
            return string.Format(Galmevo.EVLibrary.Properties.strResources.stPolylineToString
                ,new object[] {_PolylineType.ToString(),_Coords.Count.ToString(),Layer.Name,(((_DisplayText ?? ""))) });
		} 	
		#endregion

		#region Editing
		public override bool Edit(ToolManager manager,List<BaseEntity>  group,IViewObject editViewObj,int grip)
		{
			// Unlike simpler entities, the editor also receives the view object and the grip being
			// edited.
			return frmEditPolyline.Execute(Galmevo.WinForms.AppUtils.MainForm,Owner,group,editViewObj,grip);
		}
		#endregion

		#region Printing
        public override void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport)
        {
            // Fewer than two coordinates prints nothing, so a one-point cloud is skipped as well.
            if(_Coords.Count<2)
            { 
                return;
            }
            // Page positions are computed once and shared by every drawing branch below.
            Point[] points=new Point[_Coords.Count];
            for(int i=0;i<_Coords.Count;i++)
            {
                points[i]=viewport.WorldToRect(_Coords[i],rect);
            }
            Color c = GetColor(viewport.BlackAndWhite, viewport.UseLayerColor);
            switch(_PolylineType)
            {
                case PolylineClassType.Points:

                    using (Pen pen = new Pen(c))
                    {
                        // Make a small cross.
                        foreach (Point p in points)
                        {
                            // Each arm reaches 5 units out from the point: a point at (100,40)
                            // draws (95,40)-(105,40) and (100,35)-(100,45).
                            gr.DrawLine(pen, p.X - 5, p.Y, p.X + 5, p.Y);
                            gr.DrawLine(pen, p.X, p.Y - 5, p.X, p.Y + 5);
                        }
                    }
                    break;
                case PolylineClassType.Polyline:

                    // The dashed pen takes its weight and line style from the layer.
                    using (Pen pen = EVOpenGLControl.CustomDashPen(c,_Layer.LineWeight,_Layer.LineStyle))
                    {
                        gr.DrawLines(pen, points);
                    }
                    // Draw the ID
                    {
                        // The label depends on the display text being non-blank, but the string
                        // drawn is ID, placed at the first vertex in black.
                        if (_Layer.ShowLabels && !string.IsNullOrWhiteSpace(_DisplayText))
                        {
                            Color cfg = Color.Black;
                            using (Brush brush = new SolidBrush(cfg))
                            {
                                gr.DrawString(ID, viewport.TextPrintFont, brush, (float)points[0].X, (float)points[0].Y);
                            }
                        }
                    }
                    break;
                case PolylineClassType.Polygon:

                    using (Pen pen = EVOpenGLControl.CustomDashPen(c,_Layer.LineWeight,_Layer.LineStyle))
                    {
                        // An alpha of 32 out of 255 keeps the fill faint. The fill is drawn before
                        // the outline, so the outline stays on top.
                        if (_Layer.InFillPolygons)
                        {
                            using (Brush transparentbrush = new SolidBrush(Color.FromArgb(32, c)))
                            {
                                gr.FillPolygon(transparentbrush, points);
                            }
                        }
                        gr.DrawPolygon(pen, points);
                    }
                    // Draw the ID
                    {
                        // The coordinate count check above already ensures that points is not
                        // empty here.
                        if (_Layer.ShowLabels && !string.IsNullOrWhiteSpace(_DisplayText) && points.Length>0)
                        {
                            // determine centroid of shape
                            float x = 0f;
                            // The centre is the average of the vertices, not an area centroid:
                            // (0,0),(10,0),(10,10),(0,10) gives (5,5).
                            float y = 0f;
                            foreach (Point p in points)
                            {
                                x += p.X;
                                y += p.Y;
                            }
                            x /= points.Length;
                            y /= points.Length;

                            Color cfg = Color.Black;
                            using (Brush brush = new SolidBrush(cfg))
                            {
                                // Subtracting half the measured width and height centres the text
                                // on that averaged point.
                                SizeF ss=gr.MeasureString(_DisplayText, viewport.TextPrintFont);
                                gr.DrawString(_DisplayText, viewport.TextPrintFont, brush, x-ss.Width/2f, y-ss.Height/2f);
                            }
                        }
                    }
                    break;
            }
        }

        public override int UndoSize()
        {
            // The undo size equals the number of coordinates.
            return _Coords.Count;
        }
		#endregion

		#region DXF
		// DXF for polylines/polygons saves as LWPOLYLINES instead of original 3DLINE/3DFACE.
		// shapes save better using LWPOLYLINE. A thrid alternative is a "POLYLINE + VERTEX/SEQEND" object
		// but since this was only used for plotting of exmined holes or noey positions it was not required
		// to have this in the DXF saving.
		public override bool WriteDXF(System.Text.StringBuilder sb, int bestColor)
		{
		// Polylines and polygons go through the same helper, differing only in the closed flag.
		// Point clouds write one point record per coordinate. Any other type writes nothing but
		// still returns true.
		switch(PolylineType)
			{
			case PolylineClassType.Polyline:
				EVDxfHelper.WriteDxfPolyline(sb, Layer.Name,bestColor, CoordsList,false);
				break;
			case PolylineClassType.Polygon:
				EVDxfHelper.WriteDxfPolyline(sb, Layer.Name, bestColor,CoordsList,true);
				break;
			case PolylineClassType.Points:
				for(int ii=0;ii<CoordsList.Count;ii++)
				{
					EVDxfHelper.WriteDxfPoint(sb,Layer.Name, bestColor, CoordsList[ii]);	
				}
				break;
			}
			return true;
		}
		#endregion
	}
}
