using System;
using OpenTK;
using System.Xml;
using System.Xml.Serialization;
using System.ComponentModel;

using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary
{
    /*===========================================================================
     * CLASS EVOpenGLControlState
     *==========================================================================*/

    [XSerializable]
    public class EVOpenGLControlState : IXmlSerializable, ICloneable
	{
		public const double FAR_CLIP  = 50000;
		public const double NEAR_CLIP = 10;
		public const double ORTHO_FAR_CLIP = 9999;	// as ZoomAllAfterExtents sets, so ZoomAll takes a new view as unclipped
		public const double ORTHO_NEAR_CLIP = 1;

		#region Variables
		/* Persistence attributes */
		private bool		_Perspective   = true;   /* Perspective view is default.					*/
		private double		_ViewAngle     = Math.PI/6;	/* The initial viewing angle.					*/

		private double		_NearClip      = NEAR_CLIP;
		private double		_FarClip       = FAR_CLIP;

		private double		_NearClipOrtho = ORTHO_NEAR_CLIP;
		private double		_FarClipOrtho  = ORTHO_FAR_CLIP;
		private	double		_OrthoScale    = 200;


		private OpenTK.Vector3	_EyeOffset   = new OpenTK.Vector3( 0,0,200);	/* The offset of our eye/observation point. */
		private OpenTK.Vector3	_CentreView  = new OpenTK.Vector3( 0,0,0);	/* The point in the 3D coords we are looking at */
		private OpenTK.Vector3	_EyeUpVector = new OpenTK.Vector3(0,1,0);
		/// <summary>
		/// These vectors are updated in place through AssignData by the setters and copy methods,
		/// so references handed out stay live views of this state.
		/// </summary>
		private	T3DVector	_WorldCentre = new T3DVector();					/* The origin of our viewpoint in world coords. */
		private	T3DVector	_WorldOrigin = new T3DVector();					/*The origin of our anchor in world coords. */

        #endregion

        #region Construction & Destruction

		public EVOpenGLControlState()
		{
		}

		public EVOpenGLControlState( bool perspective, double viewAngle, 
									 double nearClip, double farClip, 
									 double nearClipOrtho, double farClipOrtho, 
									 OpenTK.Vector3 eyeOffset, double eyeElevation, double eyeBearing,
									 T3DVector worldCentre, T3DVector worldOrigin)
		{
			_Perspective = perspective;
			_ViewAngle = viewAngle;
			_NearClip = nearClip;
			_FarClip = farClip;
			_NearClipOrtho = nearClipOrtho;
			_FarClipOrtho = farClipOrtho;
			_EyeOffset = eyeOffset;
			// These reference-stored vectors are then changed in place by later AssignData calls.
			// Eye angles and _CentreView are not set here.
			_WorldCentre = worldCentre;
			_WorldOrigin = worldOrigin;
		}

		public EVOpenGLControlState( bool perspective)
		{
			_Perspective = perspective;			
		}

		public override string ToString()
		{
			String temp;

			temp  = "World centre " + _WorldCentre.ToString() + Environment.NewLine;
			temp += "World origin " + _WorldOrigin.ToString() + Environment.NewLine;
			temp += "Ortho scale "  + _OrthoScale.ToString("f1");
			
			return temp;
		}

		#endregion

		#region Properties

		[DefaultValue(true)]
		public bool Perspective
		{
			get { return _Perspective; }
			set { _Perspective = value; }
		}

		[Browsable(false)]
		public double ViewAngle
		{
			get { return _ViewAngle; }
			set
			{ _ViewAngle = value;}
		}

		[Browsable(false)]
		public double NearClip
		{
			get { return _NearClip;}
			set {  _NearClip = value;}
		}
		
		[Browsable(false)]
		public double FarClip
		{
			get { return _FarClip;}
			set {  _FarClip = value;}
		}

		[Browsable(false)]
		public double NearClipOrtho
		{
			get { return _NearClipOrtho;}
			set {  _NearClipOrtho = value;}
		}
		
		[Browsable(false)]
		public double FarClipOrtho
		{
			get { return _FarClipOrtho;}
			set {  _FarClipOrtho = value;}
		}

		[Browsable(false)]
		public Vector3 EyePoint
		{
			// The eye position is derived from CentreView plus the offset, so moving CentreView
			// moves the eye with it.
			get	{ return Vector3.Add(_CentreView,_EyeOffset); }
			set	
			{ 
				_EyeOffset = Vector3.Subtract(value,_CentreView); 
			}
		}

		[Browsable(false)]
		public Vector3 CentreView
		{
			get	{ return _CentreView;}
			set	{	_CentreView = value; }
		}

		[Browsable(false)]
		public T3DVector WorldCentre
		{
			get { return _WorldCentre; }
			set { _WorldCentre.AssignData(value); }
		}

		[Browsable(false)]
		public T3DVector WorldOrigin
		{
			get { return _WorldOrigin; }
			set 
			{ 
				_WorldOrigin.AssignData(value);
				// Recomputes the local centre from world centre minus origin; the WorldCentre
				// setter does not do this, so set the origin after the centre.
				_CentreView.X = (float)(_WorldCentre.X-_WorldOrigin.X);
				_CentreView.Y = (float)(_WorldCentre.Y-_WorldOrigin.Y);
				_CentreView.Z = (float)(_WorldCentre.Z-_WorldOrigin.Z);
			}
		}


		[Browsable(false)]
		public Vector3  EyeUpVector
		{
			get {return _EyeUpVector; }
			set {SetEyeUpVector( value );}
		}

		[Browsable(false)]
		public double EyeDistance
		{
			get	{ return _EyeOffset.Length; }
			set
			{
				// Keeps the direction and rescales it. For example, (0,0,200) with value 50
				// becomes (0,0,50). A zero offset cannot recover a direction.
				_EyeOffset.Normalize();
				_EyeOffset = Vector3.Multiply(_EyeOffset, (float)value);
			}
		}

		[Browsable(false)]
		public Vector3  EyeLine
		{
			get 
			{
				return _EyeOffset;
			}
		}

		[Browsable(false)]
		public double OrthoScale
		{
			get { return _OrthoScale; }
			set	{ _OrthoScale = value; }
		}

		#endregion

		#region Methods

		/*	For OpenGL versions - used in slice thread calculations 
		*/
		public T3DTransform GetTransform()
		{
			T3DTransform newtrans;
			// Builds the view in world coordinates by undoing the local origin shift on the eye
			// and centre.
			newtrans = new T3DTransform(ConvertFromLocal(EyePoint), ConvertFromLocal(CentreView),
										new T3DVector(EyeUpVector.X,EyeUpVector.Y,EyeUpVector.Z));
			newtrans.ReadyToUse();
			return newtrans;
		}

		public Vector3 ConvertToLocal( T3DVector p )
		{
			// The subtraction is done in double before the cast to float, so large world
			// coordinates lose precision only in the small local difference.
			return new Vector3((float)(p.X - _WorldOrigin.X),(float)(p.Y - _WorldOrigin.Y),(float)(p.Z - _WorldOrigin.Z));
		}

		public T3DVector ConvertFromLocal( Vector3 p )
		{
			return new T3DVector(p.X+_WorldOrigin.X,p.Y+_WorldOrigin.Y,p.Z+_WorldOrigin.Z);
		}
		
		public T3DVector Get_EyeLine3D()
		{
			//3d line is EyePoint + EyeOffset .dot. t
			return new T3DVector(_EyeOffset.X,_EyeOffset.Y,_EyeOffset.Z);
		}


		/*	These two bits of code rely on using an orthographic view. What this means is that
			we are looking right at the centre of the screen - which in turn means that our
			gaze direction is constant throughout the screen - ie. things are the same size
			no matter where they are on the screen. This simplifies the translation of
			mouse movements (2-vectors) to 3 dimensional movements in the drawing volume a lot.
			The first bit of code simply returns the 3d line that is defined by taking [EyeOffset]
			as a vector. Any 3d point translated along this 3-vector will not move in our 2d view.
			The really useful bit is the second piece of code, which returns the 3 vector that
			you need to add on to the 3d location of any point that is caught by a mouse cursor,
			if you want the point to follow the mouse cursor around until the view position or
			angle changes.
		 */
		public T3DVector ProjectToViewPlane(T3DVector p)
		{
			Vector3 v;
			v = ProjectToViewPlane(new Vector3((float)(p.X-_WorldOrigin.X),
								 (float)(p.Y-_WorldOrigin.Y),
								 (float)(p.Z-_WorldOrigin.Z)));
			return new T3DVector(v.X+_WorldOrigin.X,
							  v.Y+_WorldOrigin.Y,
							  v.Z+_WorldOrigin.Z);

		}
		
		
		public Vector3 ProjectToViewPlane(Vector3 p)
		{
			
			//Plane 1 (eyepoint) parallel to Plane 2 (view shadow plane) - true when gazing direction[eyeOffset] at right angles to view plane
			//Any point p projected onto plane along EyeOffset... (translated along eyeOffset) i.e.
			//  Ax    By   Cz  D
			// =E(x+lt)+F(y+mt)+G(z+nt)+K
			//  where E,F,G are gradients from plane euqation 1 Ex + Fy + Gz = K = -EVP (sum of squares of eyeoffset vector)
			//if point P belongs on plane 2: use Plane 2 eqn: Centreview point(T3D class is what we have (centrevie+p)) = Cx + Dy = K
			//Now multiply p by 2,0... no because it must be in plane1 as we give a p from a 3d ray - i.e. pt is 3D coord P1 (i.e. opengl coords)
			//E lies along the 3d line from eyepoint to centreview form a normal, parallel coordinate triple
			//So rearranging: 
			//					 (Ex+Fy+Gz = -EVP)
			// ==> -EVP = E(x+ElX) + F(y+ElY) + G(z+ElZ)                        => x = X+El1ast
			//          = (Ex+Fy+Gz) + t(El2ast)  where El2ast2=El1ast2+El2ast2+El3ast2
			//          = -EVP + t(El2ast)
			//				 where El2ast=EX2ast+El2ast+El3ast 
			// This allows us to find t: i.e. the multiplier of the eyeline vector for the intersect
			// t = -(EP.EO+K)/(El2ast)
			// If we then add the vector pt + t(El2ast) = O
			// we have a mapping of the original vector along the specified translation vector onto the
			// screen view vector
		   
			double k = -Vector3.Dot(_EyeOffset,_CentreView);
			Vector3 t = Vector3.Subtract(p,EyePoint);
			// Parameter along the ray from the eye through p where it meets the plane through
			// CentreView with normal EyeOffset. When t is perpendicular to EyeOffset the
			// denominator is zero and the result is not finite.
			double multiplier = -(Vector3.Dot(EyePoint,_EyeOffset)+k)/(Vector3.Dot(_EyeOffset,t));
			Vector3 o = new Vector3(EyePoint);
			o = Vector3.Add(o, new Vector3( t.X*(float)multiplier, t.Y*(float)multiplier, t.Z*(float)multiplier));

			
			//For OpenGL [EyePoint] is already at the centre of the 'screen'... so we don't need to ratchet
			//up the x and y - everything is relative to eyepoint->screencentre (based on EyeOffset)
					
			return o;
		}

		public void SetOrientation( Vector3 xaxis, Vector3 yaxis)
		{
			double	 distance;
			
			// The distance is captured first because the cross product below replaces the offset
			// length with |x||y|sinθ.
			distance = EyeDistance;
			//Image space navigation
			_EyeOffset = OpenTK.Vector3.Cross(xaxis,yaxis);
			yaxis.Normalize();	
			_EyeUpVector = yaxis;
			EyeDistance = distance;
		}

		void DebugOutput(String s, Vector3 v)
		{	
			Console.WriteLine($"{s}  {v.X}  {v.Y}  {v.Z}"); 
		}

		/** 
		  *	Organised such that movements to the mouse correspond to the directions
		  *	that a user might expect, compared to the way the mouse was moved relative
		  *	to the orientation of the screen.
          * Treats the scene as being (nearly) flat 
		 **/
		public void OrthoPan(double deltaX, double deltaY )
		{	
			Vector3 vec,vdir;
			// Screen-right is offset × up. The X delta moves along its unit vector and the Y delta
			// along the up vector, so the up vector must stay unit length.
			vdir = OpenTK.Vector3.Cross(_EyeOffset,_EyeUpVector);
			vdir.Normalize();
			vec = Vector3.Multiply(vdir,(float)deltaX);
			vdir = Vector3.Multiply(_EyeUpVector,(float)deltaY);
			// Only _WorldCentre moves; _CentreView is not refreshed here.
			_WorldCentre.X += vec.X + vdir.X;
			_WorldCentre.Y += vec.Y + vdir.Y;
			_WorldCentre.Z += vec.Z + vdir.Z;
		}

		private void SetEyeUpVector( Vector3 vector )
		{
			_EyeUpVector = vector;
			_EyeUpVector.Normalize();
		}

		public void OrthoRotate(double deltaX, double deltaY )
		{	
			// Scales mouse pixels to radians: 100 pixels is 0.35 rad, about 20°.
			deltaX *=0.0035;
			deltaY *= 0.0035;
			Vector3 vec;
			Vector3 vdir;
			vdir = Vector3.Cross(_EyeOffset,EyeUpVector);
			vdir.Normalize();
			vec = Vector3.Multiply(EyeUpVector,(float)deltaY);


			// Pitch about the screen-right axis is applied to both offset and up so they stay
			// perpendicular, then yaw is applied about the new up vector.
			_EyeOffset = Vector3.Transform(_EyeOffset,Matrix4.CreateFromAxisAngle(vdir,(float)deltaY).ExtractRotation());
			_EyeUpVector = Vector3.Transform(_EyeUpVector,Matrix4.CreateFromAxisAngle(vdir,(float)deltaY).ExtractRotation());

			_EyeOffset = Vector3.Transform(_EyeOffset,Matrix4.CreateFromAxisAngle(_EyeUpVector,(float)-deltaX).ExtractRotation());
			_EyeUpVector = Vector3.Transform(_EyeUpVector,Matrix4.CreateFromAxisAngle(_EyeUpVector,(float)-deltaX).ExtractRotation());
		}
		
		public void OrthoRotateConstrained(double deltaX, double deltaY, Vector3 dominantVector)
		{	
			deltaX *=0.0035;
			deltaY *= 0.0035;
			Vector3 vdir;
			vdir = Vector3.Cross(_EyeOffset,EyeUpVector);
			vdir.Normalize();


			_EyeOffset = Vector3.Transform(_EyeOffset,Matrix4.CreateFromAxisAngle(vdir,(float)deltaY).ExtractRotation());
			_EyeUpVector = Vector3.Transform(_EyeUpVector,Matrix4.CreateFromAxisAngle(vdir,(float)deltaY).ExtractRotation());

			// Compared by exact equality, so only the exact unit Z takes the CreateRotationZ path.
			if (dominantVector==Vector3.UnitZ)
			{
				_EyeOffset = Vector3.Transform(_EyeOffset,Matrix4.CreateRotationZ(-(float)deltaX).ExtractRotation());
				_EyeUpVector = Vector3.Transform(_EyeUpVector,Matrix4.CreateRotationZ(-(float)deltaX).ExtractRotation());
			}
			else
			{
			//Rotate around arbitrary UpVector...
			_EyeOffset = Vector3.Transform(_EyeOffset,Matrix4.CreateFromAxisAngle(dominantVector,(float)-deltaX).ExtractRotation());
			_EyeUpVector = Vector3.Transform(_EyeUpVector,Matrix4.CreateFromAxisAngle(dominantVector,(float)-deltaX).ExtractRotation());
			}

			// Small roll correction: 0.1 of the angle by which screen-right leaves the plane
			// normal to dominantVector, easing the up vector back towards dominantVector over
			// repeated calls.
			float angle= (float)(Math.PI*0.5 - Math.Acos(Vector3.Dot(vdir,dominantVector)));
			_EyeUpVector = Vector3.Transform(_EyeUpVector,Matrix4.CreateFromAxisAngle(_EyeOffset,angle*0.1f).ExtractRotation());
		}

		public void SetControlState( ref bool perspective, ref double viewAngle, ref double nearClip, ref double farClip,
			ref double nearClipOrtho, ref double farClipOrtho,ref OpenTK.Vector3 eyeOffset, T3DVector worldCentre, T3DVector worldOrigin ) 
		{
			perspective = _Perspective;
			viewAngle = _ViewAngle;
			nearClip = _NearClip;
			farClip = _FarClip;
			nearClipOrtho = _NearClipOrtho;
			farClipOrtho = _FarClipOrtho;
			eyeOffset = _EyeOffset;
			worldCentre.AssignData(_WorldCentre);
			worldOrigin.AssignData(_WorldOrigin);
		}

		#region View State Members
		public void AssignData(object anObj, AssignDataType assignType) 
		{
			EVOpenGLControlState	cont;

			cont = anObj as EVOpenGLControlState;
			if( cont == null )
			{
				throw(new ArgumentException("Attempted AssignData from non EVOpenGLControlState object"));
			}
			_Perspective = cont._Perspective;
			_ViewAngle   = cont._ViewAngle;

			_NearClip    = cont._NearClip;
			_FarClip     = cont._FarClip;

			_NearClipOrtho = cont._NearClipOrtho;
			_FarClipOrtho  = cont._FarClipOrtho;

			_EyeOffset     = cont._EyeOffset;
			_EyeUpVector   = cont._EyeUpVector;
			_CentreView    = cont._CentreView;
			// The world vectors are copied into the existing objects, so the two states never
			// share them.
			_WorldCentre.AssignData(cont.WorldCentre);
			_WorldOrigin.AssignData(cont.WorldOrigin);
			_OrthoScale = cont._OrthoScale;
		}

		public void GetEyeAngles( out double eyeElevation, out double eyeBearing )
		{
			double xy;
			xy = Math.Sqrt (_EyeOffset.X*_EyeOffset.X + _EyeOffset.Y * _EyeOffset.Y);
			// Within 0.1 of the vertical axis, the elevation snaps to ±90° and the bearing is
			// taken from the up vector, because the offset has no usable horizontal direction.
			if(Math.Abs(xy) < 0.1)
			{
				if( _EyeOffset.Z >= 0 )
					eyeElevation = Math.PI/2.0;
				else
					eyeElevation = -Math.PI/2;
			}
			else
				eyeElevation = Math.Atan2(_EyeOffset.Z, xy);

			//Bearing
			if(Math.Abs(xy) < 0.1)
				eyeBearing = Math.PI/2.0 - (Math.Atan2(_EyeUpVector.Y, _EyeUpVector.X) + Math.PI);
			else
				eyeBearing = Math.PI/2.0 - Math.Atan2(_EyeOffset.Y, _EyeOffset.X);
		}

		public double GetZRotateAngle()
		{
			return (Math.PI/2.0 - Math.Atan2(_EyeUpVector.Y, _EyeUpVector.X));
		}

		public void UpdateEyePosition( double eyeElevation, double eyeBearing )
		{
			// Inverse of GetEyeAngles, keeping the current distance. For example, elevation 0 and
			// bearing π/2 give the offset (d,0,0).
			double normXY = this.EyeDistance*Math.Cos(eyeElevation);
			double angle = Math.PI/2.0 - eyeBearing;
			_EyeOffset = new Vector3( (float)(normXY*Math.Cos(angle)), (float)(normXY*Math.Sin(angle)),
									  (float)(this.EyeDistance*Math.Sin(eyeElevation)) );
		}

		public void SetViewPlanDown()
		{
			// The plan view sits on the Z axis, so the up vector cannot be Z and is set to +Y.
			_EyeUpVector = OpenTK.Vector3.UnitY;
			this.UpdateEyePosition(Math.PI/2, 0);
		}

		public void SetViewPlanUp()
		{
			this.EyeUpVector = new Vector3(0,-1,0);
			UpdateEyePosition(-Math.PI/2, 0);
		}

		public void SetViewElevationFront()
		{
			this.EyeUpVector = OpenTK.Vector3.UnitZ;
			UpdateEyePosition(0, 0);
		}

		public void SetViewElevationLeft()
		{
			this.EyeUpVector = OpenTK.Vector3.UnitZ;
			UpdateEyePosition(0, Math.PI/2);
		}

		public void SetViewElevationBack()
		{
			this.EyeUpVector = OpenTK.Vector3.UnitZ;
			UpdateEyePosition(0, Math.PI);
		}

		public void SetViewElevationRight()
		{
			this.EyeUpVector = OpenTK.Vector3.UnitZ;
			UpdateEyePosition(0, -Math.PI/2);
		}

		public void SetViewElevationSliceDir( double bearing )
		{
			this.EyeUpVector = OpenTK.Vector3.UnitZ;
			UpdateEyePosition(0, bearing);
		}

		public void SetViewTunnelLookDown()
		{
			this.EyeUpVector = OpenTK.Vector3.UnitY;
			UpdateEyePosition(0, Math.PI/2);
		}

		public void SetFromOtherViewport(EVOpenGLControlState CopyFrom)
		{
			_Perspective = CopyFrom._Perspective;
			_ViewAngle	 = CopyFrom._ViewAngle;
			_NearClip	 = CopyFrom.NearClip;
			_FarClip	 = CopyFrom.FarClip;
			_NearClipOrtho = CopyFrom._NearClipOrtho;
			_FarClipOrtho = CopyFrom._FarClipOrtho;
			_EyeOffset = CopyFrom._EyeOffset;
			_EyeUpVector = CopyFrom._EyeUpVector;
			_CentreView = CopyFrom._CentreView;
			_WorldCentre.AssignData(CopyFrom.WorldCentre);
			_WorldOrigin.AssignData(CopyFrom.WorldOrigin);
			_OrthoScale = CopyFrom._OrthoScale;
		}

		private static double VectorDistance(ref Vector3 v1, ref Vector3 v2)
		{
			return Math.Sqrt( (v1.X-v2.X)*(v1.X-v2.X) +
							  (v1.Y-v2.Y)*(v1.Y-v2.Y) +
							  (v1.Z-v2.Z)*(v1.Z-v2.Z) );
		}

		#endregion		
		#region IXmlSerializable Members

		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;

		}

		public void ReadXml(XmlReader reader)
		{		
			// Assumes an XmlExtendedReader; a plain XmlReader gives null here. The defaults match
			// the field initialisers except OrthoScale, which defaults to 1 against 200.
			XmlExtendedReader extReader = reader as XmlExtendedReader;

			_Perspective =	extReader.ReadBool("Perspective",true);
			_ViewAngle	 =	extReader.ReadDouble("ViewAngle",Math.PI/6);
			_NearClip	 =	extReader.ReadDouble("NearClip",NEAR_CLIP);
			_FarClip	 =	extReader.ReadDouble("FarClip",FAR_CLIP);
			
			_EyeOffset.X =	(float)extReader.ReadDouble("OfsX",0.0);
			_EyeOffset.Y =	(float)extReader.ReadDouble("OfsY",0.0);
			_EyeOffset.Z =	(float)extReader.ReadDouble("OfsZ",200.0);

			// _WorldOrigin and _CentreView are neither written nor read, so after loading they
			// keep their previous values.
			_WorldCentre = (T3DVector)extReader.ReadObjectValue("Centre");

			_EyeUpVector.X =	(float)extReader.ReadDouble("UpX",0);
			_EyeUpVector.Y =	(float)extReader.ReadDouble("UpY",1);
			_EyeUpVector.Z =	(float)extReader.ReadDouble("UpZ",0.0);
			_OrthoScale = extReader.ReadDouble("OrthoScale",1);
			_NearClipOrtho = extReader.ReadDouble("NearClipOrtho",1);
			_FarClipOrtho = extReader.ReadDouble("FarClipOrtho",500);
	    }

		public void WriteXml(XmlWriter writer)
		{
			XmlExtendedWriter extWriter = writer as XmlExtendedWriter;

			extWriter.WriteValue("Perspective",_Perspective);
			extWriter.WriteValue("ViewAngle",_ViewAngle);

			extWriter.WriteValue("NearClip",_NearClip);
			extWriter.WriteValue("FarClip",_FarClip);

			extWriter.WriteValue("OfsX",_EyeOffset.X);
			extWriter.WriteValue("OfsY",_EyeOffset.Y);
			extWriter.WriteValue("OfsZ",_EyeOffset.Z);

			extWriter.WriteValue("Centre",_WorldCentre);

			extWriter.WriteValue("UpX",_EyeUpVector.X);
			extWriter.WriteValue("UpY",_EyeUpVector.Y);
			extWriter.WriteValue("UpZ",_EyeUpVector.Z);
			extWriter.WriteValue("OrthoScale",_OrthoScale);
			extWriter.WriteValue("NearClipOrtho",_NearClipOrtho);
			extWriter.WriteValue("FarClipOrtho",_FarClipOrtho);
		}

		public object Clone()
		{
			EVOpenGLControlState newState = new EVOpenGLControlState();
			// AssignData copies every persisted field plus _CentreView and _WorldOrigin, so the
			// clone shares no vectors with this state.
			newState.AssignData(this, AssignDataType.Clone);
			return newState;
		}

		#endregion

		#endregion
	}
}
