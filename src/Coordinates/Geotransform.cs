/*
 * Reads GeoTIFF rasters and header georeferencing, and converts WGS84 longitude/latitude to local
 * x/y coordinates and back. GetBitmap decodes the first TIFF frame with the WPF decoder and hands
 * it to BitmapFromSource, which re-encodes it as BMP to produce a GDI+ Bitmap. GetImageSize reads
 * the image size, tie point and pixel scale from the header to work out the two corner coordinates
 * of the raster. LocalCartesianTransform applies an affine map whose six coefficients are either
 * fitted from three control point pairs or supplied directly, with the inverse coefficients
 * precomputed. WKTTransform delegates to a ProjNet transformation from WGS84 to a WKT-defined
 * system, and both transforms shift altitude by an elevation offset in opposite directions.
 */
using System;
using System.IO;
using System.Windows.Media.Imaging;
using System.Drawing;
using Galmevo.Utils;
using BitMiracle.LibTiff.Classic;
using ProjNetNS = ProjNet;
using ProjNetFactory = ProjNet.CoordinateSystems.CoordinateSystemFactory;
using ProjNetTransforms = ProjNet.CoordinateSystems.Transformations;
using ProjNetCoordSystem = ProjNet.CoordinateSystems.CoordinateSystem;
using ProjNetTransform = ProjNet.CoordinateSystems.Transformations.ICoordinateTransformation;

namespace Galmevo.EVLibrary.Coordinates
{
    /// <summary>
    /// Imports a GeoTiff file. Requires LibTiff
    /// </summary>
    public class GeoTiffImporter
    {
        public const Int64 MAX_IMAGE_PIXELS = 1000000000;

        /// <summary>
        /// Returns a bitmap containing the raster. 
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public static Bitmap GetBitmap(string filename)
        {
            // The stream is passed to the decoder and closed once the bitmap has been built.
            using (Stream imageStreamSource = new FileStream(filename, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // Only the first frame is read, so later pages of a multi-page TIFF are ignored.
                TiffBitmapDecoder decoder = new TiffBitmapDecoder(imageStreamSource, BitmapCreateOptions.None, BitmapCacheOption.Default);
                BitmapSource bitmapSource = decoder.Frames[0];

                return BitmapFromSource(bitmapSource);
            }
        }

        /// <summary>
        /// If available, returns the tiff size and geotransform properties.
        /// Returns true if both pieces of information are available in the tiff header
        /// </summary>
        public static bool GetImageSize(string filename, out Int64 width, out Int64 height, out T3DVector coord1, out T3DVector coord2, out bool geoCoords)
        {
            // All outputs are assigned before any early return, so a caller that gets false still
            // sees zeroed size and coordinates.
            width = 0;
            height = 0;
            coord1 = new T3DVector();
            coord2 = new T3DVector();
            geoCoords = false;
            if (string.IsNullOrWhiteSpace(filename) || !File.Exists(filename))
                return false;

            // GetField returns an array of field values, and element [0] holds the tag value
            // itself.
            using (var tif = Tiff.Open(filename, "r"))
            {
                width = tif.GetField(TiffTag.IMAGEWIDTH)[0].ToInt();
                height = tif.GetField(TiffTag.IMAGELENGTH)[0].ToInt();

                // top left position
                var tagvalues = tif.GetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG);
                if (tagvalues == null)
                    return false;
                // For these double-array tags, element [1] holds the raw bytes of the doubles. The
                // GeoTIFF tie point layout is I,J,K,X,Y,Z, so byte offsets 24 and 32 are the model
                // X and Y, which are treated as the top-left corner.
                var tagvalue1 = tagvalues[1];
                var bytearray1 = tagvalue1.GetBytes();
                coord1.X = BitConverter.ToDouble(bytearray1, 24);
                coord1.Y = BitConverter.ToDouble(bytearray1, 32);

                // Initial pixel size and origin
                tagvalues = tif.GetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG);
                if (tagvalues == null)
                    return false;
                tagvalue1 = tagvalues[1];
                bytearray1 = tagvalue1.GetBytes();

                // The pixel scale tag holds ScaleX, ScaleY and ScaleZ. Y is negated because raster
                // rows run downward while model Y grows upward.
                double pixSizeX = BitConverter.ToDouble(bytearray1, 0);
                double pixSizeY = BitConverter.ToDouble(bytearray1, 8) * -1;

                // Example: coord1 = (100, 50), pixel scale 0.5 and a 200×100 image gives coord2.X
                // = 100 + 0.5·200 = 200 and coord2.Y = 50 − 0.5·100 = 0.
                coord2.X = coord1.X + pixSizeX * width;
                coord2.Y = coord1.Y + pixSizeY * height;

                // Treats the origin as geographic degrees when X lies within ±360.1 and Y within
                // ±90.1. A projected origin that happens to fall inside this box is also flagged.
                if (coord1.X < 360.1 && coord1.Y < 90.1 && coord1.X > -360.1 && coord1.Y > -90.1)
                    geoCoords = true;
            }

