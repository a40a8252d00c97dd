#region EXTERNALLY DEFINED STATICS   /////////////////////////////////////////////////////////////////////////////////////////////
#endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

#region USING DIRECTIVES    /////////////////////////////////////////////////////////////////////////////////////////////////////
using System;
using System.Drawing;
using System.Xml;
using System.Xml.Serialization;
using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;

#endregion  /////////////////////////////////////////////////////////////////////////////////////////////////////////////////

namespace Galmevo.EVLibrary
{
    #region T3DBaseViewTrans   ////////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// This class represents a view transformation that works for both Orthogonal and Perspective views
    /// It is not thread safe.
    /// </summary>
    ///
    [XSerializable]
    public class T3DBaseViewTrans : T3DTransform
    {

        #region INTERNAL DEFINITIONS   //////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>
        /// CentreOfView is the world point that maps to the middle of the viewport.
        /// </summary>
        protected T3DVector _CentreOfView = new T3DVector();
        /// <summary>
        /// The scale is in screen units per world unit.
        /// </summary>
        protected double _ScaleFactor = 1.0;
        /// <summary>Scale Factor - 0 means that the transformation will cause the whole z-space to shrink to zero scale</summary>
        public double ScaleFactor { get => _ScaleFactor; set => SetScale(value); }

        /// <summary>
        /// These default to references to the shared unit vectors. Some setters change them in
        /// place through AssignData and Rotate, while others replace them.
        /// </summary>
        protected T3DVector _ScreenNormal = T3DVector.ZUnitVector;
        protected T3DVector _XAxis = T3DVector.XUnitVector;
        protected T3DVector _YAxis = T3DVector.YUnitVector;
        /// <summary>The centre of view - the point that represents the eye position</summary>
        public T3DVector Centre { get => _CentreOfView; set => SetCentre(value); }

        /// <summary>
        /// ClipRect is the viewport enlarged by the clip extents on every side, so coordinates just
        /// off screen are still kept unclipped.
        /// </summary>
        protected System.Drawing.Rectangle _ClipRect;
        protected System.Drawing.Rectangle _ViewPort;
        public System.Drawing.Rectangle ViewPort { get => _ViewPort; set => SetViewPort(value); }
        public T3DVector ViewportXaxis { get => _XAxis; }
        public T3DVector ViewportYaxis { get => _YAxis; }
        public T3DVector ScreenNormal { get => _ScreenNormal; }
        protected int _XClipExtent;
        protected int _YClipExtent;
        #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>
        /// Constructor
        /// </summary>
        public T3DBaseViewTrans() : base()
        {
            // The constructor starts with Valid set, so every setter recalculates the view at
            // once.
            _Valid = true;
            // These are lower limits for the off-screen margin. SetViewPort only increases them,
            // so they grow to at least the viewport size.
            _XClipExtent = 800;   //need 'reasonable' value here.
            _YClipExtent = 600;
        }
        #region PUBLIC METHODS  ////////////////////////////////////////////////////////////////////////////////////////////////////
        /// <summary>Abstract method -to perform any calculations to calculat the transformation after
        /// centre, scale, etc properties are set</summary>
        public virtual void CalculateView() { }

        /// <summary>
        /// Returns the Eye's  vertical and horizontal angles.  Only valid for Cosine matrix type transforms
        /// </summary>
        /// <param name="aBear">returned compass bearing of the eye</param>
        /// <param name="aVert">returned vertical angle of the eye</param>
        public void GetEyeAngles(out double aBear, out double aVert)
        {
            // Mapping (0,0,1) and the origin and then subtracting them gives the transformed
            // direction of world up, with translation removed.
            T3DVector  UpTip = new T3DVector(0.0, 0.0, 1.0);
            T3DVector Origin = new T3DVector(0.0, 0.0, 0.0);
            ApplyTransform(UpTip);
            ApplyTransform(Origin);
            UpTip.SubVector(Origin);
            aVert = Galmevo.EVLibrary.EVVectorLib.LimitAngleRangePI(UpTip.VertAngle());
            aBear = Galmevo.EVLibrary.EVVectorLib.LimitAngleRange2PI(_XAxis.HorzAngle() - (Math.PI / 2.0));
        }

