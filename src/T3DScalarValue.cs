namespace Galmevo.EVLibrary
{
    /// <summary>
    /// A point that carries a scalar value of its own (used instead of Z where a value is needed).
    /// </summary>
    public class T3DScalarValue : T3DVector
    {
        public double ScalarVal;
    }
}
