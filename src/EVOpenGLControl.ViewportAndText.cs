using System;
using System.Drawing;
using System.Windows.Forms;

using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;

using Galmevo.EVLibrary.TextPrinter.Graphics;

using DevExpress.XtraPrinting;
using Galmevo.EVLibrary;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils;

using TextAlignment = Galmevo.EVLibrary.TextPrinter.Graphics.TextAlignment;


namespace Galmevo.EVLibrary
{
	/// <summary>
	/// Summary description for EVOpenGLControl.
	/// </summary>
	public partial class EVOpenGLControl : GLControl, IEditView, IDataView, IScalePrintViewport, IPrintable
	{
		#region Viewport Calculation

		/// <summary>
		/// Convert Pixels to Metres.
		/// </summary>
		/// <returns>Pixels per Metre</returns>
		public double PixelsPerMetre()
		{
			T3DVector	vLeftTop = ScreenToWorld(0, 0);
			T3DVector	vRightBottom = ScreenToWorld(Width, Height);

			double	dLength = T3DVector.Distance3D(vLeftTop, vRightBottom);

			//Get a small pixel scale if it's below the small scale goes :-)
			if (Math.Abs(dLength) < 0.0001)
			{
				// Below 0.0001 the division would blow up or divide by zero, so a fixed value of 5
				// is returned instead.
				return 5;
			}

			// Ratio of the screen diagonal in pixels to the world diagonal it shows. For example,
			// 800x600 gives a 1000 pixel diagonal, and a world diagonal of 50 gives 20 pixels per
			// metre.
			return (Math.Sqrt(Width * Width + Height * Height)) / dLength;
		}

		/// <summary>
		/// OrthoScale always covers the shorter side of the control, and the longer side is widened
		/// by the aspect ratio. For example, OrthoScale 100 on an 800x400 control gives X 200 and Y
		/// 100.
		/// </summary>
		public double ViewportXScale()
		{
			if (Width <= Height)	return _Viewport.OrthoScale;
			return _Viewport.OrthoScale * (double)(Width) / (double)(Height);
		}

		/// <summary>
		/// This mirrors ViewportXScale: Y is widened only when the control is taller than it is
		/// wide.
		/// </summary>
		public double ViewportYScale()
		{
			if (Width <= Height)	return _Viewport.OrthoScale * (double)(Height) / (double)(Width);
			return _Viewport.OrthoScale;
		}

		private void ZoomAllOrtho(T3DRectPrism extents)
		{
			// Add a 10% border for the display of the Data Extents
			if (Width > Height)
			{
				// Compares world units per pixel on each axis, so the axis that needs the most
				// room sets the scale.
				if ((extents.MaxX - extents.MinX) / (double)(Width) > (extents.MaxY - extents.MinY) / (double)(Height))
				{
					// OrthoScale covers the shorter side, which here is the height, so the X span
					// is scaled by Height/Width. For example, a 1000 span on 800x400 gives
					// 1000*1.1*400/800 = 550. Math.Max stops flat or empty extents from giving a
					// zero or negative scale.
					_Viewport.OrthoScale = Math.Max(_MinimumZoomSize, (extents.MaxX - extents.MinX) * 1.1 * Height / (double)(Width));
				}
				else
				{
					_Viewport.OrthoScale = Math.Max(_MinimumZoomSize, (extents.MaxY - extents.MinY) * 1.1);
				}
			}
			else
			{
				if ((extents.MaxX - extents.MinX) / (double)(Width) > (extents.MaxY - extents.MinY) / (double)(Height))
				{
					// Here the width is the shorter side, so the X span is used as it is, with the
					// 10% border.
					_Viewport.OrthoScale = Math.Max(_MinimumZoomSize,  (extents.MaxX - extents.MinX) * 1.1);
				}
				else
				{
					// The Y span is scaled by Width/Height because OrthoScale covers the width
					// when the control is taller than it is wide.
					_Viewport.OrthoScale = Math.Max(_MinimumZoomSize,  (extents.MaxY - extents.MinY) * 1.1 * Width / (double)(Height));
				}
			}
		}