        /// <summary>
        /// Returns the Eye's  vertical and horizontal angles.  Only valid for Cosine matrix type transforms
        /// Uses vertical angle of -+ 90 degrees.
        /// </summary>
        /// <param name="aBear">returned compass bearing of the eye</param>
        /// <param name="aVert">returned vertical angle of the eye</param>
        public void GetTunnelEyeAngles(out double aBear, out double aVert)
        {
            // This is the same up-direction test as GetEyeAngles, but for the tunnel orientation,
            // where the axes turn about Y.
            T3DVector UpTip = new T3DVector(0.0, 0.0, 1.0);
            T3DVector Origin = new T3DVector(0.0, 0.0, 0.0);
            ApplyTransform(UpTip);
            ApplyTransform(Origin);
            UpTip.SubVector(Origin);
            // A zero-length transformed vector gives NaN here.
            aVert = Math.Asin(UpTip.Y / UpTip.Magnitude());
            aBear = Math.Asin(UpTip.X / UpTip.Magnitude());
        }
        /// <summary>Assignes new values to the view axes, corrsponding to bearing and vertical angle given</summary>
        public void SetEyeAngles(double aBear, double aVert)
        {
            // The axes are rebuilt from the unit vectors each time, so earlier rotations do not
            // build up. The order of rotation matters: tilt about X first, then bearing about Z.
            _XAxis.AssignData(T3DVector.XUnitVector);
            // The bearing is negated so that a clockwise compass bearing becomes a rotation about
            // +Z.
            _XAxis.Rotate(T3DVector.ZUnitVector, -aBear);
            _YAxis.AssignData(T3DVector.YUnitVector);
            _YAxis.Rotate(T3DVector.XUnitVector, aVert);
            _YAxis.Rotate(T3DVector.ZUnitVector, -aBear);
            if (Valid) { CalculateView(); }
        }

        /// <summary>Assignes new values to the view axes, corrsponding to bearing and vertical angle
        /// given.  Tunnel view orientation.</summary>
        public void SetTunnelEyeAngles(double aBear, double aVert)   //tunnel view orientation
        {
            // In tunnel orientation the bearing turns about Y instead of Z.
            _XAxis.AssignData(T3DVector.XUnitVector);
            _XAxis.Rotate(T3DVector.YUnitVector, -aBear);
            _YAxis.AssignData(T3DVector.YUnitVector);
            _YAxis.Rotate(T3DVector.XUnitVector, aVert);
            _YAxis.Rotate(T3DVector.YUnitVector, -aBear);
            if (Valid) { CalculateView(); }
        }

        /// <summary>Returns the position and orientation of the viewer.</summary>
        public void GetViewerPos(T3DVector ViewPoint, T3DVector UpVect)
        {
            UpVect.AssignData(_YAxis);
            UpVect.Normalize();
            ViewPoint.AssignData(_YAxis.CrossProduct(_XAxis));
            ViewPoint.Normalize();
            ViewPoint.AddVector(_CentreOfView);
        }

        /// <summary>Sets the TViewTransform from a ziewpoint and up vector specified in object space.</summary>
        public void SetFromViewer(T3DVector ViewPoint, T3DVector UpVect)
        {
            // The direction from the centre to the viewer is built in _XAxis and copied to _YAxis
            // before _XAxis is replaced.
            _XAxis.AssignData(ViewPoint);
            _XAxis.SubVector(_CentreOfView);
            _YAxis.AssignData(_XAxis);
            // This assumes UpVect is not parallel to the view direction, or the cross product is
            // zero and Normalize has nothing to work on.
            _XAxis = _XAxis.CrossProduct(UpVect);
            _XAxis.Normalize();
            // The Y axis is made perpendicular to both X and the view direction, so the axes stay
            // orthogonal for CalculateView.
            _YAxis = _XAxis.CrossProduct(_YAxis);
            _YAxis.Normalize();
            if (Valid) { CalculateView(); }
        }

