/*
 * Checks the point-cloud, mesh and raster readers and the geographic transforms against small
 * files written on the spot. LAS and POD files are built byte by byte with BinaryWriter, a GeoTIFF
 * is written with LibTiff, and an E57 scan comes from a shared test data folder; the E57 XML and
 * binary decoding is also driven directly through reflection. Every test gets its own temporary
 * directory, which the constructor creates and Dispose deletes recursively, since xUnit builds a
 * new instance for each test. The coordinate tests compare UTM arithmetic with a WKT projection,
 * and fit a local grid to three known points.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Text;
using BitMiracle.LibTiff.Classic;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Coordinates;
using Galmevo.EVLibrary.FileImport3D;
using Xunit;

namespace EVLibrary.Tests
{
    /// <summary>The LAS, E57 and POD readers and the coordinate transforms.</summary>
    public class ImportTests : IDisposable
    {
        private readonly string _Dir = Path.Combine(Path.GetTempPath(), "evimport-" + Guid.NewGuid().ToString("N"));

        public ImportTests() { Directory.CreateDirectory(_Dir); }

        public void Dispose() { Directory.Delete(_Dir, true); }

        /// <summary>
        /// Raw integer coordinates of three points. With scale 0.01 and offset (1000, 2000, 10),
        /// the raw point (-50, 0, 12) reads as (999.5, 2000, 10.12).
        /// </summary>
        private static readonly int[][] LasRaw = { new[] { 100, 200, 300 }, new[] { -50, 0, 12 }, new[] { 7, 8, 9 } };

        /// <summary>A LAS 1.2 file, point format 0, with a scale of 0.01 and an offset of (1000, 2000, 10).</summary>
        private string WriteLas()
        {
            string file = Path.Combine(_Dir, "test.las");
            using (var w = new BinaryWriter(File.Create(file), Encoding.ASCII))
            {
                // The fields are written in LAS 1.2 public header order. The string written first
                // is the file signature, version 1.2 follows the zero and reserved fields, and the
                // header is 227 bytes long.
                w.Write(Encoding.ASCII.GetBytes("LASF"));
                w.Write((ushort)0); w.Write((ushort)0); w.Write(new byte[16]);
                w.Write((byte)1); w.Write((byte)2);
                // The 32 zero bytes fill the system identifier. The software name is padded to 31
                // characters; the é takes two bytes in UTF-8, so the field comes to the 32 bytes
                // the header needs.
                w.Write(new byte[32]); w.Write(Encoding.UTF8.GetBytes("caf\u00e9 software".PadRight(31, '\0'))); // 32 bytes, not 32 chars
                w.Write((ushort)1); w.Write((ushort)2020);
                // The header size and the offset to point data are both 227, and the
                // variable-length record count is 0, so the point records follow the header
                // directly.
                w.Write((ushort)227); w.Write((uint)227); w.Write((uint)0);
                // Point format 0 with 20-byte records, and a point count of 3 taken from LasRaw.
                w.Write((byte)0); w.Write((ushort)20); w.Write((uint)LasRaw.Length);
                for (int i = 0; i < 5; i++) w.Write((uint)0);
                // Scale for X, Y and Z, then the offset, then the maximum and minimum of each axis
                // in LAS order. These bounds contain all three points.
                foreach (double d in new double[] { 0.01, 0.01, 0.01, 1000, 2000, 10, 1001, 999, 2002, 2000, 13, 10 })
                    w.Write(d);
                foreach (int[] p in LasRaw)
                {
                    // Each format-0 record holds three 32-bit raw coordinates (12 bytes), and the
                    // remaining 8 bytes are left as zero to make up the 20-byte record length.
                    w.Write(p[0]); w.Write(p[1]); w.Write(p[2]);
                    w.Write(new byte[8]);
                }
            }
            return file;
        }

        private static void AssertLasPoint(int[] raw, T3DVector p)
        {
            // The real coordinate is the offset plus raw times scale, compared to 6 decimal
            // places.
            Assert.Equal(1000 + raw[0] * 0.01, p.X, 6);
            Assert.Equal(2000 + raw[1] * 0.01, p.Y, 6);
            Assert.Equal(10 + raw[2] * 0.01, p.Z, 6);
        }

        [Fact]
        public void LasFileIsReadWholeAndPointByPoint()
        {
            string file = WriteLas();
            var reader = new LASReader();
            reader.ReadHeader(file);
            // The file is read twice: whole into Points, then with a second reader that streams
            // one point at a time, looping up to the header's point count. Both must give the same
            // three points.
            reader.OpenFile(file, true, false, 1);
            Assert.True(reader.IsValid, reader.ErrorMesage);
            Assert.Equal(3, reader.Points.Count);
            for (int i = 0; i < LasRaw.Length; i++)
                AssertLasPoint(LasRaw[i], reader.Points[i]);

            var stream = new LASReader();
            stream.BeginReadPoints(file);
            var read = new List<T3DVector>();
            for (ulong i = 0; i < stream.Header.Number_of_Points; i++)
                read.Add(stream.ReadNextPoint());
            stream.EndReadPoints();
            for (int i = 0; i < LasRaw.Length; i++)
                AssertLasPoint(LasRaw[i], read[i]);
        }

        [Fact]
        public void EveryReaderRefusesAFileOfAnotherFormat()
        {
            string file = Path.Combine(_Dir, "not.txt");
            File.WriteAllText(file, "this is plain text, not a point cloud or a mesh");

            var las = new LASReader();
            las.ReadHeader(file);
            Assert.False(las.IsValid);

            var e57 = new E57Reader();
            e57.ReadFile(file);
            Assert.False(e57.IsValid);

            // Unlike the LAS and E57 readers, which report failure through IsValid, the POD
            // reader's constructor throws InvalidDataException.
            Assert.Throws<InvalidDataException>(() => new PodFileReader(file));
        }

        [Fact]
        public void E57ScanIsReadWithItsPose()
        {
            var reader = new E57Reader();
            reader.ReadFile(SharedTestData("e57", "translationWithoutRotation.e57"));
            Assert.True(reader.IsValid, reader.ErrorMesage);
            E57Data3D scan = reader.Root.data3D.Single();
            Assert.Equal(4, scan.Points.Count);
            // The raw points lie in the unit square at z 0; the pose moves them by (4, 5, 6).
            List<T3DVector> world = scan.Points.Select(scan.GetPoint).ToList();
            Assert.All(world, p => Assert.Equal(6, p.Z, 6));
            Assert.Equal(4, world.Min(p => p.X), 6);
            Assert.Equal(5, world.Max(p => p.X), 6);
            Assert.Equal(5, world.Min(p => p.Y), 6);
            Assert.Equal(6, world.Max(p => p.Y), 6);

            // The reader's XML step: ScaledInteger limits, a scan's own originalGuids vector, an unbounded double field,
            // and a ScaledInteger field stored less its minimum -10.
            var root = (E57Root)FormatterServices.GetUninitializedObject(typeof(E57Root));
            root.data3D = new List<E57Data3D>();
            typeof(E57Root).GetMethod("ProcessXml", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(root, new object[] { E57Xml });
            scan = root.data3D.Single();
            // intensityMaximum is the ScaledInteger 4 at scale 0.1, so it reads as 0.4.
            Assert.Equal(0.4, scan.intensityLimits.intensityMaximum, 9);
            var points = (E57Points)typeof(E57Data3D).GetField("points", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(scan);
            // Each record takes cartesianX as an 8-byte double from the first buffer and
            // cartesianY from the second. The Y range -10..10 has 21 values, so it needs 5 bits.
            // The byte 5 gives (5 + -10) × 0.5 = -2.5.
            points.ProcessBinary(null, new List<E57Buffer> { new E57Buffer(BitConverter.GetBytes(2.5)), new E57Buffer(new byte[] { 5 }) });
            Assert.Equal(new[] { 2.5, -2.5 }, new[] { points.points[0].cartesianX, points.points[0].cartesianY });
            // A 5-bit value whose last bits come in the next packet is read whole.
            points.points.Clear(); points.recordCount = 2;
            // The byte 197 gives 5 in its low 5 bits, hence -2.5 for the first record, and only 3
            // more bits for the second. The appended byte 3 completes that value: 6 + 3·8 = 30,
            // and (30 - 10) × 0.5 = 10.
            var streams = new List<E57Buffer> { new E57Buffer(BitConverter.GetBytes(2.5).Concat(BitConverter.GetBytes(3.5)).ToArray()), new E57Buffer(new byte[] { 197 }) };
            points.ProcessBinary(null, streams);
            streams[0].Append(new byte[0]); streams[1].Append(new byte[] { 3 });
            points.ProcessBinary(null, streams);
            Assert.Equal(new[] { -2.5, 10 }, points.points.Select(p => p.cartesianY));
            // A ScaledInteger spherical range is kept, and padding at the stream end adds no record.
            points.points.Clear(); points.recordCount = 1; points.Prototypes.RemoveAt(0); points.Prototypes[0]._FieldName = "sphericalRange";
            points.ProcessBinary(null, new List<E57Buffer> { new E57Buffer(new byte[] { 30, 0 }) });
            Assert.Equal(10, points.points.Single().sphericalRange);
        }

        private const string E57Xml = "<e57Root type=\"Structure\" xmlns=\"http://www.astm.org/COMMIT/E57/2010-e57-v1.0\">"
            + "<formatName type=\"String\">ASTM E57 3D Imaging Data File</formatName><guid type=\"String\">root</guid>"
            + "<versionMajor type=\"Integer\">1</versionMajor><versionMinor type=\"Integer\">0</versionMinor>"
            + "<data3D type=\"Vector\"><vectorChild type=\"Structure\"><guid type=\"String\">scan</guid>"
            + "<originalGuids type=\"Vector\"><vectorChild type=\"String\">old</vectorChild></originalGuids>"
            + "<intensityLimits type=\"Structure\"><intensityMinimum type=\"ScaledInteger\" scale=\"0.1\">0</intensityMinimum>"
            + "<intensityMaximum type=\"ScaledInteger\" scale=\"0.1\">4</intensityMaximum></intensityLimits>"
            + "<points type=\"CompressedVector\" fileOffset=\"0\" recordCount=\"1\"><prototype type=\"Structure\"><cartesianX type=\"Float\"/>"
            + "<cartesianY type=\"ScaledInteger\" minimum=\"-10\" maximum=\"10\" scale=\"0.5\"/></prototype><codecs type=\"Vector\"/></points>"
            + "</vectorChild></data3D></e57Root>";

        /// <summary>A file of ../shared/testdata beside the project (tests run from deep inside bin/).</summary>
        private static string SharedTestData(params string[] names)
        {
            // Climbs from the test assembly's folder until a parent has the sibling
            // shared/testdata folder, then builds the path of the named file below it.
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (!Directory.Exists(Path.Combine(dir.FullName, "..", "shared", "testdata")))
                dir = dir.Parent;
            return Path.Combine(new[] { dir.FullName, "..", "shared", "testdata" }.Concat(names).ToArray());
        }

        private static void PodBlock(BinaryWriter w, uint code, byte[] data = null, Action nested = null)
        {
            // Each block is written as its code, the length of its own data and the data, then any
            // nested blocks, then a closing tag: the same code with the top bit set and a length
            // of 0.
            w.Write(code); w.Write(data?.Length ?? 0);
            if (data != null) w.Write(data);
            nested?.Invoke();
            w.Write(code | 0x80000000); w.Write(0);
        }

        private static byte[] Bytes<T>(params T[] values) where T : struct
        {
            // Copies the raw bytes of the value array; three ints give 12 bytes, and the nine
            // vertex floats give 36. Buffer.BlockCopy works on primitive arrays only.
            var bytes = new byte[values.Length * System.Runtime.InteropServices.Marshal.SizeOf(typeof(T))];
            Buffer.BlockCopy(values, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        [Fact]
        public void PodMeshGivesItsVerticesAndFace()
        {
            string file = Path.Combine(_Dir, "tri.pod");
            // Three vertices (0,0,0), (2,0,1) and (0,3,1). The index block gives the single face
            // as 2, 0, 1.
            float[] verts = { 0, 0, 0, 2, 0, 1, 0, 3, 1 };
            using (var w = new BinaryWriter(File.Create(file)))
            {
                PodBlock(w, PodFileReader.BLOCK_VERSION, Encoding.ASCII.GetBytes("AB.POD.2.0\0"));
                PodBlock(w, PodFileReader.BLOCK_SCENE, null, () =>
                {
                    PodBlock(w, PodFileReader.BLOCK_NUM_MESHES, Bytes(1u));
                    PodBlock(w, PodFileReader.BLOCK_MESH, null, () =>
                    {
                        PodBlock(w, PodFileReader.BLOCK_NUM_VERTICES, Bytes(3u));
                        PodBlock(w, PodFileReader.BLOCK_NUM_FACES, Bytes(1u));
                        PodBlock(w, PodFileReader.BLOCK_VERTEX_INDEX_LIST, null, () =>
                        {
                            PodBlock(w, PodFileReader.BLOCK_POD_DATA_TYPE, Bytes(17u));
                            PodBlock(w, PodFileReader.BLOCK_DATA_BLOCK, Bytes(2, 0, 1));
                        });
                        PodBlock(w, PodFileReader.BLOCK_VERTEX_LIST, null, () =>
                        {
                            PodBlock(w, PodFileReader.BLOCK_POD_DATA_TYPE, Bytes(1u));
                            PodBlock(w, PodFileReader.BLOCK_NUM_COMPONENTS, Bytes(3u));
                            PodBlock(w, PodFileReader.BLOCK_STRIDE, Bytes(12u));
                            PodBlock(w, PodFileReader.BLOCK_DATA_BLOCK, Bytes(0u));
                        });
                        // The vertex coordinates are stored as one interleaved float list. The
                        // vertex-list block above describes how to read them from it, and each
                        // vertex must come back exactly as written.
                        PodBlock(w, PodFileReader.BLOCK_INTERLEAVED_DATA_LIST, Bytes(verts));
                    });
                });
            }

            var reader = new PodFileReader(file);
            Assert.True(reader.HasData);
            PodFileMesh mesh = reader.Root.Scene.Meshes.Single();
            Assert.Equal(3u, mesh.NumVertices);
            for (int i = 0; i < 3; i++)
            {
                T3DVector p = mesh.GetPoint(i);
                Assert.Equal(new double[] { verts[i * 3], verts[i * 3 + 1], verts[i * 3 + 2] }, new[] { p.X, p.Y, p.Z });
            }
            mesh.GetFace(0, out int v1, out int v2, out int v3);
            Assert.Equal(new[] { 2, 0, 1 }, new[] { v1, v2, v3 });
        }

        private const string Utm33N = "PROJCS[\"WGS 84 / UTM zone 33N\",GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Transverse_Mercator\"],PARAMETER[\"latitude_of_origin\",0],PARAMETER[\"central_meridian\",15],PARAMETER[\"scale_factor\",0.9996],PARAMETER[\"false_easting\",500000],PARAMETER[\"false_northing\",0],UNIT[\"metre\",1]]";

        [Fact]
        public void UtmAndWktAgreeAndGoBack()
        {
            const double lat = 5.5, lon = 17.9; // 2.9 degrees off the central meridian
            var utm = new EVUTMCalc(33, true);
            // Both routes must agree to within 3 cm at 2.9° from the central meridian. The WKT
            // transform's second argument, 100, is subtracted from the height, so 150 comes back
            // as 50.
            utm.GeoToUTM(lat, lon, out double easting, out double northing);

            var wkt = new WKTTransform(Utm33N, 100);
            var local = new T3DVector();
            wkt.Transform(new EVGeoCoordinate(lon, lat, 150), local);
            Assert.Equal(local.X, easting, 0.03);
            Assert.Equal(local.Y, northing, 0.03);
            Assert.Equal(50, local.Z, 6);

            // Both inverses must return the starting latitude and longitude to 6 decimal places.
            utm.UtmToGeo(easting, northing, out double lat2, out double lon2);
            Assert.Equal(lat, lat2, 6);
            Assert.Equal(lon, lon2, 6);
            var geo = new EVGeoCoordinate();
            wkt.Inverse(local, geo);
            Assert.Equal(lat, geo.Latitude, 6);
            Assert.Equal(lon, geo.Longitude, 6);
        }

        [Fact]
        public void LocalCartesianFitsThreeKnownPoints()
        {
            // A mine grid where longitude and latitude are affine in easting and northing.
            Func<double, double, (double lon, double lat)> geo = (e, n) => (120 + 1e-5 * e - 2e-6 * n, -30 + 3e-6 * e + 9e-6 * n);
            var p1 = geo(1000, 5000); var p2 = geo(3000, 5200); var p3 = geo(1500, 8000);
            // Three geographic points with their known eastings and northings, then an elevation
            // offset of 10 that turns a height of 25 into 15.
            var t = new LocalCartesianTransform(p1.lat, p1.lon, p2.lat, p2.lon, p3.lat, p3.lon, 1000, 5000, 3000, 5200, 1500, 8000, 10);
            Assert.True(t.IsValid);

            var q = geo(2222, 6666);
            var local = new T3DVector();
            t.Transform(new EVGeoCoordinate(q.lon, q.lat, 25), local);
            Assert.Equal(2222, local.X, 4);
            Assert.Equal(6666, local.Y, 4);
            Assert.Equal(15, local.Z, 6);

            // The local points (0,0), (1,1) and (2,2) lie on one line, so no fit exists and the
            // transform reports invalid.
            var collinear = new LocalCartesianTransform(p1.lat, p1.lon, p2.lat, p2.lon, p3.lat, p3.lon, 0, 0, 1, 1, 2, 2, 0);
            Assert.False(collinear.IsValid);
        }

        [Fact]
        public void GeoTiffSizeAndCornersComeFromItsTags()
        {
            string file = Path.Combine(_Dir, "geo.tif");
            // LibTiff writes the GeoTIFF tags once it knows them; the reader reads them as unknown tags.
            Tiff.TiffExtendProc previous = null;
            // Registers the two GeoTIFF double-array tags so LibTiff will write them, and calls
            // any extender that was already set so its tags stay registered. The earlier extender
            // is put back after the file is closed.
            previous = Tiff.SetTagExtender(t =>
            {
                t.MergeFieldInfo(new[]
                {
                    new TiffFieldInfo(TiffTag.GEOTIFF_MODELTIEPOINTTAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelTiepoint"),
                    new TiffFieldInfo(TiffTag.GEOTIFF_MODELPIXELSCALETAG, -1, -1, TiffType.DOUBLE, FieldBit.Custom, false, true, "ModelPixelScale")
                }, 2);
                previous?.Invoke(t);
            });
            using (Tiff tif = Tiff.Open(file, "w"))
            {
                tif.SetField(TiffTag.IMAGEWIDTH, 20);
                tif.SetField(TiffTag.IMAGELENGTH, 10);
                tif.SetField(TiffTag.BITSPERSAMPLE, 8);
                tif.SetField(TiffTag.SAMPLESPERPIXEL, 1);
                tif.SetField(TiffTag.PHOTOMETRIC, Photometric.MINISBLACK);
                tif.SetField(TiffTag.ROWSPERSTRIP, 10);
                // Raster (0,0) is tied to the model point (500000, 7000000), with pixels 0.5 wide
                // and 2 high. The far corner is then 500000 + 20 × 0.5 = 500010 and 7000000 - 10 ×
                // 2 = 6999980, since model Y falls as rows go down.
                tif.SetField(TiffTag.GEOTIFF_MODELTIEPOINTTAG, 6, new double[] { 0, 0, 0, 500000, 7000000, 0 });
                tif.SetField(TiffTag.GEOTIFF_MODELPIXELSCALETAG, 3, new double[] { 0.5, 2, 0 });
                // A single strip of 20 × 10 one-byte pixels, which is 200 bytes.
                tif.WriteEncodedStrip(0, new byte[200], 200);
            }
            Tiff.SetTagExtender(previous);

            // Width, height and both corners come from the tags alone, and geoCoords must come
            // back false for this file.
            Assert.True(GeoTiffImporter.GetImageSize(file, out long width, out long height, out T3DVector c1, out T3DVector c2, out bool geoCoords));
            Assert.Equal(20, width);
            Assert.Equal(10, height);
            Assert.Equal(new[] { 500000.0, 7000000.0 }, new[] { c1.X, c1.Y });
            Assert.Equal(new[] { 500010.0, 6999980.0 }, new[] { c2.X, c2.Y });
            Assert.False(geoCoords);
        }
    }
}