		/// <summary>
		/// Returns the eye distance needed for one point to fall inside the half view angle along
		/// axisToProject. The caller keeps the largest value over all the points.
		/// </summary>
		private double CalculateNewEyePoint(T3DVector candidate, Vector3 axisToProject)
		{
			Vector3 local = _Viewport.ConvertToLocal(candidate);
			Vector3 projected = _Viewport.ProjectToViewPlane(local);
			Vector3 dir = Vector3.Subtract(local, _Viewport.EyePoint);

			// This is an approximation for the length along the direction EyApoint -> EyeLineDir
			double len = Math.Abs(Vector3.Dot(dir, _Viewport.EyeLine)) / _Viewport.EyeDistance;

			// This is the point on the line P = T * EyeDir + (EyePoint) and looks at our point
			Vector3 ptOnSight = Vector3.Add(_Viewport.EyePoint, Vector3.Multiply(Vector3.Normalize(_Viewport.EyeLine), (float)-len));
			ptOnSight = Vector3.Subtract(local, ptOnSight);
			
			// The dot product of the projection with the vector to be shown is the needed length to contain the difference
			double resizeLength = Vector3.Dot(axisToProject, ptOnSight);

			// This is the distance away required so that all previous points fit
			double newEyePoint = resizeLength / Math.Tan((_Viewport.ViewAngle / 2.0f));

			// The new distance is measured from the point's depth along the sight line, so the
			// current offset len is swapped for the distance the field of view needs.
			return _Viewport.EyeDistance - len + newEyePoint;
		}

		private void ZoomAllPerspective()
		{
			// The cross product of the eye line and the up vector is the screen's horizontal axis.
			// Only that axis is used to size the perspective fit.
			Vector3 axisToProject = Vector3.Cross(_Viewport.EyeLine, _Viewport.EyeUpVector);
			axisToProject.Normalize();

			// First we need to find the current maximums along the Screen Dimensions
			T3DVector[] extrema = GetProjectedExtents();

			// No we need to find the EyeDistance for this, by projecting each remote point onto the
			// eye beam, and then using the length of the projection to compute the required eye distance
			double minEye = CalculateNewEyePoint(extrema[0], axisToProject);
			// The largest distance is kept so that all four extreme points fit at once.
			minEye = Math.Max(minEye, CalculateNewEyePoint(extrema[1], axisToProject));
			minEye = Math.Max(minEye, CalculateNewEyePoint(extrema[2], axisToProject));
			minEye = Math.Max(minEye, CalculateNewEyePoint(extrema[3], axisToProject));

			_Viewport.EyeDistance = minEye;
		}

		/// <summary>
		/// Returns the grips at the screen minimum X, maximum X, minimum Y and maximum Y, in that
		/// order. If there are no non-null grips, all four entries stay null.
		/// </summary>
		private T3DVector[] GetProjectedExtents()
		{
			T3DVector[] extrema = new T3DVector[4];
			T3DRectPrism extents = new T3DRectPrism();
			int count = 0;

			foreach (EVBaseViewObject item in _ViewObjects)
			{
				foreach (T3DVector testPt in item.Entity.Grips())
				{
					if (testPt != null)
					{
						Point test;
						WorldToScreen(testPt.X, testPt.Y, testPt.Z, out test);
						
						// The first point seeds all four entries, because the extents box has no
						// points in it yet.
						if (count == 0)
						{
							// Store initial values for extreme
							extrema[0] = new T3DVector(testPt);
							// Each entry gets its own copy, because AssignData later overwrites
							// one entry in place. A shared instance would change all four
							// together.
							extrema[1] = new T3DVector(testPt);
							extrema[2] = new T3DVector(testPt);
							extrema[3] = new T3DVector(testPt);
						}
						else
						{
							// Test for MinX point, MaxX point, MinY point and MaxY point
							if (test.X < extents.MinX) extrema[0].AssignData(testPt);
							if (test.X > extents.MaxX) extrema[1].AssignData(testPt);
							if (test.Y < extents.MinY) extrema[2].AssignData(testPt);
							if (test.Y > extents.MaxY) extrema[3].AssignData(testPt);
						}
						// The box is grown with screen points, so the comparisons above are made
						// in pixels, not world units.
						extents.Include(test);
						++count;
					}
				}
			}
			return extrema;
		}