        /// <summary>Sets the scaling factors so that at 0 degress, 1 unit in world space = PhysicalScale 
        /// times printed inches (Measuring along whichever screen axis is longest)</summary>
        public void SetPaperScale(int PixelsPerInch, double PhysicalScale)
        {
            // Pixels per millimetre divided by the scale, times 1000, gives pixels per metre of
            // world. Example: 96 ppi at 1:500 gives 1000 * 96 / (25.4 * 500) ≈ 7.56.
            SetScale(1000.0 * PixelsPerInch / (25.4 * PhysicalScale));
        }

        /// <summary>
        /// Values are clamped to the int range before rounding, so Convert.ToInt32 cannot overflow
        /// on points far off screen.
        /// </summary>
        public int LimitedRound(double a)
        {
            if (a > int.MaxValue) { return int.MaxValue; }
            if (a < int.MinValue) { return int.MinValue; }
            return Convert.ToInt32(Math.Round(a));
        }

        /// <summary>
        /// Calculates the Screen position for a vector and the screen Z-buffer value for it in calculating the scrn
        /// point for OpenGL rendering.  Returns true if the point is in the viewable screen area.
        /// </summary>
        public bool CalcScrnPt(T3DVector aVector, T3DVector Temp, TXPoint ScrnPt)
        {
            // Temp is supplied by the caller as scratch space, so this method allocates nothing.
            // Its contents are overwritten.
            if (!_Valid) { throw new InvalidTransformException(Properties.strResources.stTransInvld); }
            bool Result = true;
            Temp.AssignData(aVector);
            _Matrix.ApplyTo(Temp);
            // A point outside ClipRect is pinned to the rectangle edge and the method returns
            // false. Inside points are rounded to the nearest pixel.
            if (Temp.X > _ClipRect.Right) { ScrnPt.x = _ClipRect.Right; Result = false; }
            else if (Temp.X < _ClipRect.Left) { ScrnPt.x = _ClipRect.Left; Result = false; }
            else { ScrnPt.x = Convert.ToInt32(Math.Round(Temp.X)); }

            if (Temp.Y > _ClipRect.Bottom) { ScrnPt.y = _ClipRect.Bottom; Result = false; }
            else if (Temp.Y < _ClipRect.Top) { ScrnPt.y = _ClipRect.Top; Result = false; }
            else { ScrnPt.y = Convert.ToInt32(Math.Round(Temp.Y)); }
            // The depth is kept unrounded for z-buffer use.
            ScrnPt.z = Temp.Z;
            return Result;
        }

        /// <summary>
        /// Calculates the Screen position for a vector and z-buffer value as needed by OpenGL rendering.
        /// Acts as per CalcScrnPt, will also clip the line to the extended clipping rect.  Both Temp??? and Result???
        /// calculation values are used in function, but are only retruned due to eliminating
        /// the need for a thread sensitive memory manager.
        /// </summary>
        public bool CalcScrnLine(T3DVector aVector1, T3DVector aVector2, T3DVector Temp1, T3DVector Temp2, TXPoint Result1, TXPoint Result2, out Set<ClippingType> ClipResult)
        {
            if (!_Valid) { RaiseException(Properties.strResources.stTransInvld); }
            Temp1.AssignData(aVector1);
            _Matrix.ApplyTo(Temp1);
            Temp2.AssignData(aVector2);
            _Matrix.ApplyTo(Temp2);
            // The line is clipped in real coordinates before rounding, so endpoints that were
            // clipped are within ClipRect and LimitedRound only guards points that were left
            // unclipped.
            bool Result = Galmevo.EVLibrary.EVVectorLib.Clip2DRealLine(Temp1, Temp2, _ClipRect, out ClipResult);
            Result1.x = this.LimitedRound(Temp1.X);
            Result1.y = this.LimitedRound(Temp1.Y);
            Result1.z = Temp1.Z;
            Result2.x = this.LimitedRound(Temp2.X);
            Result2.y = this.LimitedRound(Temp2.Y);
            Result2.z = Temp2.Z;
            return Result;
        }

