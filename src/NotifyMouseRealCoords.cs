/*
 * Notification carrying the world-space X, Y and Z under the pointer, posted by ToolManager as the
 * mouse moves or rests.
 */
using Galmevo.WinForms;

namespace Galmevo.EVLibrary
{
    public class NotifyMouseRealCoords : NotificationMessage
    {
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
        public NotifyMouseRealCoords(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
            // Unlike the Inform messages, this sets Supercedes to true.
            Supercedes = true;
        }
    }
}
