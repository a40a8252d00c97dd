/*
 * Parses one mesh's child blocks from the shared PodFileReader as soon as it is constructed, until
 * the end header coded BLOCK_MESH. It stores the counts, the strip data, the unpack matrix, the
 * raw interleaved byte buffer and a PodFileDataBlock for each of the index, vertex, normal,
 * tangent, binormal and colour lists. Afterwards GetPoint and GetFace answer per-vertex and
 * per-face queries. Positions are decoded from the interleaved buffer using the vertex list's
 * offset and stride, and face corners come from the vertex index list, so both depend on the
 * matching blocks having appeared in the file.
 */
using System;

namespace Galmevo.EVLibrary.FileImport3D
{
    class PodFileMesh
    {
        PodFileReader _br;

        uint _NumVertices;
        uint _NumFaces;

        PodFileDataBlock _VertexIndexList;
        uint[] _StripLength;
        uint _NumStrips;
        PodFileDataBlock _VertexList;
        PodFileDataBlock _NormalList;
        PodFileDataBlock _TangentList;
        PodFileDataBlock _BinormalList;
        PodFileDataBlock _VertexColorList;

        /// <summary>
        /// Raw bytes of the interleaved block. GetFloat decodes every position from here, so this
        /// block must have been read before GetPoint is called.
        /// </summary>
        byte[] _InterleavedDataList;

        /// <summary>
        /// Filled row by row from a 16-float block. It stays null if that block is absent or holds
        /// a different number of floats.
        /// </summary>
        float[,] _UnpackMatrix;

        public uint NumVertices
        {
            get { return _NumVertices; }
        }

        public uint NumFaces
        {
            get { return _NumFaces; }
        }

        public PodFileMesh(PodFileReader br)
        {
            _br = br;

            ReadFile();
        }

