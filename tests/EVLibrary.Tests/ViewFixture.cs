using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraBars;
using Galmevo.EVLibrary;

namespace EVLibrary.Tests
{
    /// <summary>
    /// A host set up as the example EVViewer sets one up, on a GLView (shown Form, EVOpenGLControl, BaseEntityOwner):
    /// a BarManager, the standard layers, and a ToolManager with the select tool as default. Mouse
    /// and key input is raised through the control's own On* methods, as the control would.
    /// </summary>
    internal sealed class ViewFixture : IDisposable
    {
        public readonly GLView View = new GLView();
        public readonly BarManager Bars = new BarManager();
        public readonly ToolManager Tm = new ToolManager();
        public readonly SelectTool Select;

        public ViewFixture()
        {
            EVDefinitions.InitialiseDefaults();
            Bars.Form = View.Form;
            foreach (string name in new[] { "mnuZoomAllTool", "mnuZoomInTool", "mnuZoomOutTool", "mnuUndoZoomTool", "mnuViewPlanView" })
                Item(name);
            SPLayerDefs.EnsureSPStandardLayersPresent(Owner.LayerManager);
            Tm._BarManager = Bars;
            Tm._ParentForm = View.Form;
            Tm.ContextMenu = new PopupMenu { Manager = Bars };
            Tm.EntityOwner = Owner;
            Tm.EditView = Glc;
            Select = Add(new SelectTool(Item("mnuSelectTool")));
            Tm.DefaultTool = Tm.CurrentTool = Select;
            Glc.ToolManager = Tm;
            Glc._ViewportChanged = Tm.ViewportChanged;
            Owner.RefreshViews();
            // A 100 x 100 plan area around the origin fills the view.
            T3DRectPrism area = new T3DRectPrism();
            area.Include(-50, -50, 0);
            area.Include(50, 50, 0);
            Glc.ZoomAll(area);
        }

        public EVOpenGLControl Glc => View.Control;

        public BaseEntityOwner Owner => View.Owner;

        public T Item<T>(string name, T item) where T : BarItem
        {
            item.Name = name;
            Bars.Items.Add(item);
            return item;
        }

        public BarButtonItem Item(string name) => Item(name, new BarButtonItem(Bars, name));

        public T Add<T>(T tool) where T : BaseTool
        {
            Tm.AddTool(tool);
            return tool;
        }

        /// <summary>Clicks a bar item the way a tool bar button or menu entry does.</summary>
        public static void Press(BarItem item)
        {
            typeof(BarItem).GetMethod("PerformClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(item, new object[] { null });
        }

        private static MouseEventArgs Args(Point p, MouseButtons b = MouseButtons.Left, int clicks = 1) => new MouseEventArgs(b, clicks, p.X, p.Y, 0);

        /// <summary>Raises a control event through its protected On* method.</summary>
        private void Raise(string method, EventArgs e) => typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Glc, new object[] { e });

        public void MoveTo(Point p, MouseButtons b = MouseButtons.None) => Raise("OnMouseMove", Args(p, b, 0));

        public void Down(Point p) => Raise("OnMouseDown", Args(p));

        public void Key(Keys key) => Raise("OnKeyDown", new KeyEventArgs(key));

        /// <summary>Move onto the point, press, click and release.</summary>
        public void Click(Point p)
        {
            MoveTo(p);
            Raise("OnMouseDown", Args(p));
            Raise("OnMouseClick", Args(p));
            Raise("OnMouseUp", Args(p));
        }

        public void DoubleClick(Point p)
        {
            Click(p);
            Raise("OnMouseDown", Args(p, MouseButtons.Left, 2));
            Raise("OnDoubleClick", Args(p, MouseButtons.Left, 2));
            Raise("OnMouseDoubleClick", Args(p, MouseButtons.Left, 2));
            Raise("OnMouseUp", Args(p, MouseButtons.Left, 2));
        }

        /// <summary>Press at one point, move in steps to the other and release there.</summary>
        public void Drag(Point from, Point to)
        {
            MoveTo(from);
            Raise("OnMouseDown", Args(from));
            for (int i = 1; i <= 4; i++)
                MoveTo(new Point(from.X + (to.X - from.X) * i / 4, from.Y + (to.Y - from.Y) * i / 4), MouseButtons.Left);
            Raise("OnMouseUp", Args(to));
        }

        public T3DVector World(Point p) => Glc.ScreenToWorld(p);

        /// <summary>
        /// Holds a modifier (Ctrl, Shift) down for Control.ModifierKeys, which Mono reads from its X11
        /// key state table.
        /// </summary>
        public static void SetKey(Keys key, bool down)
        {
            Assembly swf = typeof(Control).Assembly;
            object keyboard = swf.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
            byte[] table = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(keyboard);
            table[(int)key] = (byte)(down ? 0x80 : 0);
        }

        public void Dispose()
        {
            SetKey(Keys.ControlKey, false);
            SetKey(Keys.ShiftKey, false);
            Tm.OwnerForceClose = true;
            Tm.Dispose();
            View.Dispose();
        }
    }
}
