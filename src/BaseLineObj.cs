using System.Collections.Generic;

using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.Utils.IO;

namespace Galmevo.EVLibrary
{
	//============================================================================
	//==== BaseLineObj ==============================================================
	//============================================================================

	/// <summary>
	/// Sublclass of BaseEntity containing two points which represent the start and end of a line
	/// </summary>
	public class BaseLineObj : BaseEntity, ICoordinateList
	{
		#region Attributes
		/// <summary>
		/// The coordinates of the start of the line
		/// </summary>
		protected T3DVector _StartCoords = new T3DVector();
		/// <summary>
		/// The coordinates of the end of the line
		/// </summary>
		protected T3DVector _EndCoords = new T3DVector();
		#endregion
		#region Constructors
		/// <summary>
		/// Initialises a new instance of the <see cref="BaseLineObj"/> class
		/// </summary>
		public BaseLineObj()
		{
		}
		/// <summary>
		/// Initialises a new instance of the <see cref="BaseLineObj"/> class by specifying two end coordinates
		/// </summary>
		/// <param name="aPt"></param>
		/// <param name="bPt"></param>
		public BaseLineObj(T3DVector aPt, T3DVector bPt)
		{
			// The constructor copies the values into its own vectors, so later changes to aPt or
			// bPt do not move this line.
			_StartCoords.AssignData(aPt);
			_EndCoords.AssignData(bPt);
		}
		/// <summary>
		/// Initialises a new instance of the <see cref="BaseLineObj"/> class by specifying two end coordinates and a layer
		/// </summary>
		/// <param name="aPt"></param>
		/// <param name="bPt"></param>
		/// <param name="alayer"></param>
		public BaseLineObj(T3DVector aPt, T3DVector bPt, ILayer alayer)
		{
			// The values are copied here as well, so the caller's vectors stay independent of this
			// line.
			_StartCoords.AssignData(aPt);
			_EndCoords.AssignData(bPt);
			this.Layer = alayer;
		}
		#endregion
		#region Properties
		/// <summary>
		/// Gets or sets the coordinates of the start of the line
		/// </summary>
		public T3DVector StartCoords
		{
			get
			{
				return this._StartCoords;
			}
			set
			{
				// The setter stores the caller's instance rather than copying it, so later edits
				// to that vector move this line directly.
				this._StartCoords = value;
			}
		}
		/// <summary>
		/// Gets or sets the coordinates of the end of the line
		/// </summary>
		public T3DVector EndCoords
		{
			get
			{
				return this._EndCoords;
			}
			set
			{
				// As with StartCoords, the caller's vector becomes the line's end point itself,
				// not a copy of it.
				this._EndCoords = value;
			}
		}
		/// <summary>
		/// Gets the list of coordinates of this entity
		/// </summary>
		public List<T3DVector> CoordsList
		{
			get
			{
				return this.GetCoordsList();
			}
		}
		/// <summary>
		/// Gets the bearing of the line in XY tabular plane, ie in rads in XY anticlockwise from X axis
		/// </summary>
		public double Bearing
		{
			get
			{
				PolarVector temp = new PolarVector();
				temp.AssignStart(this._StartCoords);
				temp.AssignEnd(this._EndCoords);
				return temp.HorzAngle();
			}
		}
		/// <summary>
		/// Gets the dip of the line, +ve is downwards
		/// </summary>
		public double Dip
		{
			get
			{
				PolarVector temp = new PolarVector();
				temp.AssignStart(this._StartCoords);
				temp.AssignEnd(this._EndCoords);
				// VertAngle is measured from the vertical, so subtracting PI/2 gives the dip; a
				// level line gives 0.
				return temp.VertAngle() - (System.Math.PI / 2);
			}
		}
		#endregion
		#region Methods
		/// <summary>
		/// Makes a transform which will transform from World coordinates to Local coords of this Line
		/// </summary>
		/// <returns></returns>
		public virtual T3DTransform MakeLCSTransform()
		{
			T3DTransform tempTrans = new T3DTransform();
			double horzAngle, elevAngle, mag;
			this.GetAngles(out horzAngle, out elevAngle, out mag);
			// Tilting about Y by the elevation first and then turning about Z lines the local axes
			// up with the line before the move to the start point.
			tempTrans.RotateAboutY(-elevAngle);
			// PI/2 minus the bearing turns the local axes so the line's plan direction ends up on
			// a quadrant axis rather than on X.
			tempTrans.RotateAboutZ(System.Math.PI / 2 - horzAngle);
			// The translation is applied last, so the local origin sits at the start point.
			tempTrans.Translate(this.StartCoords.X, this.StartCoords.Y, this.StartCoords.Z);
			tempTrans.ReadyToUse();
			return tempTrans;
		}
		/// <summary>
		/// Makes a transform which will transform from World coordinates to Local coords of this Line
		/// </summary>
		/// <returns></returns>
		public T3DTransform MakeLCSTransformFlat()
		{
			T3DTransform tempTrans = new T3DTransform();
			double horzAngle, elevAngle, mag;
			this.GetAngles(out horzAngle, out elevAngle, out mag);
			// There is no Y rotation here, so the local frame keeps world vertical however much
			// the line dips.
			tempTrans.RotateAboutZ(System.Math.PI / 2 - horzAngle);
			tempTrans.Translate(this.StartCoords.X, this.StartCoords.Y, this.StartCoords.Z);
			tempTrans.ReadyToUse();
			return tempTrans;
		}
		/// <summary>
		/// Makes a transform which will transform from World coordinates to Local coords of this Line
		/// </summary>
		/// <returns></returns>
		public T3DTransform MakeLCSTransform(double zOffset)
		{
			T3DTransform tempTrans = new T3DTransform();
			double horzAngle, elevAngle, mag;
			this.GetAngles(out horzAngle, out elevAngle, out mag);
			tempTrans.RotateAboutY(-elevAngle);
			tempTrans.RotateAboutZ(System.Math.PI / 2 - horzAngle);
			// Only the origin height is shifted by zOffset; the axes are the same as in
			// MakeLCSTransform().
			tempTrans.Translate(this.StartCoords.X, this.StartCoords.Y, this.StartCoords.Z + zOffset);
			tempTrans.ReadyToUse();
			return tempTrans;
		}
		/// <summary>
		/// Makes a transform which will make the local co-ordinate system appear such that horizontal angles etc
		/// are perpernicular to the line
		/// </summary>
		/// <returns></returns>
		public T3DTransform MakeXYTransform()
		{
			T3DTransform tempTrans = new T3DTransform();
			double horzAngle, elevAngle, mag;
			this.GetAngles(out horzAngle, out elevAngle, out mag);
			// This builds the same transform as MakeLCSTransformFlat().
			tempTrans.RotateAboutZ(System.Math.PI / 2 - horzAngle);
			tempTrans.Translate(this.StartCoords.X, this.StartCoords.Y, this.StartCoords.Z);
			tempTrans.ReadyToUse();
			return tempTrans;
		}
		/// <summary>
		/// Gets the co-ordinates relative to the rotational axis as defined by the start and end coords
		/// </summary>
		/// <param name = "coord">the co-ordianted of the point relative to the space this line exists</param>
		/// <returns>The co-ordinates in "Line space"</returns>
		public T3DVector GetLocalCoords( T3DVector coord )
		{
			// A new transform is built on every call, so callers converting many points should
			// build one with MakeLCSTransform() and pass it to the overload below.
			return this.GetLocalCoords( this.MakeLCSTransform(), coord );
		}
		/// <summary>
		/// Gets the 3d coordinates in relation to Vector A as per Collar or equipment Local Co-ordinate System
		/// </summary>
		/// <returns>Coordinates in relation to Vector A</returns>
		public T3DVector GetLocalCoords(T3DTransform transform, T3DVector coord)
		{
			return transform.Invert(coord);
		}
		/// <summary>
		/// Gets the 3d coordinates in relation to Vector A as per Collar or equipment Local Co-ordinate System
		/// </summary>
		/// <returns>Coordinates in relation to Vector A</returns>
		public bool GetLocalCoords( T3DVector coord, out double x, out double y, out double z )
		{
			// The outputs are zeroed before the null check, so a false result still leaves x, y
			// and z at 0.
			x = y = z = 0;
			if( null == coord )
				return false;
			T3DVector temp = new T3DVector();
			this.MakeLCSTransform().Invert( coord, temp );
			x = temp.X;
			y = temp.Y;
			z = temp.Z;
			return true;
		}
		/// <summary>
		/// Gets the world coordinate of a point relative to a local coordinate system of the line
		/// </summary>
		/// <param name="relX"></param>
		/// <param name="relY"></param>
		/// <param name="relZ"></param>
		/// <param name="result"></param>
		/// <returns></returns>
		public bool GetWorldCoord( double relX, double relY, double relZ, T3DVector result )
		{
			if( null == result )
				return false;
			result.X = relX;
			result.Y = relY;
			result.Z = relZ;
			// The result vector is overwritten in place with the world position.
			this.MakeLCSTransform().ApplyTransform( result );

			return true;
		}

