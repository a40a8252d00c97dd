namespace Galmevo.EVLibrary.Coordinates
{
    /// <summary>
    /// Converts between geographic coordinates and local (project) coordinates.
    /// </summary>
    public interface IEVGeoTransform
    {
        /// <summary>Geographic to local: fills local from geo.</summary>
        void Transform(EVGeoCoordinate geo, T3DVector local);

        /// <summary>Local to geographic: fills geo from local.</summary>
        void Inverse(T3DVector local, EVGeoCoordinate geo);
    }
}
