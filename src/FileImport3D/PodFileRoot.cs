/*
 * Reads the top level of a POD file until the stream ends. It keeps the version, export-options
 * and history strings, and builds the PodFileScene when its start block appears. Other start
 * blocks go to PodFileIgnoreBlock.
 */
using System;

namespace Galmevo.EVLibrary.FileImport3D
{
    class PodFileRoot
    {
        PodFileReader _br;

        string _Header;
        string _ExportOptions;
        string _History;

        PodFileScene _Scene;

        public PodFileRoot(PodFileReader br)
        {
            _br = br;
            ReadFile();
        }

        /// <summary>
        /// Delegates to the scene, so it is false when no scene block was found or the scene's mesh
        /// count is zero.
        /// </summary>
        public bool HasData
        {
            get
            {
                return (_Scene != null) && _Scene.HasData;
            }
        }

        public PodFileScene Scene
        {
            get { return _Scene; }
        }

        void ReadFile()
        {
            Console.WriteLine("Reading Header");

            while (!_br.EndOfFile)
            {
                bool isStart;
                uint code;
                int length;
                _br.ReadHeader(out isStart, out code, out length);

                if (isStart)
                {
                    switch (code)
                    {
                        case PodFileReader.BLOCK_VERSION:
                            _Header = _br.ReadString(length);
                            break;

                        case PodFileReader.BLOCK_SCENE:
                            // The camera, light, mesh and node blocks inside a scene have their
                            // length bytes skipped first, but the scene start block's length bytes
                            // are not skipped here. PodFileScene begins reading headers right
                            // after it.
                            _Scene = new PodFileScene(_br);
                            break;

                        case PodFileReader.BLOCK_EXPORT_OPTIONS:
                            _ExportOptions = _br.ReadString(length);
                            break;

                        case PodFileReader.BLOCK_HISTORY:
                            _History = _br.ReadString(length);
                            break;

                        default:
                            new PodFileIgnoreBlock(_br, code, length);
                            break;
                    }
                }
                else
                {
                    // Top-level end headers are skipped by their length, and reading continues
                    // until end of file.
                    _br.ReadBytes(length);

                    if (code == PodFileReader.BLOCK_SCENE)
                    {
                        Console.WriteLine("End scene");
                    }
                }
            }
        }
    }
}