        /// <summary> Distorts the input vector to the edge of the visible rect for a line
        /// that is not inside the Screen.ClipRect (also clips a smal amount outside the ccrn rect).
        /// Checks each endpoint and distorts if outside visible rect then assignes them.</summary>
        public void CalcScrnLineOnRect(T3DVector aVector1, T3DVector aVector2, T3DVector Temp1, T3DVector Temp2, TXPoint Result1, TXPoint Result2, out Set<ClippingType> clipResult)
        {
            if (!_Valid) { RaiseException(Properties.strResources.stTransInvld); }
            Temp1.AssignData(aVector1);
            _Matrix.ApplyTo(Temp1);
            Temp2.AssignData(aVector2);
            _Matrix.ApplyTo(Temp2);
            // The clipped result is not returned. Visibility is reported only through clipResult.
            Galmevo.EVLibrary.EVVectorLib.Clip2DRealLineToRect(Temp1, Temp2, _ClipRect, out clipResult);
            Result1.x = Convert.ToInt32(Math.Round(Temp1.X));
            Result1.y = Convert.ToInt32(Math.Round(Temp1.Y));
            Result1.z = Temp1.Z;
            Result2.x = Convert.ToInt32(Math.Round(Temp2.X));
            Result2.y = Convert.ToInt32(Math.Round(Temp2.Y));
            Result2.z = Temp2.Z;
        }

        /// <summary> Calculates the EarthModel point and depth corresponding to the 2D screen point and depth
        /// passed in the aPnt.z condition. This is not exact due to rounding, 
        /// approximately exact for Depth + integers.  Is the best calculation possible 
        /// as z coordinate has been lost by projecting on a plane</summary>
        public void InvertScrnPt(TXPoint aPnt, T3DVector Result)
        {
            if (!_Valid) { RaiseException(Properties.strResources.stTransInvld); }
            // The screen x, y and depth are put back through the inverse matrix. The rounded
            // screen x and y limit how exact the result can be.
            Result.X = aPnt.x;
            Result.Y = aPnt.y;
            Result.Z = aPnt.z;
            _Inverse.ApplyTo(Result);
        }

        /// <summary>Same as CalculateInvertPt, but enables use of inverse directional transform
        /// to calculate the invert of the pointDiff between aPnt and the last aPt
        /// calculated.</summary>
        public void InvertScrnDisp(TXPoint aPnt, T3DVector Result)
        {
            InvertScrnPt(aPnt, Result);  //Note no zbuffer variation is allowed...
            // Removing the inverse translation row leaves only the rotation and scale part, so a
            // screen offset maps to a world displacement.
            Result.X = Result.X - _Inverse._Coef[3, 0];
            Result.Y = Result.Y - _Inverse._Coef[3, 1];
            Result.Z = Result.Z - _Inverse._Coef[3, 2];
        }

        #endregion   ////////////////////////////////////////////////////////////////////////////////////////////////////////////

        #region PROTECTED METHODS   /////////////////////////////////////////////////////////////////////////////////////////////
        protected void SetScale(double aScale)
        {
            _ScaleFactor = aScale;
            // While the transform is invalid, changes are stored but the matrix is not rebuilt
            // until the next CalculateView.
            if (Valid) { CalculateView(); }
        }

        protected void SetCentre(T3DVector aCentre)
        {
            _CentreOfView.AssignData(aCentre);
            if (Valid) { CalculateView(); }
        }

        protected void SetViewPort(System.Drawing.Rectangle aRect)
        {
            _ViewPort = aRect;
            // The clip margin is widened to at least the viewport width and height, so ClipRect is
            // at least three times the viewport on each axis.
            if (_XClipExtent < aRect.Right - aRect.Left) { _XClipExtent = aRect.Right - aRect.Left; }
            if (_YClipExtent < aRect.Bottom - aRect.Top) { _YClipExtent = aRect.Bottom - aRect.Top; }
            _ClipRect.Location = new Point(_ViewPort.Left - _XClipExtent, _ViewPort.Top - _YClipExtent);
            _ClipRect.Width = _ViewPort.Width + (2 * _XClipExtent);
            _ClipRect.Height = _ViewPort.Height + (2 * _YClipExtent);
            if (Valid) { CalculateView(); }
        }

