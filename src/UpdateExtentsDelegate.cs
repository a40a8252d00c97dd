/*
 * Callback signature taking a T3DRectPrism and returning nothing.
 */
namespace Galmevo.EVLibrary
{
    public delegate void UpdateExtentsDelegate (T3DRectPrism rect);
}
