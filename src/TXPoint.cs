/*
 * Point with integer x and y and a floating-point z.
 */
namespace Galmevo.EVLibrary
{
    public class TXPoint
    {
        public int x;
        public int y;
        public double z;

        public TXPoint() { }
    }
}
