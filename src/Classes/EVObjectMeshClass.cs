/*
 * Wraps a mesh as a scene entity that adds a manual translation, an angle and an image-inversion
 * flag to the mesh data. Only an OpenGL viewport gets a view object or printed output, and
 * printing copies that viewport's rendered bitmap. Grips and extent points are mesh vertices
 * shifted by the manual translation. Cloning, undo assignment and XML reading all replace the mesh
 * and settings from a source.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml;
using System.Xml.Serialization;

using Galmevo.Utils;
using Galmevo.Utils.IO;
using Galmevo.EVLibrary.ViewObjects;

namespace Galmevo.EVLibrary.Classes
{
  [XSerializable]
  public class EVObjectMeshClass : BaseEntity, IXmlSerializable, ICloneable
  {
    /// <summary>
    /// Null after the default and layer-only constructors until AssignData or ReadXml supplies a
    /// mesh. Grips and GetExtentPoints read its vertices without checking it.
    /// </summary>
    protected EVObjectMesh _ObjectMesh;

    private T3DVector _ManualTranslate = new T3DVector();
    private double _ManualAngle;
    private bool _InvertImages;

    public EVObjectMeshClass()
    {
      this.UseOwnStates = true;
      this.Immobile = true;
    }

    public EVObjectMeshClass(EVObjectMesh objectMesh)
      : this()
    {
      this._ObjectMesh = objectMesh;
    }

    public EVObjectMeshClass(ILayer alayer)
      : this()
    {
      // Becomes null if the layer is not a BaseLayer.
      this.Layer = alayer as BaseLayer;
    }

    public EVObjectMeshClass(EVObjectMesh objectMesh, ILayer alayer)
      : this()
    {
      this.Layer = alayer as BaseLayer;
      this._ObjectMesh = objectMesh;

      // Starts the manual translation at the mesh origin when there is one; otherwise the field
      // initializer's vector is kept.
      if (objectMesh.Origin != null) {
        _ManualTranslate = new T3DVector(objectMesh.Origin);
      }
    }

    public EVObjectMesh ObjectMesh
    {
      get
      {
        return this._ObjectMesh;
      }
    }

     public T3DVector ManualTranslate
    {
      get
      {
        return _ManualTranslate;
      }
      set
      {
        // Copies the values into the existing vector rather than replacing it, so a caller holding
        // the instance returned by the getter sees the change.
        _ManualTranslate.AssignData(value);
      }
    }

    public double ManualAngle
    {
      get
      {
        return _ManualAngle;
      }
      set
      {
        _ManualAngle = value;
      }
    }

    public bool InvertImages
    {
      get
      {
        return _InvertImages;
      }
      set
      {
        _InvertImages = value;
      }
    }

    public override void PrintRender(System.Drawing.Graphics gr, System.Drawing.Rectangle rect,
        IScalePrintViewport viewport, float screenPrint)
    {
      EVOpenGLControl e = viewport as EVOpenGLControl;
      if (e != null) {
        // Maps the viewport's top-left and bottom-right pixels into the print rectangle. If they
        // land at (10,20) and (410,320), the bitmap is drawn at (10,20) with size 400 by 300.
        Point r1 = e.ScreenToRect(new PointF(0, 0), rect);
        Point r2 = e.ScreenToRect(new PointF(e.Width - 1, e.Height - 1), rect);
        gr.DrawImage(e.GetScreenBitmap(this), new Rectangle(r1,
            new Size(r2.X - r1.X, r2.Y - r1.Y)));
      }
    }

    public override bool PrintFirst()
    {
      return true;
    }

    public override IViewObject GetViewObject(IDataView viewer)
    {
      if (viewer is EVOpenGLControl) {
        return new EVMeshViewObject(this, viewer);
      } else {
        return null;
      }
    }

    #region IGraphInteract Members

    public override T3DVector GetOrigin()
    {
      // Returns a copy, so editing the result does not move the entity.
      return new T3DVector(_ManualTranslate);
    }

    public override IEnumerable<T3DVector> Grips()
    {
      // Exposes a single grip at the first vertex plus the translation, and an empty mesh yields
      // no grips. ManualAngle is not applied here or in the extent points.
      if (_ObjectMesh.Vertices.Length > 0) {
        ObjVertex v = _ObjectMesh.Vertices[0];
        yield return new T3DVector(v.Vertex.X + _ManualTranslate.X, v.Vertex.Y + _ManualTranslate.Y, v.Vertex.Z + _ManualTranslate.Z);
      }
    }

    public override IEnumerable<T3DVector> GetExtentPoints()
    {
      foreach (ObjVertex v in _ObjectMesh.Vertices) {
        yield return new T3DVector(v.Vertex.X + _ManualTranslate.X, v.Vertex.Y + _ManualTranslate.Y, v.Vertex.Z + _ManualTranslate.Z);
      }
    }
    #endregion

    #region ISerializable Members

    #region ICloneable Members

    public override void AssignData(object anObj, Galmevo.Utils.UndoManager.AssignDataType assignType)
    {
      EVObjectMeshClass source = anObj as EVObjectMeshClass;
      if (source == null)
        throw new ArgumentException("Attempted AssignData from non EVObjectMeshClass object");

      base.AssignData(anObj, assignType);

      // The mesh is cloned so the two entities never share vertex data. The translation is copied
      // into this instance's own vector.
      this._ObjectMesh = (EVObjectMesh)source._ObjectMesh.Clone();
      _ManualTranslate.AssignData(source._ManualTranslate);
      _ManualAngle = source._ManualAngle;
      _InvertImages = source._InvertImages;
    }

    public override void ReadXml(System.Xml.XmlReader reader)
    {
      base.ReadXml(reader);

      XmlExtendedReader ereader = reader as XmlExtendedReader;

      // Unlike the setter, this replaces the translation vector object itself. InvertImages keeps
      // its current value when the element is absent.
      _ObjectMesh = (EVObjectMesh)ereader.ReadObjectValue("Mesh");
      _ManualTranslate = (T3DVector)ereader.ReadObjectValue("ManualTranslate");
      _ManualAngle = ereader.ReadDouble("ManualAngle");
      _InvertImages = ereader.ReadBool("InvertImages", _InvertImages);
    }

    public override void WriteXml(System.Xml.XmlWriter writer)
    {
      base.WriteXml(writer);
      XmlExtendedWriter ewriter = writer as XmlExtendedWriter;

      ewriter.WriteValue("Mesh", this._ObjectMesh);
      ewriter.WriteValue("ManualTranslate", _ManualTranslate);
      ewriter.WriteValue("ManualAngle", _ManualAngle);
      ewriter.WriteValue("InvertImages", _InvertImages);
    }

    #endregion

    #region ICloneable Members

    public override object Clone()
    {
      EVObjectMeshClass o = new EVObjectMeshClass();
      // The default constructor leaves no mesh, so AssignData supplies all of the state.
      o.AssignData(this);
      return o;
    }

    #endregion

    #endregion
  }
}