		/// <summary>
		/// Gets the measures of a provided point on the 2D Local coodinate plane of this Line
		/// </summary>
		/// <param name = "coord">the co-ordianted of the point relative to the space this line exists</param>
		/// <returns>The co-ordinates in "Line space"</returns>
		public bool GetLocalMeasures( T3DVector coord, out double x, out double y )
		{
			x = 0.0;
			y = 0.0;
			if( null == coord )
				return false;

			// A line of zero length cannot be normalised, so x and y are meaningless for it.
			T3DVector parallel = new T3DVector( this.StartCoords, this.EndCoords );
			parallel.Normalize();
			T3DVector offset = new T3DVector( this.StartCoords, coord );

			// x is the signed distance along the line from the start point; a negative value lies
			// behind the start.
			x = T3DVector.DotProduct( parallel, offset );

			// Perpendicular rejection
			T3DVector rejectAlongParallel = T3DVector.Project( offset, parallel );
			T3DVector rejected = T3DVector.Subtract( offset, rejectAlongParallel );
			y = rejected.Magnitude();

			// Turning the line direction 90 degrees about Z gives the left-hand normal in plan,
			// which supplies the sign of y; any vertical part of the rejection still adds to its
			// size.
			parallel.Rotate( T3DVector.ZUnitVector, System.Math.PI / 2 );
			if( T3DVector.DotProduct( rejected, parallel ) < 0 )
				y = -y;

			return true;
		}

