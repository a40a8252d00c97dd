using OpenTK;

namespace Galmevo.EVLibrary.Classes
{
    public struct ObjSimpleVertex
    {
        /// <summary>
        /// Layout sets vertex buffer stride: normal first, then position.
        /// </summary>
        public Vector3 Normal;    // Vertex normal.
        public Vector3 Vertex;    // Vertex position.
    }

    public struct ObjQuad
    {
        public int Index0;
        public int Index1;
        public int Index2;
        public int Index3;
    }

    public struct ObjColorVertex
    {
        /// <summary>
        /// Colour comes before position in the buffer layout.
        /// </summary>
        public Vector3 Color;     // Vertex color.
        public Vector3 Vertex;    // Vertex position.
    };

    public struct ObjColor4Vertex
    {
        public Byte4 Color;       // Vertex color.
        public Vector3 Vertex;    // Vertex position.
    };
}
