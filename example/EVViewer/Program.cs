/*
 * Starts a Windows Forms viewer. Main enables visual styles, sets the library defaults and runs
 * one ViewerForm, which it publishes as AppUtils.MainForm and disposes when the message loop ends.
 * ViewerForm builds a DevExpress tool bar, the OpenGL view and the layer panel, puts the standard
 * layers into one entity owner, attaches both views to that owner and registers the drawing,
 * measuring and view tools with a ToolManager. Each tool's button is made on the bar. The print
 * preview joins EntityPrinter, which paints the page, to ViewPrintManager, which hosts that
 * drawing in a printable panel.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.XtraBars;
using DevExpress.XtraPrinting;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Forms;
using Galmevo.WinForms;

namespace EVViewer
{
    static class Program
    {
        /// <summary>
        /// Windows Forms needs the UI thread to be a single-threaded apartment for the clipboard,
        /// drag-and-drop and common dialogs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // This must run before any control is created, so it comes before the form is built.
            Application.EnableVisualStyles();
            // The library defaults are set before the form's constructor creates the view, tools
            // and layers.
            EVDefinitions.InitialiseDefaults();
            using (ViewerForm form = new ViewerForm())
            {
                // The form is published before the message loop starts, so code running during Run
                // can reach it through AppUtils.
                AppUtils.MainForm = form;
                Application.Run(form);
            }
        }
    }

    /// <summary>
    /// The host: a tool bar, the 3D view and the layer panel, joined to one entity owner.
    /// </summary>
    public class ViewerForm : Form
    {
        public readonly BarManager BarManager = new BarManager();
        public readonly EVOpenGLControl View = new EVOpenGLControl { Dock = DockStyle.Fill };
        public readonly ucLayerManager LayerPanel = new ucLayerManager { Dock = DockStyle.Right, Width = 280 };
        public readonly BaseEntityOwner Owner = new BaseEntityOwner();
        public readonly ToolManager Tools = new ToolManager();
        /// <summary>
        /// AddItem puts every button on this bar, so no Item or CheckItem call may come before the
        /// bar is created in the constructor.
        /// </summary>
        private readonly Bar _Bar;

        public ViewerForm()
        {
            Text = "EVViewer";
            Size = new Size(1200, 760);
            BarManager.Form = this;
            _Bar = new Bar(BarManager, "Tools") { DockStyle = BarDockStyle.Top };
            // WinForms lays out docked controls from the last added to the first. The bar dock and
            // the panel therefore take their edges, and the Fill view, added first, gets the space
            // that remains.
            Controls.Add(View);
            Controls.Add(LayerPanel);
            BarDockControl barDock = new BarDockControl { Dock = DockStyle.Top };
            BarManager.DockControls.Add(barDock);
            Controls.Add(barDock);

            // The standard layers go into the owner's layer manager before the views are attached
            // to it.
            SPLayerDefs.EnsureSPStandardLayersPresent(Owner.LayerManager);
            Owner.AttachView(View);
            Owner.AttachView(LayerPanel);

            Tools._BarManager = BarManager;
            Tools._ParentForm = this;
            Tools.ContextMenu = new PopupMenu();
            Tools.EntityOwner = Owner;
            Tools.EditView = View;
            SelectTool select = new SelectTool(Item("mnuSelectTool"));
            AddTools(select, new EVBaseSelectTool(Item("mnuBaseSelectTool")), new PointTool(Item("mnuPointTool")),
                new PolylineTool(Item("mnuPointsTool"), PolylineClassType.Points), new PolylineTool(Item("mnuPolylineTool"), PolylineClassType.Polyline),
                new PolylineTool(Item("mnuPolygonTool"), PolylineClassType.Polygon), new SimpleLineTool(Item("mnuSimpleLineTool")),
                new ArrowTool(Item("mnuArrowTool")), new CircleTool(Item("mnuCircleTool")), new TextTool(Item("mnuTextTool")),
                new SimpleTextTool(Item("mnuSimpleTextTool")), new EVNorthPointTool(Item("mnuNorthPointTool")),
                new MeasurementTool(Item("mnuMeasureTool")), new MeasurementTool(Item("mnuDimensionTool"), true),
                new EVPanTool(Item("mnuPanTool")), new EVZoomTool(Item("mnuZoomTool")), new EVRotate3DTool(Item("mnuRotate3DTool")),
                new EVNorthTool(Item("mnuNorthTool")), new EVZoomInTool(Item("mnuZoomInTool")), new EVZoomOutTool(Item("mnuZoomOutTool")),
                new EVZoomAllTool(Item("mnuZoomAllTool")), new EVUndoZoomTool(Item("mnuUndoZoomTool")),
                new EVRotateViewsTool(Item("mnuRotateViewsTool")), new EVGridTool(CheckItem("mnuGridTool")),
                new EVAxesTool(CheckItem("mnuAxesTool")), new NullTool(Item("mnuNullTool")));
            // The chained assignment makes the select tool both the default tool and the starting
            // tool.
            Tools.DefaultTool = Tools.CurrentTool = select;
            // View buttons are not tools: each gets a caption and a click handler. The plan view
            // button passes index 1 to SetViewByIndex.
            Item("mnuViewPlanView", "Plan view").ItemClick += (s, e) => View.SetViewByIndex(1);
            // Each click builds a new printing system, printer and print manager, so no print
            // state carries over between previews. The view serves as the print viewport.
            Item("mnuPrintPreview", "Print preview").ItemClick += (s, e) =>
                new ViewPrintManager(new PrintingSystem(), new EntityPrinter(Owner, View), View).ShowPreview(this);
            // The tools fill the context menu; the host shows it on a right click, as a bar manager does.
            View.MouseUp += (s, e) =>
            {
                // Only the right button opens the menu, placed at the mouse's screen position.
                if (e.Button == MouseButtons.Right)
                    Tools.ContextMenu.ShowPopup(MousePosition);
            };
            View.ToolManager = Tools;
            LayerPanel.ToolManager = Tools;
            // The tool manager's ViewportChanged method is handed to the view as its viewport
            // callback.
            View._ViewportChanged = Tools.ViewportChanged;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // The view's viewport exists once it has loaded; pan and rotate need an orthographic view.
            View.Perspective = false;
            // The views are refreshed after the projection change so they redraw with the
            // orthographic projection.
            Owner.RefreshViews();
        }

        private void AddTools(params BaseTool[] tools)
        {
            // Every tool reaches the tool manager in the order given. Design tools with a
            // BarButtonItem are first made check buttons.
            foreach (BaseTool tool in tools)
            {
                // Design tools are check buttons of one group: pressing one releases the others.
                if (tool.ToolType == ToolMode.Design && tool.Button is BarButtonItem item)
                {
                    item.ButtonStyle = BarButtonStyle.Check;
                    // BarCheckItem buttons, such as those of the grid and axes tools, fail the
                    // BarButtonItem test and are never put in this group.
                    item.GroupIndex = 1;
                }
                Tools.AddTool(tool);
            }
        }

        /// <summary>
        /// Tool buttons are made without a caption; only the view buttons pass one.
        /// </summary>
        private BarButtonItem Item(string name, string caption = null)
        {
            return AddItem(new BarButtonItem(BarManager, caption), name);
        }

        private BarCheckItem CheckItem(string name)
        {
            return AddItem(new BarCheckItem(BarManager, false), name);
        }

        /// <summary>
        /// The item is named, registered with the bar manager and placed on the bar. It comes back
        /// with its own type so callers can attach handlers.
        /// </summary>
        private T AddItem<T>(T item, string name) where T : BarItem
        {
            item.Name = name;
            BarManager.Items.Add(item);
            _Bar.AddItem(item);
            return item;
        }
    }

    /// <summary>
    /// What a printed page shows: the grid, the visible entities and the axes of the view.
    /// </summary>
    public class EntityPrinter : IScalePrint
    {
        private readonly IEntityOwner _Owner;
        private readonly EVOpenGLControl _View;

        public EntityPrinter(IEntityOwner owner, EVOpenGLControl view)
        {
            _Owner = owner;
            _View = view;
        }

        public void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint)
        {
            // The drawing order is grid, then entities, then axes, so later drawing covers earlier
            // drawing on the page.
            _View.PrintGrid(gr, rect, viewport);
            // Only entities the layer manager reports as visible are printed, each through its own
            // PrintRender.
            foreach (BaseEntity entity in _Owner.LayerManager.EnumerateVisibleEntities())
                entity.PrintRender(gr, rect, viewport, screenPrint);
            _View.PrintAxes(gr, rect, viewport.BlackAndWhite, 0, true);
        }

        public object GetAfterPrintRenderData()
        {
            return null;
        }
    }

    /// <summary>
    /// The library's scale print manager with the printable panel and link it leaves to its caller.
    /// </summary>
    public class ViewPrintManager : BaseScalePrintManager
    {
        public ViewPrintManager(PrintingSystem printingSystem, IScalePrint drawer, IScalePrintViewport viewport)
        {
            BlastPrintingSystem = printingSystem;
            _BlastDesignPanel = new userPrintablePanel(drawer, viewport);
            _PrintableComponentLink = new PrintableComponentLink(printingSystem) { Component = _BlastDesignPanel };
            // The printing system, panel and link fields are all set before DefaultSettings is
            // called.
            DefaultSettings();
        }
    }
}