		#region Private Helper Methods for Angles from pt A to Pt B
		/// <summary>
		/// Gets the length
		/// </summary>
		public double Length
		{
			get
			{
				T3DVector lineLength = this.Displacement();
				return lineLength.Magnitude();
			}
		}
		/// <summary>
		/// Gets the horizontal azimuth angle
		/// </summary>
		public double HorizontalAngle
		{
			get
			{
				T3DVector lineLength = this.Displacement();
				return lineLength.HorzAngle();
			}
		}
		public double VerticalAngle
		{
			get
			{
				T3DVector lineLength = this.Displacement();
				return lineLength.VertAngle();

			}
		}
		/// <summary>
		/// Gets the elevation angle, ie 0 is in plane, -PI/2 down, +PI/2 up
		/// </summary>
		public double ElevationAngle
		{
			get
			{
				// Example: a line pointing straight down has VertAngle PI, so ElevationAngle is
				// -PI/2.
				return System.Math.PI / 2 - this.Displacement().VertAngle();
			}
		}
		/// <summary>
		/// Gets the displacement vector of this line
		/// </summary>
		/// <returns></returns>
		public T3DVector Displacement()
		{
			return ( this.EndCoords - this.StartCoords );
		}
		/// <summary>
		/// Get the horizantal angle then adds PI/2, used in clash code - it's not as crazy as it sounds
		/// </summary>
		/// <returns></returns>
		public double HorizontalAnglePlus90()
		{
			T3DVector lineLength = this.Displacement();
			double horzAngle = lineLength.HorzAngle();
			horzAngle += System.Math.PI / 2;
			return horzAngle;
		}
		/// <summary>
		/// Gets bearing and mag as polars and normalises vertical to be between 0 and PI - vertical angle = 0 means straight down
		/// </summary>
		/// <param name="horzAngle"></param>
		/// <param name="elevAngle"></param>
		/// <param name="length"></param>
		public void GetAngles( out double horzAngle, out double elevAngle, out double length )
		{
			T3DVector lineLength = this.Displacement();
			horzAngle = lineLength.HorzAngle();
			elevAngle = System.Math.PI / 2 - lineLength.VertAngle();
			length = lineLength.Magnitude();
		}
		#endregion

