using System;
using System.Collections.Generic;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using IOPath = System.IO.Path;
using OpenTK.Graphics.OpenGL;

using Galmevo.Utils;
using Galmevo.Utils.IO;

using Galmevo.Utils.UndoManager;
using Galmevo.Utils.Drawing;
using Galmevo.Utils.Drawing.OpenGL;
using Galmevo.Utils.Drawing.DirectX;
using Galmevo.WinForms;

using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Classes;

namespace Galmevo.EVLibrary.Entities
{
	/// <summary>
	/// This class describes an object that represents collar to toe of holes.
	/// </summary>
	[XSerializable()]
	public class TaggedLineClass : BaseEntity, ICoordinateList
	{
		/// <summary>
		/// This vertex count is not used by the printing or geometry code in this class.
		/// </summary>
		public static int NUMBER_VERTICES=40;
		private T3DVector    _Coords=new T3DVector();
		private T3DVector    _EndCoords=new T3DVector();
		private string       _DisplayText="";
        private bool         _EndMarks=false;
		
		public TaggedLineClass()
		{
		}

		/// <summary>
		/// Creates a line from two given points with no name or layer.
		/// </summary>
		/// <param name="aPt"> Start point of the line. </param>
		/// <param name="bPt"> End point of the line. </param>
		public TaggedLineClass(T3DVector aPt,T3DVector bPt)
		{
			// The end points are copied, so later changes to the arguments do not move the line.
			_Coords.AssignData(aPt,AssignDataType.ToCopy);
			_EndCoords.AssignData(bPt,AssignDataType.ToCopy);
		}

		/// <summary>
		/// Creates a line from two given points in the specified layer.
		/// </summary>
		/// <param name="aPt"> Start point of the line. </param>
		/// <param name="bPt"> End point of the line. </param>
		/// <param name="alayer">Layer for this line to belong to.</param>
		public TaggedLineClass(T3DVector aPt,T3DVector bPt,ILayer alayer)
		{
			_Coords.AssignData(aPt,AssignDataType.ToCopy);
			_EndCoords.AssignData(bPt,AssignDataType.ToCopy);
			// A layer that is not a BaseLayer is stored as null.
			Layer=alayer as BaseLayer;
		}

		#region Public Properties
		/// <summary>
		/// Start coordinates of this line.
		/// </summary>
		public T3DVector Coords {get{return _Coords;} set{_Coords=value;}}
		/// <summary>
		/// End coordinates of this line.
		/// </summary>
		public T3DVector EndCoords {get{return _EndCoords;} set{_EndCoords=value;}}
        /// <summary>
        /// Should we put perpendicular line end marks on this line?
        /// </summary>
        public bool EndMarks
        {

            get { return _EndMarks ; }
            set { _EndMarks  = value ; }
        }

        /// <summary>
        /// Coordinates of the endpoints of this line as a list.
        /// </summary>
        public List<T3DVector> CoordsList { get { return GetCoordsList(); } }
        /// <summary>
		/// The length of the line
		/// </summary>
		public double Length {get{return EVGeometricAlgor.Distance3D(_Coords,_EndCoords);}}
		/// <summary>
		/// Name displayed next to the line.
		/// </summary>
		public string DisplayText {get {return _DisplayText;} set {_DisplayText=value;}}
		/// <summary>
		/// Bearing angle of this line counter clockwise from east
		/// </summary>
		public double Bearing
		{
			get
			{
				PolarVector md=new PolarVector();
				md.AssignStart(_Coords);
				md.AssignEnd(_EndCoords);
				return md.HorzAngle();
			}
		}
		/// <summary>
		/// Dip angle of this line downward from horizontal.
		/// </summary>
		public double Dip
		{
			get
			{
				PolarVector md=new PolarVector();
				md.AssignStart(_Coords);
				md.AssignEnd(_EndCoords);
				// The vertical angle is measured from straight up, so subtracting π/2 gives the
				// angle from horizontal. A horizontal line gives 0.
				return md.VertAngle()-Math.PI/2;
			}
        }
        #endregion

        public override void GetExtents(T3DRectPrism extents)
        {
            extents.Include(_Coords);
            extents.Include(_EndCoords);
        }

        private List<T3DVector> GetCoordsList()
        {
            List<T3DVector> list = new List<T3DVector>();
            list.Add(_Coords);
            list.Add(_EndCoords);
            return list;
        }

        #region Copying and Serialisation
        /// <summary>
        ///  Returns a copy of this transform.
        /// </summary>
        /// <returns>A copy of this object.</returns>
        public override object Clone()
		{
			TaggedLineClass s=new TaggedLineClass();
			s.AssignData(this,AssignDataType.ToCopy);
			return s;
		}

		/// <summary>
		/// This function reads the xml node for this object.
		/// </summary>
		/// <param name="reader">Current Xml reader object.</param>
		public override void ReadXml(XmlReader reader)
		{	
			base.ReadXml (reader);
			XmlExtendedReader extreader=reader as XmlExtendedReader;
			_Coords=(T3DVector)extreader.ReadObjectValue("Coords");
			_EndCoords=(T3DVector)extreader.ReadObjectValue("EndCoords");
			// EndMarks is neither read nor written, so it falls back to false after a load and is
			// also not carried over by AssignData.
			_DisplayText=extreader.ReadString("DisplayText","");
		}