        void ReadFile()
        {
            //  PODFile mesh specification:
            //  https://www.imgtec.com/developers/powervr-resources/developer-resources/documentation/
            //  Download:   PowerVR Insider SDK v.4.1, Feb 2015
            //  Directory:  Tools\PVRPOD
            //  Documentation:  readme.txt and examples

            Console.WriteLine("Reading Mesh");

            while (true)
            {
                bool isStart;
                uint code;
                int length;
                _br.ReadHeader(out isStart, out code, out length);

                if (isStart)
                {
                    switch (code)
                    {
                        case PodFileReader.BLOCK_NUM_VERTICES:
                            _NumVertices = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NUM_FACES:
                            _NumFaces = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_VERTEX_INDEX_LIST:
                            // The start block's own bytes are skipped first, and PodFileDataBlock
                            // then reads from the blocks that follow on the stream. The other
                            // attribute lists below use the same two steps.
                            _br.ReadBytes(length);
                            _VertexIndexList = new PodFileDataBlock(_br, code);
                            Console.WriteLine("VertexIndexList: " + _VertexIndexList.ToString());
                            break;

                        case PodFileReader.BLOCK_STRIP_LENGTH:
                            _StripLength = _br.ReadUIntArray(length);
                            break;

                        case PodFileReader.BLOCK_NUM_STRIPS:
                            _NumStrips = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_VERTEX_LIST:
                            _br.ReadBytes(length);
                            _VertexList = new PodFileDataBlock(_br, code);
                            Console.WriteLine("VertexList: " + _VertexList.ToString());
                            break;

                        case PodFileReader.BLOCK_NORMAL_LIST:
                            _br.ReadBytes(length);
                            _NormalList = new PodFileDataBlock(_br, code);
                            Console.WriteLine("NormalList: " + _NormalList.ToString());
                            break;

                        case PodFileReader.BLOCK_TANGENT_LIST:
                            _br.ReadBytes(length);
                            _TangentList = new PodFileDataBlock(_br, code);
                            Console.WriteLine("TangentList: " + _TangentList.ToString());
                            break;

                        case PodFileReader.BLOCK_BINORMAL_LIST:
                            _br.ReadBytes(length);
                            _BinormalList = new PodFileDataBlock(_br, code);
                            Console.WriteLine("BinormalList: " + _BinormalList.ToString());
                            break;

                        case PodFileReader.BLOCK_VERTEX_COLOR_LIST:
                            _br.ReadBytes(length);
                            _VertexColorList = new PodFileDataBlock(_br, code);
                            Console.WriteLine("VertexColorList: " + _VertexColorList.ToString());
                            break;

                        case PodFileReader.BLOCK_UNPACK_MATRIX:
                            float[] fom = _br.ReadFloatArray(length);
                            // Only a 4x4 matrix is accepted. Element i goes to row i / 4 and
                            // column i % 4, so i = 6 lands at [1, 2].
                            if (fom.Length == 16)
                            {
                                _UnpackMatrix = new float[4, 4];
                                for (int i = 0; i < fom.Length; i++)
                                {
                                    _UnpackMatrix[i / 4, i % 4] = fom[i];
                                }
                            }
                            break;

                        case PodFileReader.BLOCK_INTERLEAVED_DATA_LIST:
                            // Kept whole; the byte length is logged with thousands separators.
                            _InterleavedDataList = _br.ReadBytes(length);
                            Console.WriteLine("Interleaved data {0:n0}", length);
                            break;

                        default:
                            new PodFileIgnoreBlock(_br, code, length);
                            break;
                    }
                }
                else
                {
                    // End headers of nested blocks are skipped by their length; only BLOCK_MESH
                    // ends this mesh.
                    _br.ReadBytes(length);

                    if (code == PodFileReader.BLOCK_MESH)
                    {
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Prints index triples to the console. The limit min(_NumFaces, 15) applies to the index
        /// position i, which steps by 3. With _NumFaces = 4, i takes the values 0 and 3, so two
        /// rows print indices 0 to 5.
        /// </summary>
        void GetVertexIndices()
        {
            Console.WriteLine("Vertex Indices");
            if (_VertexIndexList.HasData && _VertexIndexList.IsInt)
            {
                for (int i = 0; i < Math.Min(_NumFaces, 15u); i += 3)
                {
                    Console.WriteLine($"{_VertexIndexList.GetData(i + 0):d}\t{_VertexIndexList.GetData(i + 1):d}\t{_VertexIndexList.GetData(i + 2):d}");
                }
            }
        }

        /// <summary>
        /// Reads component icomp of record irec as a 4-byte float at byte offset + stride * irec +
        /// 4 * icomp. With offset 0 and stride 12, record 2 component 1 starts at byte 28.
        /// </summary>
        float GetFloat(int irec, int icomp, int offset, int stride)
        {
            return BitConverter.ToSingle(_InterleavedDataList, offset + stride * irec + icomp * 4);
        }

        /// <summary>
        /// Prints the three components of up to 15 vertices through GetFloat.
        /// </summary>
        void GetVertices()
        {

            Console.WriteLine("Vertices");
            if (!_VertexList.HasData && _VertexList.IsFloat)
            {
                for (int i = 0; i < Math.Min(_NumVertices, 15u); i++)
                {
                    Console.WriteLine($"{GetFloat(i, 0, _VertexList.Offset, (int)_VertexList.Stride):f}\t{GetFloat(i, 1, _VertexList.Offset, (int)_VertexList.Stride):f}\t{GetFloat(i, 2, _VertexList.Offset, (int)_VertexList.Stride):f}");
                }
            }

        }

        /// <summary>
        /// Returns vertex i as x, y and z, taken from the first three float components of its
        /// record in the interleaved buffer.
        /// </summary>
        public T3DVector GetPoint(int i)
        {
            return new T3DVector(
                    GetFloat(i, 0, _VertexList.Offset, (int)_VertexList.Stride),
                    GetFloat(i, 1, _VertexList.Offset, (int)_VertexList.Stride),
                    GetFloat(i, 2, _VertexList.Offset, (int)_VertexList.Stride)
                );
        }

        /// <summary>
        /// Face i reads three consecutive entries of the index list, so face 2 reads entries 6, 7
        /// and 8. This arithmetic treats the list as separate triangles of three indices each.
        /// </summary>
        public void GetFace(int i, out int v1, out int v2, out int v3)
        {
            v1 = _VertexIndexList.GetData(i * 3);
            v2 = _VertexIndexList.GetData(i * 3 + 1);
            v3 = _VertexIndexList.GetData(i * 3 + 2);
        }
    }
}