		#endregion

		#region ViewportStack

		public void ClearViewportStack()
		{
			_ViewportStack.Clear();
		}

		public void PushTransformer()
		{
			// A clone is pushed so that later changes to _Viewport do not change the saved state.
			_ViewportStack.Push((EVOpenGLControlState) _Viewport.Clone());
		}

		public void UndoZoom()
		{
			// Undo on an empty stack does nothing.
			if (_ViewportStack.Count == 0) return;

			_Viewport.AssignData(_ViewportStack.Pop(), AssignDataType.Undo);
		
			// Only the orthographic mode calls SetupViewport after the restore.
			if (!_Viewport.Perspective)
			{
				SetupViewport();
			}

			ProjectionChanged();
			Invalidate();

			// Listeners are told after the view has been restored and the control invalidated.
			if (_ViewportChanged != null) _ViewportChanged(this);
		}
		
		#endregion

		#region Zoom Functions
		
		/// <summary>
		/// Resets the View and Updates the extents. Keeps the
		/// user control state
		/// </summary>
		public void ResetView(bool perspective)
		{
			// The history is cleared first, so the reset view pushed below becomes the only entry.
			_ViewportStack.Clear();
			UpdateExtents();

			// Both the X and Y spans must be more than 1 unit. Otherwise the default state is
			// used, and that is the only branch that reads perspective.
			if ((_DataExtents.MaxX - _DataExtents.MinX) > 1 && (_DataExtents.MaxY - _DataExtents.MinY) > 1)
			{
				// Set the centreview to the midpoint of the data extents
				_Viewport.CentreView = new Vector3((float)(_DataExtents.MinX + _DataExtents.MaxX) /2.0f,
												   (float)(_DataExtents.MinY + _DataExtents.MaxY) /2.0f,
												   (float)(_DataExtents.MinZ + _DataExtents.MaxZ) /2.0f);

				// Set the data extents planar
				_DataExtents.MinPt.Z = _DataExtents.MaxPt.Z = 0;
				
				// Pointing directly up the Y-axis
				_Viewport.EyeUpVector = Vector3.UnitY;
				
				// Set the distance away so that everything is visible with the eye line aligned along the diagonal of the prism
				_Viewport.EyeDistance = EVGeometricAlgor.Distance3D(_DataExtents.MinPt, _DataExtents.MaxPt);
				// The eye position is set after the centre, up vector and distance, because it is
				// derived from them.
				_Viewport.UpdateEyePosition(Math.PI / 2.0f, 0.0f);
				PushTransformer();
			}
			else
			{
				// There is no data in the viewport
				// So we want to make a default intensive viewport for the user
				_Viewport = new EVOpenGLControlState(perspective);
				// The fresh default state is pushed so that undo has a base view to return to.
				PushTransformer();
			}

			// Notify GPU of change
			ProjectionChanged();
			if (_ViewportChanged != null) _ViewportChanged(this);
		}

