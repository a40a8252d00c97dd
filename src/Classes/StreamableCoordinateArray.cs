/*
 * Stores 3D points as three parallel arrays of X, Y and Z and carries them through cloning, XML
 * and a binary stream. The XML form keeps a string that XmlStreamBinaryData builds from this
 * object under "Coordinates", and the parameterless constructor leaves the arrays null until
 * AssignData or ReadBinary fills them.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Xml;
using System.Xml.Schema;
using System.Xml.Serialization;

using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary.Classes
{
	[XSerializable]
	public class StreamableCoordinateArray : IXmlSerializable, IBinaryStreamable, ICloneable
	{
		protected double[] _X;
		protected double[] _Y;
		protected double[] _Z;

		public StreamableCoordinateArray()
		{
		}

		public StreamableCoordinateArray(IList<T3DVector> coords) : this(coords, coords.Count)
		{
		}

		/// <summary>
		/// length sizes the arrays and must be at least the number of items; fewer items leave
		/// trailing zero entries.
		/// </summary>
		public StreamableCoordinateArray(IEnumerable<T3DVector> coords, int length)
		{
			_X = new double[length];
			_Y = new double[length];
			_Z = new double[length];
			int i = 0;
			foreach(T3DVector c in coords)
			{
				_X[i] = c.X;
				_Y[i] = c.Y;
				_Z[i] = c.Z;
				i++;
			}
		}

		/// <summary>
		/// Builds new vectors lazily on each enumeration, so array changes made before an item is
		/// reached show in it.
		/// </summary>
		public IEnumerable<T3DVector> CoordsList()
		{
			for (int i = 0; i < _X.Length; i++)
			{
				yield return new T3DVector(_X[i], _Y[i], _Z[i]);
			}
		}

		#region Implement ICloneable
		public virtual object Clone()
		{
			StreamableCoordinateArray obj = new StreamableCoordinateArray();
			obj.AssignData(this);
			return obj;
		}

		public virtual void AssignData(object anObj)
		{
			AssignData(anObj, AssignDataType.Normal);
		}

		public virtual void AssignData(object anObj, AssignDataType assignType)
		{
			StreamableCoordinateArray aCoordData = anObj as StreamableCoordinateArray;
			//ArgumentException must be what .NET framework uses when there is a type mismatch.
			if (aCoordData == null) { throw new System.ArgumentException("Attempted AssignData from non StreamableCoordinateArray object"); }
			// Each array is copied into a new one, so the target shares no storage with the
			// source.
			this._X = new double[aCoordData._X.Length];
			Array.Copy(aCoordData._X, this._X, aCoordData._X.Length);
            this._Y = new double[aCoordData._Y.Length];
			Array.Copy(aCoordData._Y, this._Y, aCoordData._Y.Length);
            this._Z = new double[aCoordData._Z.Length];
			Array.Copy(aCoordData._Z, this._Z, aCoordData._Z.Length);
		}
		#endregion

		#region Implement IXmlSerializable
		public System.Xml.Schema.XmlSchema GetSchema()
		{
			return null;
		}

		public virtual void ReadXml(XmlReader reader)
		{
			// The reader must be an XmlExtendedReader; any other kind leaves xr null and the next
			// call throws.
			XmlExtendedReader xr = reader as XmlExtendedReader;
			XmlStreamBinaryData.ReadFromXml(this, xr.ReadString("Coordinates"));
		}

		public virtual void WriteXml(XmlWriter writer)
		{
			XmlExtendedWriter xw = writer as XmlExtendedWriter;
			xw.WriteValue("Coordinates", XmlStreamBinaryData.WriteToXml(this));
		}

		#endregion

		#region Implement IBinaryStreamable
		public virtual void ReadBinary(BinaryReader br)
		{
			int len = br.ReadInt32();

			this._X = new double[len];
			for (int i = 0; i < len; i++)
			{
				this._X[i] = br.ReadDouble();
			}
			this._Y = new double[len];
			for (int i = 0; i < len; i++)
			{
				this._Y[i] = br.ReadDouble();
			}
			this._Z = new double[len];
			for (int i = 0; i < len; i++)
			{
				this._Z[i] = br.ReadDouble();
			}
		}

		public virtual void WriteBinary(BinaryWriter bw)
		{
			// Layout: an Int32 count taken from _X, then all X, all Y and all Z as doubles, the
			// order ReadBinary expects. Two points take 4 + 6 × 8 = 52 bytes.
			int len = _X.Length;
			bw.Write(len);
			for (int i = 0; i < _X.Length; i++)
			{
				bw.Write(_X[i]);
			}
			for (int i = 0; i < _Y.Length; i++)
			{
				bw.Write(_Y[i]);
			}
			for (int i = 0; i < _Z.Length; i++)
			{
				bw.Write(_Z[i]);
			}
		}

		#endregion
	}
}
