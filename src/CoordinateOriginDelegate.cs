namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Method used to retrieve a PMV blast origin for any object that must calculate relative coordinates.
    /// </summary>
    /// <returns>The coordinate origin to be used.</returns>
    public delegate T3DVector CoordinateOriginDelegate ();
}
