using System.Collections.Generic;

using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;

using Galmevo.WinForms;


namespace Galmevo.EVLibrary
{
	//============================================================================
	//==== BasePoint ==============================================================
	//============================================================================

	/// <summary>
	/// Subclass of BaseEntity containing a single point
	/// </summary>
	public class BasePoint : BaseEntity, ICoordinate
	{
		#region Attributes
		/// <summary>
		/// The location of the point
		/// </summary>
		protected T3DVector _Coords = new T3DVector();
		#endregion
		#region Constructors
		/// <summary>
		/// Initialises a new instance of the <see cref="BasePoint"/> class
		/// </summary>
		public BasePoint()
		{
		}
		/// <summary>
		/// Initialises a new instance of the <see cref="BasePoint"/> class by specifying its coordinates
		/// </summary>
		/// <param name="aPt"></param>
		public BasePoint( T3DVector aPt )
		{
			// The value is copied into the field's own vector, so the caller's vector stays
			// separate.
			_Coords.AssignData( aPt );
		}
		/// <summary>
		/// Initialises a new instance of the <see cref="BasePoint"/> class by specifying its coordinates and layer
		/// </summary>
		/// <param name="aPt"></param>
		/// <param name="alayer"></param>
		public BasePoint( T3DVector aPt, ILayer alayer )
		{
			_Coords.AssignData( aPt );
			this.Layer = alayer;
		}
		#endregion
		#region Properties
		/// <summary>
		/// Gets or sets the location of this point
		/// </summary>
		public T3DVector Coords
		{
			get
			{
				return this._Coords;
			}
			set
			{
				// Unlike BaseLineObj, this setter goes through SetCoords, which copies the value,
				// so derived classes can react and the point never shares the caller's instance.
				this.SetCoords( value );
			}
		}
    #endregion
    #region XmlIO Methods
    /// <summary>
    /// Reads the BasePoint object from an XML stream
    /// </summary>
    /// <param name="reader"></param>
    public override void ReadXml( System.Xml.XmlReader reader )
		{
			base.ReadXml( reader );
			XmlExtendedReader xmlRdr = reader as XmlExtendedReader;
			xmlRdr.ReadWrapper();
			// Reading replaces the _Coords instance instead of going through SetCoords, so
			// overrides of SetCoords are not called on load.
			this._Coords = ( T3DVector ) xmlRdr.ReadObjectValue( "Coords" );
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
			xmlWrt.WriteWrapper( "BasePoint" );
			xmlWrt.WriteValue( "Coords", this._Coords );
			xmlWrt.EndWrapper();
		}
		#endregion
		#region ICloneable Member
		/// <summary>
		/// Assigns the provided object's data to this object
		/// </summary>
		/// <param name="anObj"></param>
		/// <param name="assignType"></param>
		public override void AssignData( object anObj, AssignDataType assignType )
		{
			base.AssignData( anObj, assignType );
			BasePoint aPt = anObj as BasePoint;
			if( null == aPt )
				throw new System.ArgumentException( "Attempted AssignData from non BasePoint object" );
			// The coordinates are cloned so the copy made for undo shares no vector with the
			// source.
			this._Coords = ( T3DVector ) aPt._Coords.Clone();
		}
		/// <summary>
		/// Gets the relative origin of this object. This is a coordinate which should be used to provide
		/// offsets for corrections, etc. Line and Polygons return the first coordinate
		/// </summary>
		/// <returns></returns>
		public override T3DVector GetOrigin()
		{
			// A new vector is returned, so changing it does not move the point.
			return new T3DVector( Coords );
		}
		#endregion
		#region IMovableEntity Member
		/// <summary>
		/// Transforms the provided object by the given transformation
		/// </summary>
		/// <param name="aMoveTrans"></param>
		/// <param name="scale"> the scale that is to be applied to the object</param>
		/// <param name="rotation"> The angle that the entity was moved around its Z axis (used to rotate back when illustrating transformation)</param>
		/// <param name="angle"> the translation that is to be removed to the object</param>
		/// <param name="provUndo">Whether the undo is being provided</param>
		public override void TransformMove( T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotation, bool provUndo )
		{
			base.TransformMove( aMoveTrans, scale, angle, rotation, provUndo );
			aMoveTrans.ApplyTransform( _Coords );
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
			yield return _Coords;
		}
		/// <summary>
		/// Gets the specified grip
		/// </summary>
		/// <param name="grip"></param>
		/// <returns></returns>
		public override T3DVector GetGrip( int grip )
		{
			// The only grip is returned whatever index is asked for.
			return _Coords;
		}
		/// <summary>
		/// Gets the number of grips that may be selected
		/// </summary>
		public override int GripCount()
		{
			return 1;
		}
		/// <summary>
		/// Moves the object by the provided offset
		/// </summary>
		/// <param name="offset"></param>
		/// <param name="grip"></param>
		public override void Move( T3DVector offset, int grip )
		{
			base.Move( offset, grip );
			// A negative grip means a whole-object move and 0 is the only grip, so both move the
			// point; higher indexes leave it in place.
			if( grip < 1 )
				_Coords.AddVector( offset );
			this.AfterMove();
		}
		#endregion
		#region Extent calculation
		/// <summary>
		/// Gets the points defining the outline
		/// </summary>
		/// <returns></returns>
		public override IEnumerable<T3DVector> GetExtentPoints()
		{
			yield return _Coords;
		}
		#endregion

		#region Protected methods
		protected virtual void SetCoords( T3DVector coords )
		{
			// The values are copied into the existing vector, so references already handed out by
			// Coords or Grips() stay in step with the point.
			this._Coords.AssignData( coords );
		}
		#endregion
	}
}
