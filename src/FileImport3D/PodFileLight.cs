/*
 * Parses one light's child blocks from the shared PodFileReader, straight from the constructor,
 * and keeps only the target object index. Every other start block goes to PodFileIgnoreBlock.
 * Reading stops at the end header whose code is BLOCK_LIGHT, which leaves the stream just past it
 * for the scene parser.
 */
using System;

namespace Galmevo.EVLibrary.FileImport3D
{
    class PodFileLight
    {
        PodFileReader _br;
        uint _TargetObjectIndex;

        public PodFileLight(PodFileReader br)
        {
            _br = br;

            ReadFile();
        }

        void ReadFile()
        {
            Console.WriteLine("Reading Light");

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
                        case PodFileReader.BLOCK_LIGHT_TARGET_OBJECT_INDEX:
                            _TargetObjectIndex = _br.ReadUnsignedInteger(length);
                            break;

                        default:
                            new PodFileIgnoreBlock(_br, code, length);
                            break;
                    }
                }
                else
                {
                    // End headers of nested blocks are skipped by their length, and the loop goes
                    // on.
                    _br.ReadBytes(length);

                    if (code == PodFileReader.BLOCK_LIGHT)
                    {
                        break;
                    }
                }
            }
        }
    }
}