		/// <summary>
		/// This function writes the XML node for this object.
		/// If the class is a parent, it write its children.
		/// </summary>
		/// <param name="writer">Xml writer to use.</param>
		public override void WriteXml( XmlWriter writer)
		{
			base.WriteXml(writer);
			XmlExtendedWriter extwriter=writer as XmlExtendedWriter;
			extwriter.WriteValue("Coords",_Coords);
			extwriter.WriteValue("EndCoords",_EndCoords);
			extwriter.WriteValue("DisplayText",_DisplayText);
		}

		/// <summary>
		/// This fcuntion will copy all the fields in anObj into this
		/// </summary>
		/// <param name="anObj">Object of this type to copy from.</param>
		/// <param name="assignType">Assignment type to use when copying</param>
		public override void AssignData(object anObj,AssignDataType assignType)
		{
			var tlObj=anObj as TaggedLineClass;
			if(tlObj==null)
			{
				throw(new ArgumentException("Attempted AssignData from non TaggedLineClass object"));
			}
			// The base copy always uses ToCopy, whatever assignment type the caller passes.
			base.AssignData(anObj,AssignDataType.ToCopy);
			_Coords=(T3DVector)tlObj._Coords.Clone();
			_EndCoords=(T3DVector)tlObj._EndCoords.Clone();
			_DisplayText=tlObj._DisplayText;
		}
		#endregion

		#region Drawing and Viewing
		/// <summary>
		/// Get the view object for this object type when it is drawn in the 
		/// given viewer.
		/// </summary>
		/// <param name="viewer">The viewer that this object will be drawn in.</param>
		/// <returns>The view object</returns>
		public override IViewObject GetViewObject(IDataView viewer)
		{
			if(viewer is EVOpenGLControl)
			{
				return new EVTaggedLineViewObj(this,viewer);
			}
            return null;
		}

		/// <summary>
		/// This function should return a single point that indicates the origin 
		/// of the entity.
		/// </summary>
		/// <returns>A T3D point.</returns>
		public override T3DVector GetOrigin() {return new T3DVector(_Coords);}

		public override void TransformMove(T3DTransform aMoveTrans,double scale,double angle,T3DTransform rotate,bool provUndo)
		{
			base.TransformMove (aMoveTrans,scale,angle,rotate,provUndo);
			aMoveTrans.ApplyTransform(_Coords);
            aMoveTrans.ApplyTransform(_EndCoords);
            MovedFlag = true;
		}

		/// <summary>
		/// This function should return a list containing a certain number
		/// of grips to represent the object in the 3D environment.
		/// </summary>
		/// <returns>List of grips in this object.</returns>
		public override IEnumerable<T3DVector> Grips() { yield return _Coords; yield return _EndCoords; }

		public override T3DVector GetGrip(int grip)
		{
			// Any grip other than 0, including -1, returns the end point.
			if(grip==0) return _Coords; 
			return _EndCoords;}

		public override int GripCount() {return 2;}

		public override void Move(T3DVector offset,int grip)
		{
            base.Move(offset, grip);
			// Grip -1 moves the whole line. Any index other than 0 or -1 moves the end point.
			if(grip==-1)
			{
				_Coords.AddVector(offset);
				_EndCoords.AddVector(offset);
			}
			else if(grip==0)
			{
				_Coords.AddVector(offset);
			}
			else
			{
				_EndCoords.AddVector(offset);
			}
            AfterMove();
		}
		#endregion

		#region Information properties
		/// <summary>
		/// Get the status for the tagged line
		/// </summary>
		/// <returns>The tagged line status</returns>
		public override string GetStatusString()
		{
			return Galmevo.EVLibrary.Properties.strResources.stTaggedLineClass ;
		}


		public override void AddInformation(List<String> info, int grip)
		{
			info.Add(Galmevo.EVLibrary.Properties.strResources.stTaggedLineClass+" "+UIEditControlsMgr.ShowCoords(null,_Coords.X,_Coords.Y,_Coords.Z));
			info.Add(Galmevo.EVLibrary.Properties.strResources.st3DArrowEnd+" "+UIEditControlsMgr.ShowCoords(null,_EndCoords.X,_EndCoords.Y,_EndCoords.Z));
			// The display text is added as its own line, even when it is empty.
			info.Add(_DisplayText);
			base.AddInformation(info,grip);
		}

