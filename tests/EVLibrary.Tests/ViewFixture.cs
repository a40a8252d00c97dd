using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using DevExpress.XtraBars;
using Galmevo.EVLibrary;
using Galmevo.WinForms;

namespace EVLibrary.Tests
{
    /// <summary>
    /// A host as jobs.md §1 sets one up: a shown Form with a BarManager, an EVOpenGLControl, a
    /// BaseEntityOwner with the standard layers, and a ToolManager with the select tool as default.
    /// Mouse and key input is raised through the control's own On* methods, as the control would.
    /// </summary>
    public sealed class ViewFixture : IDisposable
    {
        public sealed class InputGLControl : EVOpenGLControl
        {
            public void Down(MouseEventArgs e) => OnMouseDown(e);
            public void Up(MouseEventArgs e) => OnMouseUp(e);
            public void MoveMouse(MouseEventArgs e) => OnMouseMove(e);
            public void Clicked(MouseEventArgs e) => OnMouseClick(e);
            public void DoubleClicked(MouseEventArgs e) { OnDoubleClick(e); OnMouseDoubleClick(e); }
            public void Key(Keys key) => OnKeyDown(new KeyEventArgs(key));
        }

        public readonly Form Form = new Form { StartPosition = FormStartPosition.Manual, Location = Point.Empty, ClientSize = new Size(400, 300) };
        public readonly BarManager Bars = new BarManager();
        public readonly InputGLControl Glc = new InputGLControl { Dock = DockStyle.Fill };
        public readonly BaseEntityOwner Owner = new BaseEntityOwner();
        public readonly ToolManager Tm = new ToolManager();
        public readonly SelectTool Select;

        static ViewFixture()
        {
            AppUtils.UserData = new UserDataStore(null);
            EVDefinitions.InitialiseDefaults();
        }

        public ViewFixture()
        {
            Bars.Form = Form;
            foreach (string name in new[] { "mnuZoomAllTool", "mnuZoomInTool", "mnuZoomOutTool", "mnuUndoZoomTool", "mnuViewPlanView" })
                Item(name);
            Form.Controls.Add(Glc);
            Form.Show();
            Application.DoEvents();
            Glc.Perspective = false;

            SPLayerDefs.EnsureSPStandardLayersPresent(Owner.LayerManager);
            Owner.AttachView(Glc);
            Tm._BarManager = Bars;
            Tm._ParentForm = Form;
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

        public void MoveTo(Point p, MouseButtons b = MouseButtons.None) => Glc.MoveMouse(Args(p, b, 0));

        /// <summary>Move onto the point, press, click and release.</summary>
        public void Click(Point p)
        {
            MoveTo(p);
            Glc.Down(Args(p));
            Glc.Clicked(Args(p));
            Glc.Up(Args(p));
        }

        public void DoubleClick(Point p)
        {
            Click(p);
            Glc.Down(Args(p, MouseButtons.Left, 2));
            Glc.DoubleClicked(Args(p, MouseButtons.Left, 2));
            Glc.Up(Args(p, MouseButtons.Left, 2));
        }

        /// <summary>Press at one point, move in steps to the other and release there.</summary>
        public void Drag(Point from, Point to)
        {
            MoveTo(from);
            Glc.Down(Args(from));
            for (int i = 1; i <= 4; i++)
                MoveTo(new Point(from.X + (to.X - from.X) * i / 4, from.Y + (to.Y - from.Y) * i / 4), MouseButtons.Left);
            Glc.Up(Args(to));
        }

        public T3DVector World(Point p) => Glc.ScreenToWorld(p);

        /// <summary>
        /// Holds Ctrl down for Control.ModifierKeys, which Mono reads from its X11 key state table.
        /// </summary>
        public static void SetCtrl(bool down)
        {
            Assembly swf = typeof(Control).Assembly;
            object keyboard = swf.GetType("System.Windows.Forms.XplatUIX11").GetField("Keyboard", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
            byte[] table = (byte[])keyboard.GetType().GetField("key_state_table", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(keyboard);
            table[(int)Keys.ControlKey] = (byte)(down ? 0x80 : 0);
        }

        public void Dispose()
        {
            SetCtrl(false);
            Tm.Dispose();
            Form.Close();
            Form.Dispose();
        }
    }
}