		#endregion
		#region BaseEntity methods
		/// <summary>
		/// Gets the centre of the line, which is between the start and end points
		/// </summary>
		/// <returns></returns>
		public override T3DVector GetCentre()
		{
			// The displacement is cloned before scaling so that the vector it came from stays
			// unchanged.
			T3DVector disp = ( T3DVector ) this.Displacement().Clone();
			disp.Scale( 0.5 );
			return disp.Add( this._StartCoords );
		}
		/// <summary>
		/// Transforms the provided object by the given angle around the provided normal, about 
		/// the center of its bounding box, rather than about its location
		/// </summary>
		/// <param name="angleRotate"></param>
		/// <param name="normal"></param>
		/// <param name="trans">The transform that rotates the object. A pre-constructed object is provided to 
		/// increase the execution speed, since a rotate may be performed multiple times</param>
		public override void Rotate( double angleRotate, T3DVector normal, T3DTransform trans )
		{
			base.Rotate( angleRotate, normal, trans );
			// The same transform is applied to both ends in place, so the rotation keeps the
			// line's length.
			trans.ApplyTransform( this._StartCoords );
			trans.ApplyTransform( this._EndCoords );
			// AfterMove runs only after both ends have moved, so it sees the final position.
			this.AfterMove();
		}
		#endregion
		#region Private methods
		private List<T3DVector> GetCoordsList()
		{
			List<T3DVector> aList = new List<T3DVector>();
			// The list holds the live start and end vectors, so editing an item moves the line,
			// while adding or removing items does not.
			aList.Add( this._StartCoords );
			aList.Add( this._EndCoords );
			return aList;
		}
		#endregion
		#region General Overrides
		/// <summary>
		/// Unlinks the object from the pad cluster
		/// </summary>
		public override void Unlink()
		{
			base.Unlink();
			Galmevo.WinForms.NotificationMgr.PostNotification( new NotificationAddDeleteEntity( this ) );
		}
		#region Extent calculations
		/// <summary>
		/// Gets the points defining the outline
		/// </summary>
		/// <returns></returns>
		public override IEnumerable<T3DVector> GetExtentPoints()
		{
			yield return _StartCoords;
			yield return _EndCoords;
		}
		#endregion
		#endregion
		#region XmlIO Methods
		/// <summary>
		/// Reads the BaseLineObj object from an XML stream
		/// </summary>
		/// <param name="reader"></param>
		public override void ReadXml( System.Xml.XmlReader reader )
		{
			XmlExtendedReader xmlRdr = reader as XmlExtendedReader;

			base.ReadXml( reader );

			// The order of reads must match WriteXml: base data first, then a wrapper holding
			// StartCoords and then EndCoords.
			xmlRdr.ReadWrapper();
			// The stored vectors are replaced with the freshly read instances, so any earlier
			// references to the old vectors no longer move this line.
			this._StartCoords = ( T3DVector ) xmlRdr.ReadObjectValue( "StartCoords" );
			this._EndCoords = ( T3DVector ) xmlRdr.ReadObjectValue( "EndCoords" );
			xmlRdr.EndWrapper();
		}
		/// <summary>
		/// Writes this object to an XmlStream
		/// </summary>
		/// <param name="writer"></param>
		public override void WriteXml( System.Xml.XmlWriter writer )
		{
			// Write the base class
			base.WriteXml( writer );

			XmlExtendedWriter xmlWrt = writer as XmlExtendedWriter;

			// The wrapper name and element names form the file format that ReadXml reads.
			xmlWrt.WriteWrapper( "BaseLineObj" );
			xmlWrt.WriteValue( "StartCoords", this._StartCoords );
			xmlWrt.WriteValue( "EndCoords", this._EndCoords );
			xmlWrt.EndWrapper();
		}
		#endregion
		#region ICloneable Member
		/// <summary>
		/// Assigns this shapes data to this object
		/// </summary>
		public override void AssignData( object anObj, AssignDataType assignType )
		{
			base.AssignData( anObj, assignType );
			BaseLineObj aLine = anObj as BaseLineObj;
			if( null == aLine )
				throw new System.ArgumentException( "Attempted AssignData from non BaseLine object" );

			// The ends are cloned so the two lines share no vectors, which keeps undo copies
			// independent.
			this._StartCoords = ( T3DVector ) aLine._StartCoords.Clone();
			this._EndCoords = ( T3DVector ) aLine._EndCoords.Clone();
		}
		/// <summary>
		/// Gets the relative origin of this object, used to provide values which later provide offsets for corrections, etc
		/// Line and Polygons return the first coordinate
		/// </summary>
		/// <returns></returns>
		public override T3DVector GetOrigin()
		{
			// A new vector is returned, so callers can change it without moving the line.
			return new T3DVector( this._StartCoords );
		}
		#endregion
		#region IMovableEntity Member
		/// <summary>
		/// Transforms the provided object by the given transformation
		/// </summary>
		/// <param name="aMoveTrans">The transform that is to be applied to the object</param>
		/// <param name="scale">The factor by which it was scaled (relative to origin) - used to scale back when illustrating translation</param>
		/// <param name="angle">The radians that this entity was moved around it's Z axis - used to rotate back when illustrating translation</param>
		/// <param name="rotate">The transform that translates the center of object to origin before rotation</param>
		public override void TransformMove( T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotate, bool provUndo )
		{
			base.TransformMove( aMoveTrans, scale, angle, rotate, provUndo );
			aMoveTrans.ApplyTransform( this._StartCoords );
			aMoveTrans.ApplyTransform( this._EndCoords );
			this.MovedFlag = true;
		}
		#endregion

