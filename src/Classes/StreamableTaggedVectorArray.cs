/*
 * Extends the coordinate array with a parallel array of DelPointID tags, one per point, carried
 * through cloning, XML and binary streaming after the inherited coordinates.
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
	public class StreamableTaggedVectorArray : StreamableCoordinateArray, IXmlSerializable, IBinaryStreamable, ICloneable
	{
		/// <summary>
		/// Index i tags the point at index i of the inherited arrays; TaggedVectorList needs it at
		/// least as long as _X.
		/// </summary>
		private DelPointID[] _FieldIds;

		public StreamableTaggedVectorArray() : base()
		{
		}

		public StreamableTaggedVectorArray(IList<Tagged3DVector> coords) : this(coords,coords.Count)
		{
		}

		/// <summary>
		/// coords is enumerated twice, once by the base constructor and once here, so it must yield
		/// the same items in the same order both times.
		/// </summary>
		public StreamableTaggedVectorArray(IEnumerable<Tagged3DVector> coords, int length) : base(coords,length)
		{
			_FieldIds = new DelPointID[length];
			int i = 0;
			foreach (Tagged3DVector c in coords)
			{
				_FieldIds[i] = c.FieldID;
				i++;
			}
		}

		public IEnumerable<Tagged3DVector> TaggedVectorList()
		{
			for (int i = 0; i < _X.Length; i++)
			{
				yield return new Tagged3DVector(_X[i], _Y[i], _Z[i],_FieldIds[i]);
			}
		}

		#region Implement ICloneable
		public override object Clone()
		{
			StreamableTaggedVectorArray obj = new StreamableTaggedVectorArray();
			obj.AssignData(this);
			return obj;
		}

		public override void AssignData(object anObj)
		{
			AssignData(anObj, AssignDataType.Normal);
		}

		/// <summary>
		/// Only a StreamableTaggedVectorArray is accepted, so a plain coordinate array cannot be
		/// assigned here; all four arrays are copied into new ones.
		/// </summary>
		public override void AssignData(object anObj, AssignDataType assignType)
		{
			StreamableTaggedVectorArray aCoordData = anObj as StreamableTaggedVectorArray;
			//ArgumentException must be what .NET framework uses when there is a type mismatch.
			if (aCoordData == null) { throw new System.ArgumentException("Attempted AssignData from non StreamableTaggedVectorArray object"); }
			this._X = new double[aCoordData._X.Length];
			Array.Copy(aCoordData._X, this._X, aCoordData._X.Length);
			this._Y = new double[aCoordData._Y.Length];
			Array.Copy(aCoordData._Y, this._Y, aCoordData._Y.Length);
			this._Z = new double[aCoordData._Z.Length];
			Array.Copy(aCoordData._Z, this._Z, aCoordData._Z.Length);
			this._FieldIds = new DelPointID[aCoordData._FieldIds.Length];
			Array.Copy(aCoordData._FieldIds, this._FieldIds, aCoordData._FieldIds.Length);
		}
		#endregion

		#region Implement IXmlSerializable
		public override void ReadXml(XmlReader reader)
		{
			XmlExtendedReader xr = reader as XmlExtendedReader;
			base.ReadXml(xr);

			// This passes the derived object, so its binary data holds the coordinates, then the field IDs.
			XmlStreamBinaryData.ReadFromXml(this, xr.ReadString("Fields"));
		}

		public override void WriteXml(XmlWriter writer)
		{
			XmlExtendedWriter xw = writer as XmlExtendedWriter;
			// The base's "Coordinates" value is written before "Fields", the same order ReadXml
			// reads them.
			base.WriteXml(xw);

			xw.WriteValue("Fields", XmlStreamBinaryData.WriteToXml(this));
		}

		#endregion

		#region Implement IBinaryStreamable
		/// <summary>
		/// The binary form is the base coordinate layout, then the count followed by the IDs as
		/// Int32 values.
		/// </summary>
		public override void ReadBinary(BinaryReader br)
		{
			// The base part must be read first, since the tag count follows the coordinate doubles
			// in the stream.
			base.ReadBinary(br);
			int len = br.ReadInt32();

			this._FieldIds = new DelPointID[len];
			for (int i = 0; i < len; i++)
			{
				// Each tag is stored as an Int32 and cast back, so tags round-trip through their
				// integer values.
				this._FieldIds[i] = (DelPointID)br.ReadInt32();
			}
		}

		public override void WriteBinary(BinaryWriter bw)
		{
			base.WriteBinary(bw);
			// Two tagged points add 4 + 2 × 4 = 12 bytes to the base's 52, 64 bytes in all.
			int len = _FieldIds.Length;
			bw.Write(len);
			for (int i = 0; i < _FieldIds.Length; i++)
			{
				bw.Write((int)_FieldIds[i]);
			}
		}

		#endregion
	}
}
