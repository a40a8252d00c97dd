namespace Galmevo.EVLibrary
{
    // returns how a particular side is clipped
    public enum ClippingEdge { Left, Right, Top, Bottom }
    
    /// <summary>
    /// Plane coefficients in the form ax + by + cz + d = 0.
    /// </summary>
    public struct PlaneEquation
    {
        public double a;
        public double b;
        public double c;
        public double d;
    }

}