		#region IGrip Template methods
		/// <summary>
		/// Gets the set of grips. This enumerator can be enumated once per item
		/// </summary>
		/// <returns></returns>
		public override IEnumerable<T3DVector> Grips()
		{
			yield return this._StartCoords;
			yield return this._EndCoords;
		}
		/// <summary>
		/// Gets the specified grip
		/// </summary>
		/// <param name="grip"></param>
		/// <returns></returns>
		public override T3DVector GetGrip( int grip )
		{
			// Any index other than 0 returns the end point, including indexes that are negative or
			// out of range.
			if( grip == 0 )
				return this._StartCoords;
			return this._EndCoords;
		}
		/// <summary>
		/// Gets the number of grips that may be selected
		/// </summary>
		public override int GripCount()
		{
			return 2;
		}
		/// <summary>
		/// Moves the object by the provided offset
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="grip"></param>
		public override void Move( T3DVector offset, int grip )
		{
			base.Move( offset, grip );

			// A negative grip moves the whole line; grips above 1 move nothing but still call
			// AfterMove.
			if( grip < 0 )
			{
				this._StartCoords.AddVector( offset );
				this._EndCoords.AddVector( offset );
			}
			else if( grip == 0 )
			{
				this._StartCoords.AddVector( offset );
			}
			else if( grip == 1 )
			{
				this._EndCoords.AddVector( offset );
			}
			this.AfterMove();
		}
		/// <summary>
		/// The size of the undo for the grip
		/// </summary>
		/// <returns></returns>
		public override int UndoSize()
		{
			// The undo size matches GripCount, one entry for each end point.
			return 2;
		}
		#endregion
	}
}