		public override string CopyText() 
		{ 
			return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3:f3}\t{4:f3}\t{5:f3}\t{6}"
                ,_Coords.X,_Coords.Y,_Coords.Z,_EndCoords.X,_EndCoords.Y,_EndCoords.Z,
                Galmevo.EVLibrary.Properties.strResources.stTaggedLineClass, Layer.Name); 
		}

		public override bool Edit(ToolManager manager,List<BaseEntity>  group,IViewObject editViewObj,int grip)
		{
			return true;
		}
		#endregion

		#region Printing
		public override void PrintRender(Graphics gr,Rectangle rect,IScalePrintViewport viewport)
		{
			// The end ticks reach 4 device units on each side of the line, so each tick is 8 units
			// long.
			float ArrowLength = 4.0f;

			Color c=viewport.BlackAndWhite?Color.Black:_Layer.LayerColor;
			using(Pen pen=new Pen(c))
			{
				pen.DashStyle=EVOpenGLControl.DashStyleFromLayerLineStyle(_Layer.LineStyle);
				pen.Width=(float)_Layer.LineWeight;
				using(Brush tagbrush=new SolidBrush(c))
				{
                    string s = _DisplayText;
					SizeF size=gr.MeasureString(s,viewport.TextPrintFont);
					Point pta=viewport.WorldToRect(_Coords,rect);
					Point ptb=viewport.WorldToRect(_EndCoords,rect);
					
					float deltaX=ptb.X-pta.X;
					float deltaY=ptb.Y-pta.Y;
					float l=(float)Math.Sqrt(deltaX*deltaX+deltaY*deltaY);
					// Returning here means that a line which projects to a single point prints
					// nothing, not even its ticks.
					if (l == 0) return; // avoid divide by zero below

					// The label is drawn only when the diagonal of its text box is shorter than
					// the projected line. For example, a 30 by 40 label needs a line longer than
					// 50.
					if(s!="" && (Math.Sqrt(size.Width*size.Width+size.Height*size.Height))<(Math.Sqrt(deltaX*deltaX+deltaY*deltaY)))
					{
						// Math.Atan2 returns radians, and this value is passed to RotateText as
						// the rotation angle.
						GDIGraphicsUtils.RotateText(gr,viewport.TextPrintFont,tagbrush,s,(pta.X+ptb.X)/2,(pta.Y+ptb.Y)/2,(float)Math.Atan2(deltaY,deltaX),StringAlignment.Center,StringAlignment.Center);
						double gapX,gapY;
						// The gap is cut where the line leaves the text box. A steep line exits
						// through the top or bottom, so gapY is half the text height. Otherwise it
						// exits through a side, so gapX is half the text width.
						if(Math.Abs(deltaY)*size.Width>Math.Abs(deltaX)*size.Height)
						{
							gapX=deltaX*size.Height/(2*deltaY);
							gapY=size.Height/2.0;
						}
						else
						{
							gapX=size.Width/2.0;
							gapY=deltaY*size.Width/(2*deltaX);
						}
						// The gap direction is flipped when the line points against the text's
						// reading direction, so the two segments stop at opposite edges of the
						// label.
						if((deltaX*size.Height)<(-deltaY*size.Width))
						{
							gapX=-gapX;
							gapY=-gapY;
						}
						// The line is split into two segments that stop short of the label. Each
						// segment runs from one end to the midpoint, shifted by the gap.
						gr.DrawLine(pen,pta,new Point(Convert.ToInt32(pta.X+0.5*deltaX-gapX),Convert.ToInt32(pta.Y+0.5*deltaY-gapY)));
						gr.DrawLine(pen,ptb,new Point(Convert.ToInt32(pta.X+0.5*deltaX+gapX),Convert.ToInt32(pta.Y+0.5*deltaY+gapY)));
						// Each tick runs along the perpendicular (-dy, dx)/l, centred on its end
						// point.
						gr.DrawLine(pen,new Point(Convert.ToInt32(ptb.X-ArrowLength*deltaY/l),Convert.ToInt32(ptb.Y+ArrowLength*deltaX/l)),new Point(Convert.ToInt32(ptb.X+ArrowLength*deltaY/l),Convert.ToInt32(ptb.Y-ArrowLength*deltaX/l)));
						gr.DrawLine(pen,new Point(Convert.ToInt32(pta.X-ArrowLength*deltaY/l),Convert.ToInt32(pta.Y+ArrowLength*deltaX/l)),new Point(Convert.ToInt32(pta.X+ArrowLength*deltaY/l),Convert.ToInt32(pta.Y-ArrowLength*deltaX/l)));
					}
					else
					{
						gr.DrawLine(pen,pta,ptb);
						gr.DrawLine(pen,new Point(Convert.ToInt32(ptb.X-ArrowLength*deltaY/l),Convert.ToInt32(ptb.Y+ArrowLength*deltaX/l)),new Point(Convert.ToInt32(ptb.X+ArrowLength*deltaY/l),Convert.ToInt32(ptb.Y-ArrowLength*deltaX/l)));
						gr.DrawLine(pen,new Point(Convert.ToInt32(pta.X-ArrowLength*deltaY/l),Convert.ToInt32(pta.Y+ArrowLength*deltaX/l)),new Point(Convert.ToInt32(pta.X+ArrowLength*deltaY/l),Convert.ToInt32(pta.Y-ArrowLength*deltaX/l)));
					}
				}
			}
		}
		#endregion

		#region Culling for viewer
		public override bool CheckForViewCulling(IEditView editor)
        {
			// The line is culled only when both end points lie outside the clip box.
			return !editor.CheckPointInClipBox(_Coords) && !editor.CheckPointInClipBox(_EndCoords);
        }
		#endregion

	}
}