            // The method reaches this point only when both the tie point and pixel scale tags are
            // present.
            return true;
        }

        /// <summary>
        /// Converts a BitmapSource to a bitmap.
        /// </summary>
        public static Bitmap BitmapFromSource(BitmapSource source)
        {
            Bitmap bitmap;
            using (var outStream = new MemoryStream())
            {
                // from System.Media.BitmapImage to System.Drawing.Bitmap 
                BitmapEncoder enc = new BmpBitmapEncoder();
                // Encoding to BMP in memory is how a WPF BitmapSource is carried over to a
                // System.Drawing.Bitmap.
                enc.Frames.Add(BitmapFrame.Create(source));
                enc.Save(outStream);
                // A copy is taken so the returned Bitmap does not depend on the disposed stream.
                using (var streamBitmap = new Bitmap(outStream))
                    bitmap = new Bitmap(streamBitmap);
            }
            return bitmap;
        }
    }

    /// <summary>
    /// Basic transformation that converts a Lat,Long in WGS84 to x, y in a local coordinate system (typically mine-grid)
    /// </summary>
    public class LocalCartesianTransform : IEVGeoTransform
    {
        #region local geo matrix
        /// <summary>
        /// Forward coefficients used by Inverse: lon = a + c·x + d·y and lat = b + e·x + f·y, where
        /// x is easting and y is northing.
        /// </summary>
        private double a;
        private double b;
        private double c;
        private double d;
        private double e;
        private double f;
        private double elOffset;

        public double A { get { return a; } }
        public double B { get { return b; } }
        public double C { get { return c; } }
        public double D { get { return d; } }
        public double E { get { return e; } }
        public double F { get { return f; } }

        #endregion

        #region geo to local matrix
        /// <summary>
        /// Coefficients used by Transform: x = aa + cc·lon + dd·lat and y = bb + ee·lon + ff·lat,
        /// computed as the algebraic inverse of a..f.
        /// </summary>
        private double aa;
        private double bb;
        private double cc;
        private double dd;
        private double ee;
        private double ff;

        public double Adash { get { return aa; } }
        public double Bdash { get { return bb; } }
        public double Cdash { get { return cc; } }
        public double Ddash { get { return dd; } }
        public double Edash { get { return ee; } }
        public double Fdash { get { return ff; } }
        #endregion

        /// <summary>
        /// Becomes true only when a constructor finishes with a nonzero determinant. Until then,
        /// Transform and Inverse return zeros.
        /// </summary>
        private bool _isValid;
        public bool IsValid { get { return _isValid; } }

        /// <summary>
        /// Subtracted from altitude in Transform and added back in Inverse, so a round trip
        /// restores the original value.
        /// </summary>
        public double ElevationToAltOffset { get { return elOffset; } }

        public LocalCartesianTransform
            (
                double? lat1,
                double? long1,
                double? lat2,
                double? long2,
                double? lat3,
                double? long3,
                double? easting1,
                double? northing1,
                double? easting2,
                double? northing2,
                double? easting3,
                double? northing3,
                double? elevationOffset
            )
        {
            // If any control value is missing, the constructor returns early, leaving every
            // coefficient at zero and the transform invalid.
            if (!long1.HasValue || !long2.HasValue || !long3.HasValue ||
                !lat1.HasValue || !lat2.HasValue || !lat3.HasValue ||
                !easting1.HasValue || !easting2.HasValue || !easting3.HasValue ||
                !northing1.HasValue || !northing2.HasValue || !northing3.HasValue)
                return;

            elOffset = 0;
            if (elevationOffset.HasValue)
                elOffset = elevationOffset.Value;

            try
            {
                // calc the lx, ly coords to use
                var vector = new double[] { long1.Value, lat1.Value, long2.Value, lat2.Value, long3.Value, lat3.Value };
                var m = new MatrixOfDouble(6, 6);
                m.SetRow(0, new double[] { 0, 0, 0, 0, 1, 0 });
                m.SetRow(1, new double[] { 0, 0, 0, 0, 0, 1 });
                m.SetRow(2, new double[] { easting2.Value - easting1.Value, (northing2.Value - northing1.Value), 0, 0, 1, 0 });
                m.SetRow(3, new double[] { 0, 0, (easting2.Value - easting1.Value), (northing2.Value - northing1.Value), 0, 1 });
                m.SetRow(4, new double[] { (easting3.Value - easting1.Value), (northing3.Value - northing1.Value), 0, 0, 1, 0 });
                m.SetRow(5, new double[] { 0, 0, (easting3.Value - easting1.Value), (northing3.Value - northing1.Value), 0, 1 });

                var solve = m.SolveWith(vector);
                // Moves the constant terms from point-1-relative to absolute coordinates, for
                // example a = lon0 − c·easting1 − d·northing1.
                a = solve[4] - (solve[0] * easting1.Value) - (solve[1] * northing1.Value); // constant term for longitude
                b = solve[5] - (solve[2] * easting1.Value) - (solve[3] * northing1.Value); // constant term for latitude
                c = solve[0]; // easting term for longitude
                d = solve[1]; // northing term for longitude
                e = solve[2]; // easting term for latitude
                f = solve[3]; // northing term for latitude

                // inverse solution (lat, long => x, y)
                double denominator = e * d - c * f;
                // A zero denominator, for example from control points with no two-dimensional
                // spread, leaves _isValid false. Any exception from the solve is swallowed by the
                // catch, with the same result.
                if (denominator != 0)
                {
                    aa = (a * f - d * b) / denominator;
                    bb = (c * b - e * a) / denominator;
                    cc = -f / denominator;
                    dd = d / denominator;
                    ee = e / denominator;
                    ff = -c / denominator;
                    _isValid = true;
                }
            }
            catch
            {
            }
            return;
        }

        /// <summary>
        /// Takes the forward coefficients directly, with p1..p6 mapped to a..f in that order, and
        /// derives the inverse the same way as the fitting constructor.
        /// </summary>
        public LocalCartesianTransform
            (
                double? p1,
                double? p2,
                double? p3,
                double? p4,
                double? p5,
                double? p6,
                double? elevationOffset
            )
        {
            if (!p1.HasValue || !p2.HasValue || !p3.HasValue ||
                !p4.HasValue || !p5.HasValue || !p6.HasValue)
                return;

            elOffset = 0;
            if (elevationOffset.HasValue)
                elOffset = elevationOffset.Value;

            a = p1.Value;
            b = p2.Value;
            c = p3.Value;
            d = p4.Value;
            e = p5.Value;
            f = p6.Value;

            // inverse solution (lat, long => x, y)
            double denominator = e * d - c * f;
            if (denominator != 0)
            {
                aa = (a * f - d * b) / denominator;
                bb = (c * b - e * a) / denominator;
                cc = -f / denominator;
                dd = d / denominator;
                ee = e / denominator;
                ff = -c / denominator;
                _isValid = true;
            }
        }

        public string Name { get; set; }

        public void Transform(EVGeoCoordinate geo, T3DVector local)
        {
            local.X = 0;
            local.Y = 0;
            // When the transform is invalid, X and Y are zeroed and Z is left unchanged.
            if (!_isValid)
                return;
            local.X = aa + cc * geo.Longitude + dd * geo.Latitude;
            local.Y = bb + ee * geo.Longitude + ff * geo.Latitude;
            local.Z = geo.Altitude - elOffset;
        }

        public void Inverse(T3DVector local, EVGeoCoordinate geo)
        {
            geo.Longitude = 0;
            geo.Latitude = 0;
            // When the transform is invalid, longitude and latitude are zeroed and Altitude is
            // left unchanged.
            if (!_isValid)
                return;
            geo.Longitude = a + c * local.X + d * local.Y;
            geo.Latitude = b + e * local.X + f * local.Y;
            geo.Altitude = local.Z + elOffset;
        }
    }

    /// <summary>
    /// CoOrdinate transformation class using a WKT string.
    /// </summary>
    public class WKTTransform : IEVGeoTransform
    {
        /// <summary>
        /// Stays null until SetupTransform runs. Transform and Inverse throw
        /// InvalidOperationException while it is null.
        /// </summary>
        private ProjNetTransform _CoordTransformation;

        private double elOffset;

        /// <summary>
        /// Leaves the elevation offset at zero, and SetupTransform must be called before the
        /// transform is used.
        /// </summary>
        public WKTTransform() { }

        /// <summary>
        /// Constructor (calls SetupTransform());
        /// </summary>
        public WKTTransform(string wkt, double? elevationOffset)
        {
            elOffset = 0;
            if (elevationOffset.HasValue)
                elOffset = elevationOffset.Value;
            SetupTransform(wkt);
        }

        /// <summary>
        /// Creates the WKT transformation from a WKT string
        /// </summary>
        /// <param name="wkt"></param>
        public void SetupTransform(string wkt)
        {

            ProjNetFactory coordSystemFactory = new ProjNetFactory();

            // The source system is always WGS84 geographic, and only the target system comes from
            // the wkt argument.
            ProjNetCoordSystem fromCS =
                coordSystemFactory.CreateFromWkt("GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563,AUTHORITY[\"EPSG\",\"7030\"]],AUTHORITY[\"EPSG\",\"6326\"]],PRIMEM[\"Greenwich\",0,AUTHORITY[\"EPSG\",\"8901\"]],UNIT[\"degree\",0.01745329251994328,AUTHORITY[\"EPSG\",\"9122\"]],AUTHORITY[\"EPSG\",\"4326\"]]"); //WGS84
            ProjNetCoordSystem toCS =
                coordSystemFactory.CreateFromWkt(wkt);

            ProjNetTransforms.CoordinateTransformationFactory fact = new ProjNetTransforms.CoordinateTransformationFactory();
            _CoordTransformation = fact.CreateFromCoordinateSystems(fromCS, toCS);
        }

        #region IEVGeoTransform Members
        public string Name { get; set; }

        public void Transform(EVGeoCoordinate geo, T3DVector local)
        {
            if (_CoordTransformation == null)
                throw new System.InvalidOperationException();
            // ProjNet takes longitude first as x. The transformed Z is discarded in favour of the
            // offset-shifted altitude.
            double[] point = new double[] { geo.Longitude, geo.Latitude, geo.Altitude };
            double[] prog = _CoordTransformation.MathTransform.Transform(point);
            local.X = prog[0];
            local.Y = prog[1];
            local.Z = geo.Altitude - elOffset;
        }

        public void Inverse(T3DVector local, EVGeoCoordinate geo)
        {
            if (_CoordTransformation == null)
                throw new System.InvalidOperationException();
            double[] point = new double[] { local.X, local.Y, local.Z };
            // The inverse math transform is built again on every call.
            double[] prog = _CoordTransformation.MathTransform.Inverse().Transform(point);
            geo.Longitude = prog[0];
            geo.Latitude = prog[1];
            geo.Altitude = local.Z + elOffset;
        }
        #endregion
    }
}