        /// <summary>Clip extensions at this size stop Windows NT 16-bit issues</summary>
        public void SetClipExtension(int xExt, int yExt) //clip extensions at this size stop Windows NT 16-bit issues
        {
            // Unlike SetViewPort, this can shrink the margins below the viewport size.
            _XClipExtent = xExt;
            _YClipExtent = yExt;
            _ClipRect.Location = new Point(_ViewPort.Left - _XClipExtent, _ViewPort.Top - _YClipExtent);
            _ClipRect.Width = _ViewPort.Width + (2 * _XClipExtent);
            _ClipRect.Height = _ViewPort.Height + (2 * _YClipExtent);
            if (Valid) { CalculateView(); }
        }
        /// <summary>passMatrix is Valid - calculates the Inverse Matrix and validates the matrix then calls
        /// Redraw.  Ovveridden to also update stored information </summary>
        public override void ReadyToUse()
        {
            // The inverse must be rebuilt before Valid is set, because InvertScrnPt relies on it.
            _Matrix.CalcInverse(_Inverse);
            _Valid = true;
            // Listeners are notified only after the matrix and inverse agree.
            _OnChange?.Invoke(this);
        }
        #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////

        #region XSerializable Implementation   //////////////////////////////////////////////////////////////////////////////////       
        public override void ReadXml(XmlReader reader)
        {
            XmlExtendedReader r = reader as XmlExtendedReader;
            // The base transform data sits inside a wrapper element, which must be opened and
            // closed around base.ReadXml.
            r.ReadWrapper();  //need to do this 
            base.ReadXml(reader);
            r.EndWrapper();

            // The fields are read in the order WriteXml writes them. ScaleFactor falls back to 1.0
            // when it is absent.
            _CentreOfView = (T3DVector)r.ReadObjectValue("CentreOfView");
            _ScaleFactor = r.ReadDouble("ScaleFactor", 1.0);
            // The clip rectangle is read as stored rather than rebuilt from the viewport and
            // extents.
            _ClipRect = (System.Drawing.Rectangle)r.ReadObjectValue("ClipRect");
            _ViewPort = (Rectangle)r.ReadObjectValue("ViewPort");
            _ScreenNormal = (T3DVector)r.ReadObjectValue("ScreenNormal");
            _XAxis = (T3DVector)r.ReadObjectValue("XAxis");
            _YAxis = (T3DVector)r.ReadObjectValue("YAxis");
            _XClipExtent = r.ReadInt("XClipExtent");
            _YClipExtent = r.ReadInt("YClipExtent");
        }

