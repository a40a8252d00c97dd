/*
 * Callback signatures for hooks run after OpenGL rendering, around populating and showing
 * DevExpress popup menus, and after painting a print brick.
 */
using System.Drawing;

namespace Galmevo.EVLibrary
{
    public delegate void AfterRenderDelegate(EVOpenGLControl glControl);
    public delegate void AfterPopulatePopupDelegate(DevExpress.XtraBars.BarManager barManager, DevExpress.XtraBars.PopupMenu popup);
    public delegate void BeforePopupDelegate(DevExpress.XtraBars.BarManager barManager, DevExpress.XtraBars.PopupMenu popup);
    public delegate void AfterBrickPaint(Graphics gr, RectangleF rect, object data);
}
