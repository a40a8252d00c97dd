/*
 * Parses one scene-graph node's child blocks from the shared PodFileReader inside the constructor.
 * It keeps the node's index, name, material index and parent index, and passes any other start
 * block to PodFileIgnoreBlock. Reading ends at the end header coded BLOCK_NODE.
 */
using System;

namespace Galmevo.EVLibrary.FileImport3D
{
    class PodFileNode
    {
        PodFileReader _br;

        int _NodeIndex;
        string _NodeName;
        int _MaterialIndex;
        int _ParentIndex;

        public PodFileNode(PodFileReader br)
        {
            _br = br;

            ReadFile();
        }

        void ReadFile()
        {
            Console.WriteLine("Reading Node");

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
                        case PodFileReader.BLOCK_NODE_INDEX:
                            // Indices are read as signed 32-bit values, so a negative value can be
                            // stored. ReadSignedInteger needs a length of at least 4.
                            _NodeIndex = _br.ReadSignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_NODE_NAME:
                            // Every character read is kept, so any trailing null characters stay
                            // part of the name.
                            _NodeName = _br.ReadString(length);
                            break;

                        case PodFileReader.BLOCK_MATERIAL_INDEX:
                            _MaterialIndex = _br.ReadSignedInteger(length);
                            break;

                        case PodFileReader.BLOCK_PARENT_INDEX:
                            _ParentIndex = _br.ReadSignedInteger(length);
                            break;

                        default:
                            new PodFileIgnoreBlock(_br, code, length);
                            break;
                    }
                }
                else
                {
                    // Nested end headers are skipped; only BLOCK_NODE stops the loop.
                    _br.ReadBytes(length);

                    if (code == PodFileReader.BLOCK_NODE)
                    {
                        break;
                    }
                }
            }
        }
    }

}
