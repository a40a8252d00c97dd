/*
 * Places a bitmap as a flat rectangle in 3D space: an anchor corner (Coords), a plane normal, an
 * up direction and a world-space width, with the height derived from the bitmap's pixel aspect
 * ratio. UpdateImageExtents rebuilds the cached horizontal edge _xAxis whenever Normal, UpVector,
 * Width or Image change, and after reading, copying or transforming. yAxis and Height are computed
 * again on every access. Extents, grips and interactive moves all reach the other corners by
 * adding xAxis to Coords and subtracting yAxis from it. The bitmap is stored as base64 JPEG text
 * inside the entity's XML.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Xml;
using System.Xml.Schema;
using Galmevo.Utils.IO;
using Galmevo.WinForms;
using Galmevo.EVLibrary.Forms;
using Galmevo.EVLibrary.Properties;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;

namespace Galmevo.EVLibrary
{
    [XSerializable]
    public class ImageClass : BaseEntity, ICoordinate
    {
        /// <summary>
        /// Corner the image hangs from; the rectangle extends along xAxis and against UpVector from
        /// here.
        /// </summary>
        private T3DVector _Coords = new T3DVector();
        private T3DVector _Normal = new T3DVector();
        private T3DVector _UpVector = new T3DVector();
        /// <summary>
        /// Placeholder bitmap; the Image setter and ReadXml fall back to it, so these paths do not
        /// leave _Image null for Height or WriteXml to read.
        /// </summary>
        private Bitmap _Image = Resources.No_image;
        /// <summary>
        /// World-space width; height is not stored but follows from this and the bitmap's pixel
        /// aspect ratio.
        /// </summary>
        private double _Width = 2;
        /// <summary>
        /// Cached horizontal edge of length _Width; outside its initializer only UpdateImageExtents
        /// assigns it.
        /// </summary>
        private T3DVector _xAxis = new T3DVector();

        public ImageClass()
        {
        }

        /// <summary>
        /// Position-only constructors do not call UpdateImageExtents, so xAxis keeps its initial
        /// value until a setter, ReadXml or AssignData runs.
        /// </summary>
        public ImageClass(T3DVector aPt)
        {
            _Coords.AssignData(aPt);
        }

        public ImageClass(T3DVector aPt, ILayer alayer)
        {
            _Coords.AssignData(aPt);
            Layer = alayer;
        }

        /// <summary>
        /// Both orientation vectors are set before UpdateImageExtents, because the edge is derived
        /// from their cross product.
        /// </summary>
        public ImageClass(T3DVector aPt, T3DVector normal, T3DVector upVector, ILayer alayer)
        {
            _Coords.AssignData(aPt);
            _Normal.AssignData(normal);
            _UpVector.AssignData(upVector);
            Layer = alayer;
            UpdateImageExtents();
        }

        /// <summary>
        /// Setting Coords leaves xAxis alone, because the edge depends only on orientation and
        /// width.
        /// </summary>
        public T3DVector Coords
        {
            get { return _Coords; }
            set { _Coords = value; }
        }

        public T3DVector Normal
        {
            get
            {
                return _Normal;
            }
            set
            {
                _Normal = value;
                UpdateImageExtents();
            }
        }

        public T3DVector UpVector
        {
            get
            {
                return _UpVector;
            }
            set
            {
                _UpVector = value;
                UpdateImageExtents();
            }
        }

        public T3DVector xAxis
        {
            get
            {
                return _xAxis;
            }
        }

        /// <summary>
        /// Built fresh on each call from _UpVector scaled by Height, so its length equals Height
        /// only when _UpVector has unit length; unlike xAxis it is not cached.
        /// </summary>
        public T3DVector yAxis
        {
            get
            {
                T3DVector yAxis = new T3DVector(_UpVector);
                yAxis.Scale(Height);
                return yAxis;
            }
        }

        public Bitmap Image
        {
            get
            {
                return _Image;
            }
            set
            {
                // A null value falls back to the placeholder, so Height always has a bitmap to
                // divide by.
                if (value == null)
                {
                    _Image = Resources.No_image;
                }
                else
                {
                    _Image = value;
                }
                // The aspect ratio of a new bitmap changes Height and therefore yAxis; xAxis is
                // still recomputed so every property setter leaves the extents consistent.
                UpdateImageExtents();
            }
        }

        public double Width
        {
            get
            {
                return _Width;
            }
            set
            {
                _Width = value;
                UpdateImageExtents();
            }
        }

        public double Height
        {
            get
            {
                // Keeps the pixel aspect ratio: Width 2 with an 800×600 image gives 2 * 600 / 800
                // = 1.5; the double is multiplied first, so integer division cannot truncate.
                return _Width * _Image.Height / _Image.Width;
            }
        }

        public double Bearing
        {
            get
            {
                // An up vector within about 0.01 of parallel to the Z axis, in either sign, lies
                // flat in plan, where no horizontal direction exists, so 0 is returned.
                if (System.Math.Abs(System.Math.Abs(_UpVector.DotProduct(T3DVector.ZUnitVector) / _UpVector.Magnitude()) - 1.0) < 0.01)
                {
                    return 0; // Plan view is horizontal return 0 bearing.
                }
                // Measures clockwise from +Y: UpVector (0,1,0) gives 0 and (1,0,0) gives π/2,
                // while (-1,0,0) gives π/2 - π = -π/2, which the next step wraps to 3π/2, keeping
                // results in [0, 2π).
                var bearing = System.Math.PI / 2 - System.Math.Atan2(_UpVector.Y, _UpVector.X);
                // Bearing must be positive
                if (bearing < 0)
                {
                    bearing += 2 * System.Math.PI;
                }
                return bearing;
            }
        }

        public override IEnumerable<T3DVector> GetExtentPoints()
        {
            // Two opposite corners of the rectangle are enough to bound it.
            yield return _Coords;
            yield return _Coords + _xAxis - yAxis;
        }
        private void UpdateImageExtents()
        {
            // The cross product of up and normal gives the horizontal direction in the image
            // plane, which is then normalised and stretched to the world width.
            _xAxis = _UpVector.CrossProduct(_Normal);
            _xAxis.Normalize();
            _xAxis.Scale(_Width);
        }

        #region BaseEntity Overrides
        public override object Clone()
        {
            // AssignData clones the vectors and copies the bitmap into the new instance.
            var clone = new ImageClass();
            clone.AssignData(this);
            return clone;
        }
        private string FixBase64ForImage(string image)
        {
            // Strips CR-LF pairs and spaces from wrapped base64 text before decoding; lone line
            // feeds and tabs are left in place.
            var sbText = new System.Text.StringBuilder(image, image.Length);
            sbText.Replace("\r\n", string.Empty);
            sbText.Replace(" ", string.Empty);
            return sbText.ToString();
        }

        public override void ReadXml(XmlReader reader)
        {
            // Base state is read first, in the same order WriteXml writes it.
            base.ReadXml(reader);
            var xReader = reader as XmlExtendedReader;
            // Missing elements fall back to defaults: a new vector for Coords, +Z for Normal, +Y
            // for UpVector and a width of 2.
            _Coords = (T3DVector)xReader.ReadObjectValue("Coords") ?? new T3DVector();
            _Normal = (T3DVector)xReader.ReadObjectValue("Normal") ?? new T3DVector(0, 0, 1);
            _UpVector = (T3DVector)xReader.ReadObjectValue("UpVector") ?? new T3DVector(0, 1, 0);
            _Width = xReader.ReadDouble("Width", 2);
            string image = xReader.ReadString("Image");
            if (string.IsNullOrEmpty(image))
            {
                _Image = Resources.No_image;
            }
            else
            {
                byte[] buffer = System.Convert.FromBase64String(FixBase64ForImage(image));
                using (var ms = new System.IO.MemoryStream(buffer))
                {
                    // GDI+ needs the source stream open for the life of an image loaded from it,
                    // so the image is copied into a new Bitmap that survives the using block
                    // disposing the stream.
                    _Image = new Bitmap(System.Drawing.Image.FromStream(ms));
                }
            }
            // The fields were assigned directly, bypassing the setters, so xAxis is rebuilt here.
            UpdateImageExtents();
        }

        public override void WriteXml(XmlWriter writer)
        {
            base.WriteXml(writer);
            var xWriter = writer as XmlExtendedWriter;
            xWriter.WriteValue("Coords", _Coords);
            xWriter.WriteValue("Normal", _Normal);
            xWriter.WriteValue("UpVector", _UpVector);
            xWriter.WriteValue("Width", _Width);
            using (var stream = new MemoryStream())
            {
                // JPEG is lossy and has no alpha channel, so the stored pixels can differ from the
                // in-memory bitmap after a save and load.
                _Image.Save(stream, ImageFormat.Jpeg);

                string image = System.Convert.ToBase64String(stream.ToArray());
                xWriter.WriteValue("Image", image);
            }

        }

        public override void AssignData(object anObj, AssignDataType assignType)
        {
            var conv = anObj as ImageClass;
            // Throws before base.AssignData runs, so a rejected source leaves this entity
            // unchanged.
            if (conv == null)
                throw new ArgumentException("Attempted AssignData from non ImageClass object");
            base.AssignData(anObj, assignType);
            _Coords = (T3DVector)conv._Coords.Clone();
            _Normal = (T3DVector)conv._Normal.Clone();
            _UpVector = (T3DVector)conv._UpVector.Clone();
            // A new Bitmap is created so source and copy do not share one GDI+ image.
            _Image = new Bitmap(conv._Image);
            _Width = conv._Width;
            UpdateImageExtents();
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            // Only the OpenGL control gets a renderer; every other viewer receives null.
            if (viewer is EVOpenGLControl)
                return new EVImageViewObj(this, viewer);
            return null;
        }
        #endregion

        #region IMap Members

        public override T3DVector GetOrigin()
        {
            return new T3DVector(Coords);
        }

        public override void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotate, bool provUndo)
        {
            base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);
            // The anchor gets the full move transform, but UpVector and Normal are directions and
            // get only the rotation; Width is not changed by the scale argument here.
            aMoveTrans.ApplyTransform(_Coords);
            rotate.ApplyTransform(_UpVector);
            rotate.ApplyTransform(_Normal);
            UpdateImageExtents();
            // Flagged after the geometry and the extents have been updated.
            MovedFlag = true;
        }
        public override IEnumerable<T3DVector> Grips()
        {
            // Grip 0 is the anchor, grip 1 is the far end of the horizontal edge, and grip 2 is
            // the corner one yAxis away against the up direction.
            yield return this._Coords;
            var v1 = new T3DVector(Coords);
            v1.AddVector(xAxis);
            yield return v1;
            var v2 = new T3DVector(Coords);
            v2.SubVector(yAxis);
            yield return v2;
        }
        public override T3DVector GetGrip(Int32 grip)
        {
            if (grip == 0)
            {
                return this._Coords;
            }
            else if (grip == 1)
            {
                var v = new T3DVector(Coords);
                v.AddVector(xAxis);
                return v;
            }
            else
            {
                // Any index other than 0 or 1 resolves to the grip-2 corner.
                var v = new T3DVector(Coords);
                v.SubVector(yAxis);
                return v;
            }
        }
        public override Int32 GripCount()
        {
            return 3;
        }
        public override void Move(T3DVector offset, Int32 grip)
        {
            base.Move(offset, grip);
            // Move the anchor point
            if (grip == 0 || grip == -1)
            {
                _Coords.AddVector(offset);
            }
            else if (grip == 1)
            {
                // Keeps only the part of the drag that lies along the edge, then rescales Width by
                // new over old edge length: Width 2, edge length 2 and a 0.5 drag along the edge
                // give 2 * 2.5 / 2 = 2.5. The magnitude is unsigned, so dragging past the anchor
                // makes the width grow again instead of flipping the image.
                var v0 = new T3DVector(xAxis);
                var vProject = new T3DVector();
                offset.ProjectOnto(xAxis, vProject);
                v0.AddVector(vProject);
                _Width = _Width * v0.Magnitude() / xAxis.Magnitude();
                UpdateImageExtents();
            }
            else
            {
                // v2 becomes the vector from the anchor to the dragged grip-2 corner, and its
                // negated unit vector is the new up direction; Height stays tied to Width, so this
                // grip rotates the image without resizing it.
                var v2 = new T3DVector(yAxis);
                v2.Scale(-1);
                v2.AddVector(offset);
                _UpVector = v2;
                _UpVector.Scale(-1);
                _UpVector.Normalize();
                UpdateImageExtents();
            }
            AfterMove();
        }

        public override string GetStatusString()
        {
            return strResources.st3DImage;
        }

        public override void AddInformation(List<string> info, Int32 grip)
        {
            info.Add($"{strResources.st3DImage} {UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z)}");
            // Pixel size comes first, then world size with distance units to two decimals.
            info.Add(string.Format(strResources.stDimensions, _Image.Width.ToString(), _Image.Height.ToString()));
            info.Add(string.Format(strResources.stDimensions, UnitsMgr.DisplayStrWithUnits(Width, UnitType.Distance, "f2"), UnitsMgr.DisplayStrWithUnits(Height, UnitType.Distance, "f2")));
            base.AddInformation(info, grip);
        }
        public override string CopyText()
        {
            // X, Y and Z to three decimals, then label and layer name, separated by tabs.
            return string.Format("{0:f3}\t{1:f3}\t{2:f3}\t{3}\t{4}", _Coords.X, _Coords.Y, _Coords.Z, strResources.st3DImage, Layer.Name);
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, Int32 grip)
        {
            // The dialog edits the whole selection group, and its result is returned as the edit
            // result.
            return frmEditImageClassDlg.Execute(AppUtils.MainForm, Owner, group);
        }
        #endregion

        #region Printing
        /// <summary>
        /// Empty body: images draw nothing in printed output.
        /// </summary>
        public override void PrintRender(System.Drawing.Graphics gr, System.Drawing.Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
        }
        #endregion
    }
}
