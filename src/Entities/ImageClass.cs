/*
 * Represents a picture placed in 3D space as a flat rectangle. One corner sits at Coords, the
 * width runs along a direction derived from UpVector and Normal, and the height comes from the
 * bitmap's aspect ratio. _xAxis is cached state: UpdateImageExtents rebuilds it from UpVector,
 * Normal and Width, and each setter, XML read, data copy or move that changes those inputs calls
 * it afterwards, because extents, grips and editing all read _xAxis. The bitmap is stored in XML
 * as JPEG bytes in base64 and decoded again on read. Three grips let the user move the corner,
 * stretch the width or swing the up direction.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Galmevo.Utils.IO;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Galmevo.WinForms;
using DevExpress.XtraEditors;

namespace Galmevo.EVLibrary.Entities
{
    [XSerializable]
    public class ImageClass : BaseEntity, ICoordinate
    {

        public ImageClass() : base()
        {
        }

        // Constructors
        public ImageClass(T3DVector aPt) : base()
        {
            // Only the corner is set here. Normal and UpVector keep their defaults, and _xAxis is
            // not recomputed until one of its inputs is assigned.
            this._Coords.AssignData(aPt);
        }

        public ImageClass(T3DVector aPt, Galmevo.EVLibrary.Entities.ILayer alayer) : base()
        {
            this._Coords.AssignData(aPt);
            Layer = alayer;
        }

        public ImageClass(T3DVector aPt, Galmevo.EVLibrary.Entities.T3DVector normal, Galmevo.EVLibrary.Entities.T3DVector upVector,
            Galmevo.EVLibrary.Entities.ILayer alayer) : base()
        {
            this._Coords.AssignData(aPt);
            this._Normal.AssignData(normal);
            this._UpVector.AssignData(upVector);
            Layer = alayer;
            // Computes _xAxis now that both directions are known; without this call the width
            // vector would stay at its default value.
            UpdateImageExtents();
        }

        // Declarations and Accessors
        private T3DVector _Coords = new T3DVector();
        private T3DVector _Normal = new T3DVector();
        private T3DVector _UpVector = new T3DVector();
        /// <summary>
        /// Defaults to the No_image resource so Height has a bitmap to read before any picture is
        /// assigned.
        /// </summary>
        private System.Drawing.Bitmap _Image = Galmevo.EVLibrary.Properties.Resources.No_image;
        /// <summary>
        /// World width of the picture; Height is derived from it. The same 2.0 is the fallback used
        /// by ReadXml.
        /// </summary>
        private double _Width = 2.0;
        /// <summary>
        /// Cached width vector: the unit direction of UpVector × Normal scaled to _Width. Only
        /// UpdateImageExtents writes it.
        /// </summary>
        private T3DVector _xAxis = new T3DVector();

        public T3DVector Coords
        {
            get { return _Coords; }
            set { _Coords = value; }
        }

        public T3DVector Normal
        {
            get { return _Normal; }
            set
            {
                _Normal = value;
                UpdateImageExtents();
            }
        }

        public T3DVector UpVector
        {
            get { return _UpVector; }
            set
            {
                _UpVector = value;
                UpdateImageExtents();
            }
        }

        public T3DVector xAxis
        {
            get { return _xAxis; }
        }

        public T3DVector yAxis
        {
            get
            {
                // UpVector is scaled by Height without being normalized first, so the length
                // equals Height only when UpVector has unit length (Move normalizes it for grip
                // 2).
                T3DVector result = new T3DVector(_UpVector);
                result.Scale(this.Height);
                return result;
            }
        }

        public System.Drawing.Bitmap Image
        {
            get { return _Image; }
            set
            {
                // A null bitmap is replaced by the No_image resource, so Height never divides by a
                // missing image.
                if (value == null)
                {
                    _Image = Galmevo.EVLibrary.Properties.Resources.No_image;
                }
                else
                {
                    _Image = value;
                }
                UpdateImageExtents();
            }
        }

        public double Width
        {
            get { return _Width; }
            set
            {
                _Width = value;
                UpdateImageExtents();
            }
        }

        /// <summary>
        /// Keeps the bitmap's aspect ratio: Width 2.0 with a 400×300 bitmap gives 2.0 × 300 / 400 =
        /// 1.5.
        /// </summary>
        public double Height => _Width * this._Image.Height / this._Image.Width;

        public double Bearing
        {
            get
            {
                // When UpVector is within 0.01 of parallel to Z, it has no usable horizontal
                // direction, so the bearing is 0.
                if (Math.Abs(Math.Abs(_UpVector.DotProduct(T3DVector.ZUnitVector) / _UpVector.Magnitude()) - 1) < 0.01)
                {
                    return 0;
                }
                // Angle clockwise from +Y of UpVector's horizontal part: (0,1,0) gives π/2 − π/2 =
                // 0 and (1,0,0) gives π/2 − 0 = π/2. (−1,0,0) gives π/2 − π = −π/2, which the wrap
                // below turns into 3π/2, keeping results in [0, 2π).
                double result = Math.PI / 2 - Math.Atan2(_UpVector.Y, _UpVector.X);
                if (result < 0.0)
                {
                    result += 2 * Math.PI;
                }

                return result;
            }
        }

        public override void GetExtents(T3DRectPrism extents)
        {
            // Includes only the Coords corner and the diagonally opposite corner Coords + xAxis −
            // yAxis.
            extents.Include(_Coords);
            T3DVector c1 = T3DVector.Add(_Coords, _xAxis);
            c1.SubVector(this.yAxis);
            extents.Include(c1);
        }

        private void UpdateImageExtents()
        {
            // UpVector × Normal gives the direction across the picture. Normalizing and then
            // scaling makes its length _Width whatever the lengths of the two inputs.
            _xAxis = _UpVector.CrossProduct(_Normal);
            _xAxis.Normalize();
            _xAxis.Scale(_Width);
        }

        public override object Clone()
        {
            // Builds an empty instance and copies through AssignData, so the bitmap and _xAxis are
            // handled by the same code as any other copy.
            ImageClass newObj = new ImageClass();
            newObj.AssignData(this);
            return newObj;
        }

        private string FixBase64ForImage(string image)
        {

            // Removes CRLF pairs and spaces from the stored text before it is decoded.
            StringBuilder sbText = new StringBuilder(image, image.Length);
            sbText.Replace("\r\n", String.Empty);
            sbText.Replace(" ", String.Empty);
            return sbText.ToString();
        }

        public override void ReadXml(System.Xml.XmlReader reader)
        {
            base.ReadXml(reader);

            XmlExtendedReader xr = reader as XmlExtendedReader;

            // Fields are read in the order WriteXml writes them; Width falls back to 2.0, the
            // field's default.
            _Coords = (T3DVector)xr.ReadObjectValue("Coords");
            _Normal = (T3DVector)xr.ReadObjectValue("Normal");
            _UpVector = (T3DVector)xr.ReadObjectValue("UpVector");
            _Width = xr.ReadDouble("Width", 2.0);

            string sImage = xr.ReadString("Image");

            byte[] data = new byte[sImage.Length];
            // Strips line breaks and spaces, then decodes the base64 text back into the JPEG bytes
            // written by WriteXml.
            data = Convert.FromBase64String(FixBase64ForImage(sImage));
            MemoryStream ms = new MemoryStream(data);

            _Image = new System.Drawing.Bitmap(System.Drawing.Image.FromStream(ms));
            if (_Image == null)
            {
                _Image = Galmevo.EVLibrary.Properties.Resources.No_image;
            }

            // _xAxis is not serialized, so it is rebuilt from the values just read.
            UpdateImageExtents();
        }

        public override void WriteXml(System.Xml.XmlWriter writer)
        {
            base.WriteXml(writer);
            XmlExtendedWriter w = writer as XmlExtendedWriter;

            // Writes the same keys ReadXml reads, in the same order. _xAxis is left out because it
            // is derived from the other fields.
            w.WriteValue("Coords", _Coords);
            w.WriteValue("Normal", _Normal);
            w.WriteValue("UpVector", _UpVector);
            w.WriteValue("Width", _Width);
            using (var stream = new MemoryStream())
            {
                // The bitmap is encoded as JPEG whatever format it was loaded from, and the bytes
                // are then stored as base64 text.
                _Image.Save(stream, System.Drawing.Imaging.ImageFormat.Jpeg);
                // Convert Image to byte[]
                var imageBytes = stream.ToArray();

                // Convert byte[] to Base64 String
                string base64String = Convert.ToBase64String(imageBytes);
                w.WriteValue("Image", base64String);
            }
        }

        public override void AssignData(object anObj, Galmevo.Utils.UndoManager.AssignDataType assignType)
        {
            ImageClass data = anObj as ImageClass;
            // Only another ImageClass can be copied; null or any other type throws
            // ArgumentException before any field changes.
            if (data == null)
                throw new ArgumentException("Attempted AssignData from non ImageClass object");
            base.AssignData(anObj, assignType);
            // The bitmap is duplicated with new Bitmap, so changing one entity's picture leaves
            // the other's alone; the vectors go through Clone.
            _Coords = (T3DVector)data._Coords.Clone();
            _Normal = (T3DVector)data._Normal.Clone();
            _UpVector = (T3DVector)data._UpVector.Clone();
            _Image = new System.Drawing.Bitmap(data._Image);
            _Width = data._Width;
            // _xAxis is rebuilt from the copied inputs rather than copied.
            UpdateImageExtents();
        }

        public override IViewObject GetViewObject(IDataView viewer)
        {
            // Only the OpenGL view gets a view object; any other viewer gets null.
            if (viewer is EVOpenGLControl)
                return new EVImageViewObj(this, viewer);
            else
                return null;
        }

        public override T3DVector GetOrigin() { return new T3DVector(Coords); }

        public override void TransformMove(T3DTransform aMoveTrans, double scale, double angle, T3DTransform rotate, bool provUndo)
        {
            base.TransformMove(aMoveTrans, scale, angle, rotate, provUndo);
            // Translation applies only to the Coords point. UpVector and Normal are directions, so
            // they receive only the rotation. Width is not changed by the scale argument here.
            aMoveTrans.ApplyTransform(_Coords);
            rotate.ApplyTransform(_UpVector);
            rotate.ApplyTransform(_Normal);
            // Rotating the two directions changes their cross product, so _xAxis has to be
            // rebuilt.
            this.UpdateImageExtents();
            MovedFlag = true;
        }

        #region Move Grip Methods Override

        public override IEnumerable<T3DVector> Grips()
        {
            // Grip 0 is Coords, grip 1 the corner at the end of xAxis, and grip 2 the corner one
            // yAxis below Coords. GetGrip and Move use the same numbering.
            yield return _Coords;
            T3DVector g = new T3DVector(_Coords);
            g.AddVector(_xAxis);
            yield return g;
            g = new T3DVector(_Coords);
            g.SubVector(yAxis);
            yield return g;
        }

        public override T3DVector GetGrip(int grip)
        {
            // Any grip number other than 0 or 1 returns the third grip.
            if (grip == 0)
                return _Coords;
            else if (grip == 1)
            {
                T3DVector g = new T3DVector(_Coords);
                g.AddVector(_xAxis);
                return g;
            }
            else
            {
                T3DVector g = new T3DVector(_Coords);
                g.SubVector(yAxis);
                return g;
            }
        }

        public override int GripCount() => 3;

        public override void Move(T3DVector offset, int grip)
        {
            base.Move(offset, grip);

            // Grips 0 and −1 both translate Coords by the offset.
            if (grip == 0 || grip == -1)
                _Coords.AddVector(offset);
            else if (grip == 1)
            {
                T3DVector vec = new T3DVector(_xAxis);
                T3DVector vecL = new T3DVector();
                // Only the part of the offset along xAxis counts. Example: with Width 2, a drag
                // projecting 0.5 along xAxis gives 2 × 2.5 / 2 = 2.5, and Height then follows from
                // the aspect ratio.
                offset.ProjectOnto(_xAxis, vecL);
                vec.AddVector(vecL);
                _Width *= vec.Magnitude() / _xAxis.Magnitude();
                UpdateImageExtents();
            }
            else
            {
                // vec becomes the dragged grip's new position relative to Coords (−yAxis +
                // offset), and UpVector is set to point from there back to Coords, then
                // normalized. Example: yAxis (0,1.5,0) and offset (1.5,0,0) give vec (1.5,−1.5,0)
                // and UpVector (−0.707,0.707,0). Height is still Width times the aspect ratio, so
                // this turns the picture without resizing it.
                T3DVector vec = new T3DVector(yAxis);
                vec.Scale(-1);
                vec.AddVector(offset);
                _UpVector = vec;
                _UpVector.Scale(-1);
                _UpVector.Normalize();
                UpdateImageExtents();
            }

            AfterMove();
        }
        #endregion

        #region Information and Misc Methods

        public override string GetStatusString()
        {
            return Galmevo.EVLibrary.Properties.strResources.st3DImage;
        }

        public override void AddInformation(List<string> info, int grip)
        {
            info.Add(Galmevo.EVLibrary.Properties.strResources.st3DImage + " "
                + UIEditControlsMgr.ShowCoords(null, Coords.X, Coords.Y, Coords.Z));
            // Pixel size of the bitmap; the next entry gives its world size with units to two
            // decimals.
            info.Add(string.Format(Galmevo.EVLibrary.Properties.strResources.stDimensions, _Image.Width.ToString(), _Image.Height.ToString()));
            info.Add(string.Format(Galmevo.EVLibrary.Properties.strResources.stDimensions,
                Galmevo.Utils.UnitsMgr.DisplayStrWithUnits(_Width, Galmevo.Utils.UnitType.Distance, "f2"),
                Galmevo.Utils.UnitsMgr.DisplayStrWithUnits(Height, Galmevo.Utils.UnitType.Distance, "f2")));
            base.AddInformation(info, grip);
        }

        public override string CopyText()
        {
            string s = "";
            // Tab-separated X, Y and Z to three decimals, followed by the type label and the layer
            // name.
            s = string.Format("{0:f3}" + "\t" + "{1:f3}" + "\t" + "{2:f3}" + "\t" + "{3}" + "\t" + "{4}", _Coords.X, _Coords.Y, _Coords.Z, Galmevo.EVLibrary.Properties.strResources.st3DImage, Layer.Name);
            return s;
        }

        public override bool Edit(ToolManager manager, List<BaseEntity> group, IViewObject editViewObj, int grip)
        {
            return Forms.frmEditImageClassDlg.Execute(Galmevo.WinForms.AppUtils.MainForm, Owner, group);
        }

        /// <summary>
        /// Empty body: this entity draws nothing on printed output.
        /// </summary>
        public override void PrintRender(System.Drawing.Graphics gr, System.Drawing.Rectangle rect, IScalePrintViewport viewport)
        {
        }

        public override bool CheckForViewCulling(IEditView editor)
        {
            // Only the Coords corner is tested, so the picture counts as culled when that corner
            // is outside the clip box, even if other parts lie inside it.
            return (!editor.CheckPointInClipBox(_Coords));
        }
        #endregion
    }
}