        public override void WriteXml(XmlWriter writer)
        {
            XmlExtendedWriter w = writer as XmlExtendedWriter;
            w.WriteWrapper("T3DTransform");
            base.WriteXml(writer);
            w.EndWrapper();
            w.WriteValue("CentreOfView", _CentreOfView);
            w.WriteValue("ScaleFactor", _ScaleFactor);
            w.WriteValue("ClipRect", _ClipRect);
            w.WriteValue("ViewPort", _ViewPort);
            w.WriteValue("ScreenNormal", _ScreenNormal);
            w.WriteValue("XAxis", _XAxis);
            w.WriteValue("YAxis", _YAxis);
            w.WriteValue("XClipExtent", _XClipExtent);
            w.WriteValue("YClipExtent", _YClipExtent);
        }
        #endregion  ////////////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>As per IClonable, returns a deep copy of this view transform.</summary>
        /// <returns>A deep copy of this view transform.</returns>
        public override object Clone()
        {
            T3DBaseViewTrans NewT = new T3DBaseViewTrans();
            NewT.AssignData(this, AssignDataType.Undo);
            return NewT;
        }
        /// <summary>As per UndoManager class description.</summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            if (!(anObj is T3DBaseViewTrans ATrans))
            {
                throw new System.ArgumentException("Attempted AssignData from non T3DBaseViewTrans object");
            }
            base.AssignData(ATrans, assignType);
            _ClipRect = ATrans._ClipRect;
            _ViewPort = ATrans._ViewPort;
            _XClipExtent = ATrans._XClipExtent;
            _YClipExtent = ATrans._YClipExtent;
            _CentreOfView.AssignData(ATrans._CentreOfView);
            _ScaleFactor = ATrans._ScaleFactor;
            _XAxis.AssignData(ATrans._XAxis);
            _YAxis.AssignData(ATrans._YAxis);
            _ScreenNormal.AssignData(ATrans._ScreenNormal);
        }
    }    //class T3DBaseViewTrans
    #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////////

    #region T3DOrthoViewTrans     /////////////////////////////////////////////////////////////////////////////////////////////////
    /// <summary>
    /// Class represents an orthogonal view transformation for 2D or 3D viewing for DIBPlotCtrl and thereby DrillView control.
    /// </summary>
    [XSerializable]
    public class T3DOrthoViewTrans : T3DBaseViewTrans, IXmlSerializable
    {
        /// <summary>Constructor</summary>
        public T3DOrthoViewTrans() : base() { }
        /// <summary>
        /// Only the matrix, inverse and valid flag are copied. The axes, centre and scale keep
        /// their defaults, so a later CalculateView rebuilds the matrix from those defaults.
        /// </summary>
        public T3DOrthoViewTrans(T3DTransform copyFrom)
        {
            _Valid = copyFrom.Valid;
            _Matrix.AssignData(copyFrom.Matrix, AssignDataType.Undo);
            _Inverse.AssignData(copyFrom.Inverse, AssignDataType.Undo);
        }
        /// <summary>
        /// Calculates and Assignes a new matrix based on the properties of this transform.
        /// Should be called after all operations to alter a property of the view have been completed
        /// Ensures that the viewport XAxis and YAxis are normalized.
        /// </summary>
        public override void CalculateView()
        {
            // The axes are normalised first, so the dot test and the scale terms work on unit
            // lengths.
            _XAxis.Normalize();
            _YAxis.Normalize();
            _ClipRect.Location = new Point(_ViewPort.Left - _XClipExtent, _ViewPort.Top - _YClipExtent);
            _ClipRect.Width = _ViewPort.Width + (2 * _XClipExtent);
            _ClipRect.Height = _ViewPort.Height + (2 * _YClipExtent);
            // The axes must be perpendicular within 1e-5, or the transform is rejected rather than
            // built skewed.
            if (Math.Abs(_XAxis.DotProduct(_YAxis)) > 1e-5)
            {
                throw new InvalidTransformException(Properties.strResources.stInvldTrans1);
            }
            // The cross product of the two unit axes completes a right-handed frame and supplies
            // the depth direction.
            _ScreenNormal = _XAxis.CrossProduct(_YAxis);
            _Matrix.Zero();
            _Matrix._Coef[0, 0] = _XAxis.X * _ScaleFactor;
            _Matrix._Coef[1, 0] = _XAxis.Y * _ScaleFactor;
            _Matrix._Coef[2, 0] = _XAxis.Z * _ScaleFactor;

            // The translation puts the centre of view at the middle of the viewport. Example: a
            // viewport from 0 to 800 with the centre on the axis gives x = 400.
            _Matrix._Coef[3, 0] = ((_ViewPort.Right + _ViewPort.Left) / 2.0) -
                ((_CentreOfView.X * _XAxis.X) + (_CentreOfView.Y * _XAxis.Y) + (_CentreOfView.Z * _XAxis.Z)) * _ScaleFactor;
            // Y is negated because screen y grows downward while the view Y axis points up.
            _Matrix._Coef[0, 1] = -_YAxis.X * _ScaleFactor;
            _Matrix._Coef[1, 1] = -_YAxis.Y * _ScaleFactor;
            _Matrix._Coef[2, 1] = -_YAxis.Z * _ScaleFactor;
            _Matrix._Coef[3, 1] = ((_ViewPort.Bottom + _ViewPort.Top) / 2.0) +
                    ((_CentreOfView.X * _YAxis.X) + (_CentreOfView.Y * _YAxis.Y) + (_CentreOfView.Z * _YAxis.Z)) * _ScaleFactor;
            _Matrix._Coef[0, 2] = _ScreenNormal.X * _ScaleFactor;
            _Matrix._Coef[1, 2] = _ScreenNormal.Y * _ScaleFactor;
            _Matrix._Coef[2, 2] = _ScreenNormal.Z * _ScaleFactor;
            // Depth is the distance along the screen normal measured from the centre of view,
            // times the scale.
            _Matrix._Coef[3, 2] = -((_CentreOfView.X * _ScreenNormal.X) + (_CentreOfView.Y * _ScreenNormal.Y)
                + (_CentreOfView.Z * _ScreenNormal.Z)) * _ScaleFactor;
            _Matrix._Coef[3, 3] = 1.0;
            ReadyToUse();

        }

        /// <summary>
        /// Return true if all viewed axes are parallel to the (0,0,1), (1,0,0) or (0,1,0)
        /// </summary>
        public bool ViewIsOrthogonal()
        {
            // The tolerance is passed to Parallel as it stands, so small rounding in the axes
            // still counts as aligned.
            const double Toler = 1.0E-3;
            T3DVector a = T3DVector.XUnitVector, b = T3DVector.YUnitVector, c = T3DVector.ZUnitVector;
            return (a.Parallel(ViewportXaxis, Toler) || a.Parallel(ViewportYaxis, Toler) || (a.Parallel(ScreenNormal, Toler))) &&
                (b.Parallel(ViewportXaxis, Toler) || b.Parallel(ViewportYaxis, Toler) || (b.Parallel(ScreenNormal, Toler))) &&
                (c.Parallel(ViewportXaxis, Toler) || c.Parallel(ViewportYaxis, Toler) || (c.Parallel(ScreenNormal, Toler)));
        }

        /// <summary>
        /// Sets the view orientation from the given screen X and Y axes
        /// </summary>
        public void SetOrientation(T3DVector Xaxis, T3DVector Yaxis)
        {
            _XAxis.AssignData(Xaxis);
            _YAxis.AssignData(Yaxis);
            // When invalid, the axes are only normalised and the matrix is left as it was.
            if (Valid) { CalculateView(); } else { _XAxis.Normalize(); _YAxis.Normalize(); }
        }

        /// <summary>Values are in radians</summary>
        public void SetOrientationAngles(double abearing, double adip)
        {
            // The X axis is tilted about X, which leaves it unchanged, and then turned by the
            // bearing. The Y axis starts as world up, so a dip of zero gives a vertical section.
            _XAxis.AssignData(T3DVector.XUnitVector, AssignDataType.Undo);
            _XAxis.Rotate(T3DVector.XUnitVector, -adip);
            _XAxis.Rotate(T3DVector.ZUnitVector, -abearing);
            _YAxis.AssignData(T3DVector.ZUnitVector, AssignDataType.Undo);
            _YAxis.Rotate(T3DVector.XUnitVector, -adip);
            _YAxis.Rotate(T3DVector.ZUnitVector, -abearing);
            if (Valid) { CalculateView(); }
        }

        #region XSerializable Implementation   //////////////////////////////////////////////////////////////////////////////////       
        /// <summary>Required by IXmlSerializable </summary>
        System.Xml.Schema.XmlSchema IXmlSerializable.GetSchema() => null;

        /// <summary>Required by IXmlSerializable </summary>
        void IXmlSerializable.ReadXml(XmlReader reader)
        {
            base.ReadXml(reader);
            XmlExtendedReader r = reader as XmlExtendedReader;

        }

        /// <summary>Required by IXmlSerializable </summary>
        void IXmlSerializable.WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter w = writer as XmlExtendedWriter;

        }
        #endregion  ////////////////////////////////////////////////////////////////////////////////////////////////////////////

        /// <summary>As per IClonable, returns a deep copy of this ortho view transform.</summary>
        /// <returns>A deep copy of this ortho view transform.</returns>
        public override object Clone()
        {
            T3DOrthoViewTrans NewT = new T3DOrthoViewTrans();
            NewT.AssignData(this, AssignDataType.Undo);
            return NewT;
        }

        /// <summary>As per UndoManager class description.</summary>
        public override void AssignData(object anObj, AssignDataType assignType)
        {
            if (!(anObj is T3DOrthoViewTrans ATrans))
            {
                throw new System.ArgumentException("Attempted AssignData from non T3DOrthoViewTrans object");
            }
            base.AssignData(anObj, assignType);
        }
    }   //Class T3DOrthoViewTrans    
    #endregion ////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
}