		public void ResetViewYAxis()
		{
			// With no owner the call does nothing and the history is kept.
			if (_Owner == null) return;

			_ViewportStack.Clear();
			UpdateExtents();

			// Set the centreview to the midpoint of the data extents
			_Viewport.CentreView = new Vector3((float)(_DataExtents.MinX + _DataExtents.MaxX) /2.0f,
											   (float)(_DataExtents.MinY + _DataExtents.MaxY) /2.0f,
											   (float)(_DataExtents.MinZ + _DataExtents.MaxZ) /2.0f);

			// Pointing directly up the YZ-plane, along the Z-axis
			_Viewport.EyeUpVector = Vector3.UnitZ;
			
			// Set the distance away so that everything is visible with the eye line aligned along the diagonal of the prism
			_Viewport.EyeDistance = Math.Max(5000, EVGeometricAlgor.Distance3D(_DataExtents.MinPt, _DataExtents.MaxPt) * 3.0f);
			// The eye is placed at a bearing of PI/2. The other overload takes the bearing from
			// the caller.
			_Viewport.UpdateEyePosition(0.0f, Math.PI / 2.0f);
			ProjectionChanged();
		}

		public void ResetViewYAxis(double bearing)
		{
			if (_Owner == null) return;
			_ViewportStack.Clear();
			UpdateExtents();

			// Set the centreview to the midpoint of the data extents
			_Viewport.CentreView = new Vector3((float)(_DataExtents.MinX + _DataExtents.MaxX) /2.0f,
											   (float)(_DataExtents.MinY + _DataExtents.MaxY) /2.0f,
											   (float)(_DataExtents.MinZ + _DataExtents.MaxZ) /2.0f);

			// Pointing directly up the YZ-plane, along the Z-axis
			_Viewport.EyeUpVector = Vector3.UnitZ;
			
			// Set the distance away so that everything is visible with the eye line aligned along the diagonal of the prism
			_Viewport.EyeDistance = Math.Max(5000, EVGeometricAlgor.Distance3D(_DataExtents.MinPt, _DataExtents.MaxPt) * 3.0f);
			_Viewport.UpdateEyePosition(0.0f, bearing);
			ProjectionChanged();
		}

		#endregion
		
		#region Drawing

		// Used to estbalish drilling direction
		public void DrawString(string s, T3DVector p, Color color)
		{
			// Get on Screen representation of the string
			Vector3 screen;
			// Projection uses the matrices cached from the last setup, so the view must be current
			// before this is called.
			OpenGLHelperClass.gluProject(WorldToVector3(p), _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out screen);

			// gluProject measures Y up from the bottom. Flipping it gives the top-down Y that the
			// text printer draws in.
			screen.Y = Height - screen.Y;

			_TextPrinter.Begin();
			// The translate comes after Begin, so it applies in the printer's screen space.
			GL.Translate(screen);
			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}

		public void DrawString(string s, double x, double y, double z, Color color)
		{
			// Get on Screen representation of the string
			Vector3 screen;
			// Subtracting _CoordinateOrigin keeps the values small before the cast to float, so
			// they keep their precision.
			Vector3 point = new Vector3((float)(x - _CoordinateOrigin.X), (float)(y - _CoordinateOrigin.Y), (float)(z - _CoordinateOrigin.Z));
			OpenGLHelperClass.gluProject(point, _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out screen);

			screen.Y = Height - screen.Y;

			_TextPrinter.Begin();
			GL.Translate(screen);
			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}

