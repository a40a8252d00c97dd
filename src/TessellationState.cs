/*
 * Three tessellation states: none yet, valid, or invalid.
 */
namespace Galmevo.EVLibrary
{
    internal enum TessellationState
    {
        NoTessellation,
        ValidTessellation,
        InvalidTessellation
    }
}
