/*
 * Parses a scene's child blocks from the shared PodFileReader inside the constructor. Colours,
 * object counts and scene flags are stored directly. Each camera, light, mesh or node start block
 * hands the stream to a new child parser, which is added to the matching list. Each child parser
 * reads up to its own end header, so this loop resumes with the block after it. Reading stops at
 * the end header coded BLOCK_SCENE.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

namespace Galmevo.EVLibrary.FileImport3D
{
    class PodFileScene
    {
        PodFileReader _br;

        /// <summary>
        /// Public fields filled as blocks arrive; any count whose block is absent stays 0.
        /// </summary>
        public Color _ClearColour;
        public Color _AmbientColour;
        public uint _NumCameras;
        public uint _NumLights;
        public uint _NumMeshes;
        public uint _NumNodes;
        public uint _NumMeshNodes;
        public uint _NumTextures;
        public uint _NumMaterials;
        public uint _NumFrames;
        uint _SceneFlags;

        /// <summary>
        /// Filled in file order, one entry per child start block. The list sizes need not match the
        /// _Num counts, which are read separately.
        /// </summary>
        List<PodFileCamera> _Cameras = new List<PodFileCamera>();
        List<PodFileLight> _Lights = new List<PodFileLight>();
        List<PodFileMesh> _Meshes = new List<PodFileMesh>();
        List<PodFileNode> _Nodes = new List<PodFileNode>();

        public PodFileScene(PodFileReader br)
        {
            _br = br;

            ReadFile();
        }

        /// <summary>
        /// Based on the stored mesh count, not on how many meshes were actually parsed into
        /// _Meshes.
        /// </summary>
        public bool HasData
        {
            get
            {
                return _NumMeshes != 0;
            }
        }

        public List<PodFileMesh> Meshes => _Meshes;

        void ReadFile()
        {
            Console.WriteLine("Begin Scene");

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
                        case PodFileReader.BLOCK_CLEAR_COLOUR:
                            // Colours are read with ReadSingle directly, so FloatAsFixed never
                            // affects them.
                            _ClearColour = _br.ReadColour(length);
                            break;

                        case PodFileReader.BLOCK_AMBIENT_COLOUR:
                            _AmbientColour = _br.ReadColour(length);
                            break;

                        case PodFileReader.BLOCK_NUM_CAMERAS:
                            _NumCameras = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NUM_LIGHTS:
                            _NumLights = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NUM_MESHES:
                            _NumMeshes = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NUM_NODES:
                            _NumNodes = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NUM_MESH_NODES:
                            _NumMeshNodes = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NUM_TEXTURES:
                            _NumTextures = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NUM_MATERIALS:
                            _NumMaterials = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NUM_FRAMES:
                            _NumFrames = _br.ReadUnsignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_CAMERA:
                            // The start block's own bytes are skipped before the child parser
                            // reads the nested blocks that follow. The light, mesh and node cases
                            // do the same.
                            _br.ReadBytes(length);
                            _Cameras.Add(new PodFileCamera(_br));
                            break;

                        case PodFileReader.BLOCK_LIGHT:
                            _br.ReadBytes(length);
                            _Lights.Add(new PodFileLight(_br));
                            break;

                        case PodFileReader.BLOCK_MESH:
                            _br.ReadBytes(length);
                            _Meshes.Add(new PodFileMesh(_br));
                            break;

                        case PodFileReader.BLOCK_NODE:
                            _br.ReadBytes(length);
                            _Nodes.Add(new PodFileNode(_br));
                            break;

                        case PodFileReader.BLOCK_SCENE_FLAGS:
                            // Bit 0 switches the reader to 16.16 fixed-point floats for every
                            // ReadFloat after this point. Floats read before this block in the
                            // file were decoded as IEEE singles and stay that way.
                            _SceneFlags = _br.ReadUnsignedInteger(length);

                            _br.FloatAsFixed = ((_SceneFlags & 1u) != 0);
                            break;

                        default:
                            // Unknown codes inside the scene are handed to PodFileIgnoreBlock with
                            // their length.
                            new PodFileIgnoreBlock(_br, code, length);
                            break;
                    }
                }
                else
                {
                    // End headers of nested blocks are skipped; only BLOCK_SCENE finishes the
                    // scene.
                    _br.ReadBytes(length);

                    if (code == PodFileReader.BLOCK_SCENE)
                    {
                        break;
                    }
                }
            }

            Console.WriteLine("End Scene");
        }
    }
}