		public void DrawString(string s, double x, double y, double z, Color color, Color background)
		{
			// Get on Screen representation of the string
			Vector3 screen;
			Vector3 point = new Vector3((float)(x - _CoordinateOrigin.X), (float)(y - _CoordinateOrigin.Y), (float)(z - _CoordinateOrigin.Z));
			OpenGLHelperClass.gluProject(point, _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out screen);

			screen.Y = Height - screen.Y;

			_TextPrinter.Begin();
			GL.Translate(screen);

			// We want to draw a box around the text
			TextExtents extent = _TextPrinter.Measure(s, _TextPrintFont);
			// The box is filled before Print, so the text lands on top of it.
			GL.Color3(background);
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
			GL.Begin(PrimitiveType.Quads);
				GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Top);
				GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Bottom);
				GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Bottom);
				GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Top);
			GL.End();

			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}
		
		/// <summary>
		/// Draw a string on the screen
		/// </summary>
		public void DrawString(string s, T3DVector p, Color color, Color? background, double angle,
							   TextAlignment horizAlignment, TextAlignment vertAlignment)
		{
			// Translate to the screen space and draw there to avoid problems
			// with artefacts across the textprint bitmap

			// Draws the Text with background around the text
			Vector3 screen;
			OpenGLHelperClass.gluProject(WorldToVector3(p), _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out screen);

			screen.Y = Height - screen.Y;
			DrawString(s, screen, color, background, angle, horizAlignment, vertAlignment);
		}

		public void DrawStringTrue(string s, T3DVector p, Color color, Color? background, double angle,
							   TextAlignment horizAlignment, TextAlignment vertAlignment)
		{
			// Translate to the screen space and draw there to avoid problems
			// with artefacts across the textfont

			// Draws the Text with background around the text
			Vector3 screen;
			OpenGLHelperClass.gluProject(WorldToVector3(p), _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out screen);
			screen.Y = Height - screen.Y;

			DrawStringTrue(s, screen, color, background, angle, horizAlignment, vertAlignment);
		}

		private void DrawString(string s, double x, double y, double z, Color color, Color? background, double angle,
							   TextAlignment horizAlignment, TextAlignment vertAlignment)
		{
			// Draws the Text with background around the text
			Vector3 screen;
			OpenGLHelperClass.gluProject(WorldToVector3(x, y, z), _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out screen);

			screen.Y = Height - screen.Y;
			DrawString(s, screen, color, background, angle, horizAlignment, vertAlignment);
		}
		

		/// <summary>
		/// Notes: The rotation is too large the text not point toward where it should this needs
		/// to be fixed. It is because the text rotates twice. Once after this and once as a result
		/// of the view point is changed. Therefore the text appear twice as much as it should
		/// 
		/// **However:
		///     This is what I am talking about!
		/// 
		/// the drilling driection text will point towards north
		/// when it really should point up.
		/// 
		/// This is because the derived angle is not the one the
		/// view port will swing around
		/// 
		/// So we remove the view port angle and all is well.
		/// </summary>
		public void DrawString(string s, Vector3 screen, Color color, Color? background, double angle,
							   TextAlignment horizAlignment, TextAlignment vertAlignment)
		{
			// Remove the current projection matrices angle from us
			// We need this angle later too!
			double adjustment = _Viewport.GetZRotateAngle();
			// The view's Z rotation is taken off so the text keeps its intended screen direction
			// as the view turns.
			angle -= adjustment;

			DrawStringTrue(s, screen, color, background, angle, horizAlignment, vertAlignment);
		}
		
		
		/// <summary>
		/// Angle is in radians, and the text is drawn at exactly that angle on screen.
		/// </summary>
		public void DrawStringTrue(string s, Vector3 screen, Color color, Color? background, double angle,
								TextAlignment horizAlignment, TextAlignment vertAlignment)
		{
			// Enumerate the desired position of the text given the alignment relative to screen
			float sine = (float)Math.Sin(angle);
			float cosa = (float)Math.Cos(angle);
			_TextPrinter.Begin();

			TextExtents extent = _TextPrinter.Measure(s, _TextPrintFont);
			// Horizontal alignment moves the text back along the rotated baseline (cos, sin). For
			// example, Center with a width of 40 at angle 0 moves X by -20.
			switch (horizAlignment)
			{
				case TextAlignment.Near:
					screen.X += cosa;
					screen.Y += sine;
					break;

				case TextAlignment.Center:
					screen.X -= extent.BoundingBox.Width * cosa / 2;
					screen.Y -= extent.BoundingBox.Width * sine / 2;
					break;

				case TextAlignment.Far:
					screen.X -= extent.BoundingBox.Width * cosa + 1;
					screen.Y -= extent.BoundingBox.Width * sine + 1;
					break;
			}

			// Vertical alignment moves the text along the perpendicular (sin, -cos). At angle 0,
			// Center moves Y by half the height.
			switch (vertAlignment)
			{
				case TextAlignment.Near:
					screen.X += sine;
					screen.Y += cosa;
					break;

				case TextAlignment.Center:
					screen.X += extent.BoundingBox.Height * sine / 2;
					screen.Y -= extent.BoundingBox.Height * cosa / 2;
					break;

				case TextAlignment.Far:
					screen.X += extent.BoundingBox.Height * sine + 1;
					screen.Y -= extent.BoundingBox.Height * cosa + 1;
					break;
			}
			

			GL.Translate(screen);
			// GL.Rotate takes degrees, so the radian angle is converted.
			GL.Rotate((float)(angle * 180.0 / Math.PI), Vector3.UnitZ);
			// The background is drawn in the same rotated frame before the text, so the box turns
			// with the text.
			if (background != null)
			{
				GL.Color3(background.Value);
				GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
				GL.Begin(PrimitiveType.Quads);
					GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Top);
					GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Bottom);
					GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Bottom);
					GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Top);
				GL.End();
			}

			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}

		/// <remarks>
		/// Note: angle is not an absolute rotation but a relative rotation to the projection state.
		///		  this method will orient the text to be readable on screen. For an unrotated on screen
		///		  text box, an angle of Pi/2 will face the box to the left of the Screen.
		///		  
		///		  DrwStringTrue is for arbitrary rotation, drawn exactly as you request.
		/// </remarks>
		public void DrawStringCentred(string s, double x, double y, double z, Color color, Color background, double angle)
		{
			// Find the text string centre relative to the desired coordinates
			Vector3 screen, point;
			point = new Vector3((float)(x - _CoordinateOrigin.X), (float)(y - _CoordinateOrigin.Y), (float)(z - _CoordinateOrigin.Z));
			OpenGLHelperClass.gluProject(point, _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out screen);
			screen.Y = Height - screen.Y;

			// Remove the current projection matrices angle from us
			// We need this angle later too!
			double adjustment = _Viewport.GetZRotateAngle();

			// Enumerate the desired position of the text given the alignment relative to screen
			_TextPrinter.Begin();
			TextExtents extent = _TextPrinter.Measure(s, _TextPrintFont);

			// Now set the position of the text about it's centre
			screen.X -= extent.BoundingBox.Width / 2.0f;
			screen.Y -= extent.BoundingBox.Height / 2.0f;

			// Centre the text about the rotation point
			GL.Translate(screen);
			// The caller's angle and the removed view rotation are combined into one rotation,
			// converted to degrees.
			GL.Rotate((angle - adjustment)* 180.0 / Math.PI, 0, 0, 1);
					
			// Draw the background rect
			GL.Color3(background);
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
			GL.Begin(PrimitiveType.Quads);
				GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Top);
				GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Bottom);
				GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Bottom);
				GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Top);
			GL.End();

			// Print the text on top
			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}

		public void DrawStringCentredAbsAngle(string s, float x, float y, Color color, Color background, double angle)
		{
			_TextPrinter.Begin();
			TextExtents extent = _TextPrinter.Measure(s, _TextPrintFont);

			// Height - y flips the top-down screen Y to GL Y, and half the box size centres the
			// text on the point.
			GL.Translate(x - extent.BoundingBox.Width / 2.0f, Height - y - extent.BoundingBox.Height / 2.0f, 0);
			GL.Rotate(angle * 180.0 / Math.PI, 0, 0, 1);
		
			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}

		public void DrawStringCentred(string s, Point p, Color color)
		{
			_TextPrinter.Begin();
			TextExtents extent = _TextPrinter.Measure(s, _TextPrintFont);

			// The text is centred on p. The Y is flipped the same way as in the other screen
			// overloads.
			Vector3 v = new Vector3(p.X - extent.BoundingBox.Width / 2.0f, Height - p.Y - extent.BoundingBox.Height / 2.0f, 0);

			GL.Translate(v);

			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}

		/// <summary>
		/// Draw a deliniated filled text box
		/// </summary>
		public void DrawStringCentred(string s, double x, double y, double z, Color color, Color background)
		{
			// Find the text string centre relative to the desired coordinates
			Vector3 screen, point;
			point = new Vector3((float)(x - _CoordinateOrigin.X), (float)(y - _CoordinateOrigin.Y), (float)(z - _CoordinateOrigin.Z));
			OpenGLHelperClass.gluProject(point, _ModelViewMatrix, _ProjectionMatrix, _ViewportMatrix, out screen);
			screen.Y = Height - screen.Y;

			// Remove the current projection matrices angle from us
			// We need this angle later too!
			double adjustment = _Viewport.GetZRotateAngle();

			// Enumerate the desired position of the text given the alignment relative to screen
			_TextPrinter.Begin();
			TextExtents extent = _TextPrinter.Measure(s, _TextPrintFont);

			// Now set the position of the text about it's centre
			screen.X -= extent.BoundingBox.Width / 2.0f;
			screen.Y -= extent.BoundingBox.Height / 2.0f;

			// Centre the text about the rotation point
			GL.Translate(screen);
					
			// Draw the background rect
			GL.Color3(background);
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
			GL.Begin(PrimitiveType.Quads);
				GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Top);
				GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Bottom);
				GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Bottom);
				GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Top);
			GL.End();

			// Print the text on top
			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}

		/// <summary>
		/// Draw a string on the screen
		/// </summary>
		public void DrawString(string s, Point p, Color color)
		{
			// Convert the screen Y to the GL Y
			Vector3 v = new Vector3(p.X, Height - p.Y, 0);

			_TextPrinter.Begin();
			GL.Translate(v);
			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}

		/// <summary>
		/// Draw a deliniated filled text box
		/// </summary>
		public void DrawString(string s, Point p, Color color, Color background)
		{
			// Convert the screen Y to the GL Y
			Vector3 v = new Vector3(p.X, Height - p.Y, 0);

			_TextPrinter.Begin();
			GL.Translate(v);

			// We want to draw a box around the text
			TextExtents extent = _TextPrinter.Measure(s, _TextPrintFont);
			GL.Color3(background);
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
			GL.Begin(PrimitiveType.Polygon);
				GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Top);
				GL.Vertex2(extent.BoundingBox.Left, extent.BoundingBox.Bottom);
				GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Bottom);
				GL.Vertex2(extent.BoundingBox.Right, extent.BoundingBox.Top);
			GL.End();

			_TextPrinter.Print(s, _TextPrintFont, color, RectangleF.Empty, _TextPrinterOptions);
			_TextPrinter.End();
		}


		/// <summary>
		/// Here angle goes straight to GL.Rotate, so it is in degrees, not radians. color and
		/// background need at least as many entries as strs.
		/// </summary>
		public void DrawString(string[] strs, Point p, double angle, double dx, double dy, double offset, Color[] color, Color[] background,TextAlignment horizAlignment=TextAlignment.Near)
		{
			if (strs.Length == 0) return;

			// Convert the screen Y to the GL Y
			Vector3 location = new Vector3(p.X, Height - p.Y, 0);
			
			_TextPrinter.Begin();
			
			GL.Translate(location);
			// The offset dx, dy is applied after the rotation, so it runs along the rotated axes.
			if (angle != 0) GL.Rotate(angle, 0, 0, 1);

			GL.Translate(dx, dy, 0);
			RectangleF extents = new RectangleF();
			foreach (string test in strs)
			{
				// All the boxes are joined so every row gets the same width. The empty starting
				// rectangle also pulls the origin into the union.
				extents = RectangleF.Union(extents, _TextPrinter.Measure(test, _TextPrintFont).BoundingBox);
			}

			// The box is padded by 3 across and 1 down.
			extents = new RectangleF(extents.Location, new SizeF(extents.Width + 3, extents.Height + 1));
			for(int i=0; i<strs.Length;i++) 
			{
				string test = strs[i];
				
				// The fill is skipped when the background matches the control's BackColor.
				if(background[i].ToArgb()!=BackColor.ToArgb()){
					GL.Color3(background[i]);
					GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
					
					GL.Begin(PrimitiveType.Polygon);
						GL.Vertex2(extents.Left, extents.Top);
						GL.Vertex2(extents.Left, extents.Bottom);
						GL.Vertex2(extents.Right, extents.Bottom);
						GL.Vertex2(extents.Right, extents.Top);
					GL.End();
				}

				_TextPrinter.Print(test, _TextPrintFont, color[i], extents, _TextPrinterOptions, horizAlignment);
				// Each row is moved by offset in the rotated frame.
				GL.Translate(0.0f, offset, 0);
			}

			_TextPrinter.End();
					
		}


		#region Cached Font Rendering
		public void DrawStringCached(string s, PointF p, Color color, Color background, float size, bool boxed, bool centre)
		{
			// A new Font of the requested size is made on every call.
			Font font = new Font(_TextPrintFont.FontFamily, size);

			// We want to draw a box around the text
			TextExtents extent = _TextPrinter.Measure(s, font);

			// Convert the screen Y to the GL Y
			// Centre the label above the screen location
			Vector3 v;
			// When centred, the label sits centred on p and raised by 1 pixel.
			if (centre) v = new Vector3(p.X - extent.BoundingBox.Width / 2.0f, Height - p.Y - extent.BoundingBox.Height / 2.0f - 1, 0);
			else v = new Vector3(p.X, Height - p.Y, 0);

			_TextPrinter.Begin();
			GL.Translate(v);

			if (boxed)
			{
				GL.Color3(background);
				GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
				GL.Begin(PrimitiveType.Polygon);
					// The fill sits at z 0.01 and the outline at 0.02, so the outline stays in
					// front of the fill.
					GL.Vertex3(extent.BoundingBox.Left, extent.BoundingBox.Top, 0.01);
					GL.Vertex3(extent.BoundingBox.Left, extent.BoundingBox.Bottom, 0.01);
					GL.Vertex3(extent.BoundingBox.Right, extent.BoundingBox.Bottom, 0.01);
					GL.Vertex3(extent.BoundingBox.Right, extent.BoundingBox.Top, 0.01);
				GL.End();

				
				GL.Color3(color);
				GL.Begin(PrimitiveType.LineStrip);
					GL.Vertex3(extent.BoundingBox.Left, extent.BoundingBox.Top, 0.02);
					GL.Vertex3(extent.BoundingBox.Left, extent.BoundingBox.Bottom, 0.02);
					GL.Vertex3(extent.BoundingBox.Right, extent.BoundingBox.Bottom, 0.02);
					GL.Vertex3(extent.BoundingBox.Right, extent.BoundingBox.Top, 0.02);
					// Repeating the first vertex closes the line strip into a full rectangle.
					GL.Vertex3(extent.BoundingBox.Left, extent.BoundingBox.Top, 0.02);
				GL.End();
			}
			else if (background != color)
			{
				GL.Color3(background);
				GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
				GL.Begin(PrimitiveType.Polygon);
					GL.Vertex3(extent.BoundingBox.Left, extent.BoundingBox.Top, 0.01);
					GL.Vertex3(extent.BoundingBox.Left, extent.BoundingBox.Bottom, 0.01);
					GL.Vertex3(extent.BoundingBox.Right, extent.BoundingBox.Bottom, 0.01);
					GL.Vertex3(extent.BoundingBox.Right, extent.BoundingBox.Top, 0.01);
				GL.End();
			}
			_TextPrinter.Print(s, font, color, RectangleF.Empty, TextPrinterOptions.Default);
			_TextPrinter.End();
			font.Dispose();
		}

		/// <summary>
		/// This measures with the default print font, not a size given to DrawStringCached.
		/// </summary>
		public RectangleF MeasureString(string s)
		{
			TextExtents extent = _TextPrinter.Measure(s, _TextPrintFont);
			return extent.BoundingBox;
		}
	
		#endregion
	

		#endregion
	}
}
