namespace Galmevo.EVLibrary
{
    public enum PolylineClassType
    {
        /// <summary>
        /// Values are explicit and may be stored.
        /// </summary>
        Points = 0,
        Polyline = 1,
        Polygon = 2,
        /// <summary>A contour line: drawn as a polyline, never used as a breakline.</summary>
        Contour = 3
    }
}
