using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using OpenTK.Graphics.OpenGL;
using IOPath = System.IO.Path;

using Galmevo.Utils;
using Galmevo.Utils.IO;

using Galmevo.Utils.UndoManager;
using Galmevo.Utils.Drawing;
using Galmevo.Utils.Drawing.OpenGL;
using Galmevo.Utils.Drawing.DirectX;
using Galmevo.WinForms;

using Galmevo.EVLibrary.Classes;
using Galmevo.EVLibrary.Forms;

namespace Galmevo.EVLibrary.Entities
{
	/// <summary>
	/// This class describes a simple line.
	/// </summary>
	public class SimpleLineClass : BaseLineObj
	{
		/// <summary>
		/// Default constructor
		/// </summary>
		public SimpleLineClass()
		{
			InternalCreate();
		}

		/// <summary>
		/// Creates a line from two given points
		/// </summary>
		/// <param name="aPt"> Start point of the line. </param>
		/// <param name="bPt"> End point of the line. </param>
		public SimpleLineClass(T3DVector aPt,T3DVector bPt)
            : base(aPt,bPt)
		{
			InternalCreate();
		}
		
		/// <summary>
		/// Creates a line from two given points in the specified layer.
		/// </summary>
		/// <param name="aPt"> Start point of the line. </param>
		/// <param name="bPt"> End point of the line. </param>
		/// <param name="alayer">Layer for this line to belong to.</param>
		public SimpleLineClass(T3DVector aPt,T3DVector bPt,ILayer alayer)
			: base(aPt,bPt,alayer)
		{
			InternalCreate();
		}
		
		#region Copying and XML Serialisation
		public override void AssignData(object anObj,AssignDataType assignType)
		{
            // Unlike the other entities, the base copy runs before the type check, so a wrong type
            // throws after the base data has already been overwritten.
            base.AssignData(anObj, assignType);
			var pObj=anObj as SimpleLineClass;
			if(pObj==null)
			{
				throw(new ArgumentException("Attempted AssignData from non SimpleLineClass object"));
			}
		}

		/// <summary>
		///  Returns a copy of this transform.
		/// </summary>
		/// <returns>A copy of this object.</returns>
		public override object Clone()
		{
			// A default-constructed line is filled through AssignData, so the start and end points
			// come from the base copy.
			SimpleLineClass p=new SimpleLineClass();
			p.AssignData(this);
			return p;
		}

		/// <summary>
		/// This function reads the xml node for this object.
		/// </summary>
		/// <param name="reader">Current Xml reader object.</param>
		public override void ReadXml(XmlReader reader)
		{	
			base.ReadXml (reader);
			// The line adds no fields of its own, so only the base data is read. The same holds
			// for WriteXml.
			XmlExtendedReader extreader=reader as XmlExtendedReader;
		}

		/// <summary>
		/// This function writes the XML node for this object.
		/// If the class is a parent, it write its children.
		/// </summary>
		/// <param name="writer">Xml writer to use.</param>
        public override void WriteXml(XmlWriter writer)
		{
			base.WriteXml(writer);
			XmlExtendedWriter extwriter=writer as XmlExtendedWriter;
        }
        #endregion

        #region Drawing and Viewing
        public override IViewObject GetViewObject(IDataView viewer)
		{
			// Only the OpenGL viewer gets a view object. Any other viewer gets null.
			if(viewer is EVOpenGLControl)
			{
				return new EVSimpleLineViewObj(this,viewer);
			}
			return null;
		}

		// Get the status for the line
		public override string GetStatusString()
		{
			return Galmevo.EVLibrary.Properties.strResources.st3DArrow;
		}
		#endregion

		#region Information properties
		public override void AddInformation(List<String> info, int grip)
		{
			info.Add(Galmevo.EVLibrary.Properties.strResources.st3DArrow+" "+UIEditControlsMgr.ShowCoords(null,_StartCoords.X,_StartCoords.Y,_StartCoords.Z));
			info.Add(Galmevo.EVLibrary.Properties.strResources.st3DArrowEnd+" "+UIEditControlsMgr.ShowCoords(null,_EndCoords.X,_EndCoords.Y,_EndCoords.Z));
			// Bearing and dip are converted from radians into the display angle unit, each with
			// its own number format.
			info.Add(UIEditControlsMgr.ShowMeasureHiRes(Galmevo.EVLibrary.Properties.strResources.stLength,Length));
			info.Add(String.Format(Galmevo.EVLibrary.Properties.strResources.stBearingDip
				,UnitsMgr.Convert(Bearing,UnitType.Radians).ToString(UIEditControlsMgr.UINumberFormat("BEARING"))
				,UnitsMgr.Convert(Dip,UnitType.Radians).ToString(UIEditControlsMgr.UINumberFormat("DIP_ANGLE"))));
			base.AddInformation(info,grip);
		}
		#endregion

		#region Editing
		public override string CopyText() 
		{ 
			// The layer name is passed as an eighth argument that the format never uses, so the
			// copied text ends with the label.
			return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3:f3}\t{4:f3}\t{5:f3}\t{6}",_StartCoords.X,_StartCoords.Y,_StartCoords.Z,_EndCoords.X,_EndCoords.Y,_EndCoords.Z,Galmevo.EVLibrary.Properties.strResources.st3DArrow, Layer.Name); 
		}

		public override bool Edit(ToolManager manager,List<BaseEntity>  group,IViewObject editViewObj,int grip)
		{
			return frmEditSimpleLineClassDlg.Execute(Galmevo.WinForms.AppUtils.MainForm,Owner,group);
		}
		#endregion

		#region Printing
		public override void PrintRender(Graphics gr,Rectangle rect,IScalePrintViewport viewport)
		{
			Point pt1=viewport.WorldToRect(_StartCoords,rect);
			Point pt2=viewport.WorldToRect(_EndCoords,rect);
			// Black-and-white printing forces black. Otherwise the layer colour is used, and the
			// entity's own colour is not consulted.
			Color c=viewport.BlackAndWhite?Color.Black:_Layer.LayerColor;
		
			using(Pen pen =new Pen(c))
			{
				pen.DashStyle=EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
				pen.Width=(float)_Layer.LineWeight;
				gr.DrawLine(pen,pt1,pt2);
			}       
		}
		#endregion

		/// <summary>
		/// This does nothing at present. Every constructor calls it, so shared setup added here
		/// reaches all of them.
		/// </summary>
		private void InternalCreate()
		{
		}
	}
}
