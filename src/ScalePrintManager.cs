/*
 * Builds DevExpress print documents whose page body is drawn by an IScalePrint drawer through an
 * IScalePrintViewport. userPrintablePanel is the IPrintable: when the printing system asks for the
 * Detail area, it places one PrintablePanelImageBrick over the client page or over a set
 * rectangle. At export time the brick's exporter renders into an off-screen bitmap, running the
 * before-paint callback, the drawer's PrintRender and the after-paint callback in that order, then
 * paints the bitmap onto the page. Viewports map world points to page points, either unchanged
 * (IdentityViewport) or through a transform and scale (DefaultReportViewport).
 * BaseScalePrintManager holds the printing system, the link and the paper settings, and rebuilds
 * the document when margins or page settings change.
 */
using DevExpress.XtraPrinting;
using DevExpress.XtraPrinting.BrickExporters;
using OpenTK.Graphics.OpenGL;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;

namespace Galmevo.EVLibrary
{
    //=================================================================
    /// <summary>Sets up the infrastructure</summary>
    [Serializable]
    public class userPrintablePanel : IPrintable
    {
        /// <summary>
        /// The drawer, viewport and callbacks are runtime-only and skipped by serialization;
        /// DrawBrick(RectangleF) hands them to the brick it creates.
        /// </summary>
        [NonSerialized]
        IScalePrint _Drawer; // provides draw routines
        [NonSerialized]
        IScalePrintViewport _Viewport;
        [NonSerialized]
        public AfterBrickPaint _BeforeBrickPaint;
        [NonSerialized]
        public AfterBrickPaint _AfterBrickPaint;

        /// <summary>
        /// Set by IBasePrintable.Initialize and by CreateArea; the DrawBrick overloads use both, so
        /// they work only after those calls.
        /// </summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private IPrintingSystem _PrintingSystem;
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private IBrickGraphics brickGraph;

        /// <summary>
        /// When left Empty, the Detail area uses the full client page size; otherwise this
        /// rectangle becomes the brick's bounds.
        /// </summary>
        [NonSerialized]
        public RectangleF _PrintDimensions = RectangleF.Empty;

        public userPrintablePanel(IScalePrint drawer, IScalePrintViewport viewport)
        {
            _Drawer = drawer;
            _Viewport = viewport;
        }

        /// <summary>
        /// Resets the viewport's print region to empty rectangles and a zero page height first,
        /// then passes the scale and the drawing size to the viewport.
        /// </summary>
        public void SetPrintScale(double value, Size rect)
        {
            _Viewport.SetPrintRegion(Rectangle.Empty, Rectangle.Empty, 0);
            _Viewport.SetPrintScale(value, rect);
        }

        public bool BlackAndWhite
        {
            get { return _Viewport.BlackAndWhite; }
            set { _Viewport.BlackAndWhite = value; }
        }

        /// <summary>
        /// The getter rounds the font size to the nearest int through Convert.ToInt32. The setter
        /// builds a new Font of the same family at that size, which this Font constructor measures
        /// in points.
        /// </summary>
        public int TextSize
        {
            get { return Convert.ToInt32(_Viewport.TextPrintFont.Size); }
            set { _Viewport.TextPrintFont = new Font(_Viewport.TextPrintFont.FontFamily, value); }
        }

        /// <summary>
        /// Keeps the printing system so the named-brick DrawBrick overloads can create bricks
        /// later.
        /// </summary>
        void IBasePrintable.Initialize(IPrintingSystem printingSystem, ILink link)
        {
            _PrintingSystem = printingSystem;
        }

        void IBasePrintable.Finalize(IPrintingSystem ps, ILink link)
        {
        }

        /// <summary>
        /// Only the area named "Detail" gets content; other areas just record the graphics. For
        /// Detail, a 500x700 client page yields one brick at (0,0,500,700).
        /// </summary>
        void IBasePrintable.CreateArea(string areaName, IBrickGraphics graph)
        {
            brickGraph = graph;
            if(areaName.Equals("Detail"))
            {
                if(_PrintDimensions == RectangleF.Empty)
                {
                    SizeF rect = (graph as BrickGraphics).ClientPageSize;
                    DrawBrick(new RectangleF(0, 0, rect.Width, rect.Height));
                }
                else
                    DrawBrick(_PrintDimensions);
            }
        }

        bool IBasePrintable.CreatesIntersectedBricks
        {
            get { return false; }
        }

        #region IPrintable Members
        /// <summary>
        /// Reports a property editor but supplies a new, empty UserControl each time one is
        /// requested.
        /// </summary>
        bool IPrintable.HasPropertyEditor()
        {
            return true;
        }
        UserControl IPrintable.PropertyEditorControl
        {
            get
            {
                return new UserControl();
            }
        }
        bool IPrintable.SupportsHelp()
        {
            return false;
        }
        void IPrintable.ShowHelp()
        {
        }
        void IPrintable.AcceptChanges()
        {
        }
        void IPrintable.RejectChanges()
        {
        }
        #endregion
        // Drawing functions
        IBrick DrawBrick(string typeName, RectangleF rect)
        {
            // Creates a brick by its registered type name through the printing system and draws it
            // into the area graphics captured in CreateArea.
            IBrick brick = _PrintingSystem.CreateBrick(typeName);
            return brickGraph.DrawBrick(brick, rect);
        }
        IBrick DrawBrick(string typeName, object[,] properties, RectangleF rect)
        {
            IBrick brick = _PrintingSystem.CreateBrick(typeName);
            // The properties are applied before drawing, so the brick is placed with them already
            // set.
            brick.SetProperties(properties);
            return brickGraph.DrawBrick(brick, rect);
        }
        IBrick DrawBrick(RectangleF rect)
        {
            // The brick only stores the drawer, viewport and callbacks; the actual drawing happens
            // later in PrintablePanelImageBrickExporter.DrawClientContent.
            IBrick brick = new PrintablePanelImageBrick(_Drawer, _Viewport, _BeforeBrickPaint, _AfterBrickPaint);
            return brickGraph.DrawBrick(brick, rect);
        }
        /// <summary>
        /// Delegates to the viewport, so the result depends on which viewport was passed to the
        /// constructor.
        /// </summary>
        public Point WorldToRect(T3DVector p, Rectangle rect)
        {
            return _Viewport.WorldToRect(p, rect);
        }
    }

    // Alternative viewport which takes direct document values and calculates for print.
    public class IdentityViewport : IDisposable, IScalePrintViewport
    {
        /// <summary>
        /// Backing field for BlackAndWhite; CheckPrintColor reads it through the virtual property,
        /// so overrides of that property take effect there.
        /// </summary>
        protected bool _BlackAndWhite;
        protected bool _UseLayerColor = true;

        //========================= Attributes =======================
        protected System.Drawing.Font _PrintFont = new Font("Tahoma", 8);

        public IdentityViewport() { }

        /// <summary>
        /// Ignores rect and Z. X and Y are rounded by Convert.ToInt32, with halves going to even,
        /// so (2.5, 3.6, 9) maps to (2, 4).
        /// </summary>
        public virtual Point WorldToRect(T3DVector coords, Rectangle rect)
        {
            return new Point(System.Convert.ToInt32(coords.X), System.Convert.ToInt32(coords.Y));
        }
        public virtual System.Drawing.Font TextPrintFont
        {
            get { return _PrintFont; }
            set { _PrintFont = value; }
        }
        /// <summary>
        /// Scale stays fixed here: SetPrintScale does nothing, both scales report 1 and the
        /// rotation reports 0 unless a subclass overrides them.
        /// </summary>
        public virtual void SetPrintScale(double printScale, System.Drawing.Size paperSize) { }
        public virtual double UserScale { get { return 1; } }
        public virtual double PrintScale { get { return 1; } }
        public virtual double ZRotateAngle { get { return 0; } }
        public virtual bool BlackAndWhite
        {
            get { return _BlackAndWhite; }
            set { _BlackAndWhite = value; }
        }
        public virtual bool UseLayerColor
        {
            get { return _UseLayerColor; }
            set { _UseLayerColor = value; }
        }

        /// <summary>
        /// Converts to grey through Utilities.ColorToGray only when BlackAndWhite is on; otherwise
        /// the color passes through unchanged.
        /// </summary>
        public virtual System.Drawing.Color CheckPrintColor(System.Drawing.Color color)
        {
            if (BlackAndWhite)
                return Galmevo.Utils.Utilities.ColorToGray(color);
            else
                return color;
        }

        #region IDisposable Members

        /// <summary>
        /// Releases the print font currently held in _PrintFont.
        /// </summary>
        public void Dispose()
        {
            _PrintFont.Dispose();
        }

        #endregion

        /// <summary>
        /// This viewport keeps no region, though userPrintablePanel.SetPrintScale still calls this
        /// before every scale change.
        /// </summary>
        public void SetPrintRegion(System.Drawing.Rectangle screenRect, System.Drawing.Rectangle marginBounds, double pageHeightmm)
        {
        }
    }

    //===============================================================================
    /// <summary>Simply calls the draw of the call drawer object</summary>
    [BrickExporter(typeof(PrintablePanelBrickExporter))]
    public class PrintablePanelBrick : VisualBrick
    {
        /// <summary>
        /// These public fields are read by PrintablePanelBrickExporter.Draw when the brick is
        /// exported.
        /// </summary>
        public IScalePrint _Drawer;
        public IScalePrintViewport _Viewport;
        public AfterBrickPaint _AfterBrickPaint;
        public AfterBrickPaint _BeforeBrickPaint;
        public Object _Data;

        public PrintablePanelBrick(IScalePrint drawer, 
                                                IScalePrintViewport viewport,
                                                AfterBrickPaint beforeBrickPaint,
                                                AfterBrickPaint afterBrickPaint, Object data = null)
        {
            _Drawer = drawer;
            _Viewport = viewport;
            _BeforeBrickPaint = beforeBrickPaint;
            _AfterBrickPaint = afterBrickPaint;
            _Data = data;
        }
    }

    public class PrintablePanelBrickExporter : VisualBrickExporter
    {
        PrintablePanelBrick PrintablePanelBrick
        {
            get { return Brick as PrintablePanelBrick; }
        }

        /// <summary>
        /// Renders off-screen: a bitmap sized to clientRect, rounded to whole pixels, is painted by
        /// the before callback, then the drawer, then the after callback, and is then copied into
        /// clientRect. The before callback gets null data; the after callback gets the drawer's
        /// GetAfterPrintRenderData result.
        /// </summary>
        public override void Draw(IGraphics gr, RectangleF clientRect, RectangleF parentRect)
        {
            Bitmap bm = new Bitmap(System.Convert.ToInt32(clientRect.Width), System.Convert.ToInt32(clientRect.Height));
            using (Graphics imGr = Graphics.FromImage(bm))
            {
                imGr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                imGr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                // Drawing uses bitmap-local coordinates starting at (0,0), not the page position
                // of clientRect.
                RectangleF rect = new RectangleF(new Point(), bm.Size);

                if(this.PrintablePanelBrick._BeforeBrickPaint != null)
                    this.PrintablePanelBrick._BeforeBrickPaint(imGr, rect, null);
                this.PrintablePanelBrick._Drawer.PrintRender(imGr, Rectangle.Truncate(rect), this.PrintablePanelBrick._Viewport, 0);

                if(this.PrintablePanelBrick._AfterBrickPaint != null)
                    this.PrintablePanelBrick._AfterBrickPaint(imGr, rect, this.PrintablePanelBrick._Drawer.GetAfterPrintRenderData());

            }
            gr.DrawImage(bm, clientRect);
            // Disposed only after DrawImage has copied the pixels onto the target graphics.
            bm.Dispose();
        }
    }

    //===============================================================================
    /// <summary>Simply calls the draw of the call drawer object Image version</summary>
    [BrickExporter(typeof(PrintablePanelImageBrickExporter))]
    public class PrintablePanelImageBrick : DevExpress.XtraPrinting.ImageBrick
    {
        /// <summary>
        /// Holds the same drawer, viewport and callbacks as PrintablePanelBrick, but as an
        /// ImageBrick drawn through DrawClientContent; userPrintablePanel creates this type.
        /// </summary>
        public IScalePrint _Drawer;
        public IScalePrintViewport _Viewport;

        public AfterBrickPaint _AfterBrickPaint;
        public AfterBrickPaint _BeforeBrickPaint;

        public PrintablePanelImageBrick(IScalePrint drawer,
                                                IScalePrintViewport viewport,
                                                AfterBrickPaint beforeBrickPaint,
                                                AfterBrickPaint afterBrickPaint)
        {
            _Drawer = drawer;
            _Viewport = viewport;
            _BeforeBrickPaint = beforeBrickPaint;
            _AfterBrickPaint = afterBrickPaint;
        }
    }

    public class PrintablePanelImageBrickExporter : ImageBrickExporter
    {
        PrintablePanelImageBrick PrintablePanelBrick
        {
            get { return Brick as PrintablePanelImageBrick; }
        }
        /// <summary>
        /// Follows the same off-screen sequence as PrintablePanelBrickExporter.Draw. For example, a
        /// 200.4x100.6 clientRect gives a 200x101 bitmap, which DrawImage then stretches back to
        /// clientRect.
        /// </summary>
        protected override void DrawClientContent(IGraphics gr, RectangleF clientRect)
        {
            Bitmap bm = new Bitmap(System.Convert.ToInt32(clientRect.Width), System.Convert.ToInt32(clientRect.Height));
            using (Graphics imGr = Graphics.FromImage(bm))
            {
                imGr.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                imGr.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                RectangleF rect = new RectangleF(new Point(), bm.Size);

               if(this.PrintablePanelBrick._BeforeBrickPaint != null)
                    this.PrintablePanelBrick._BeforeBrickPaint(imGr, rect, null);
                this.PrintablePanelBrick._Drawer.PrintRender(imGr, Rectangle.Truncate(rect), this.PrintablePanelBrick._Viewport, 0);

                if(this.PrintablePanelBrick._AfterBrickPaint != null)
                    this.PrintablePanelBrick._AfterBrickPaint(imGr, rect, this.PrintablePanelBrick._Drawer.GetAfterPrintRenderData());


            }
            gr.DrawImage(bm, clientRect);
            bm.Dispose();
        }
    }


    // =============================================================================
    public class DefaultReportViewport : IdentityViewport
    {
        /// <summary>
        /// Used for both the print scale and the user scale when a constructor does not supply one;
        /// it is static and not readonly, so changing it affects instances created afterwards.
        /// </summary>
        protected static double DEFAULT_PRINT_SCALE = 3;

        //========================= Attributes =======================
        protected System.Drawing.Rectangle _DrawRect;
        protected T3DTransform _Transform;
        public T3DTransform Transform
        {
            get { return _Transform; }
        }

        protected double _PrintScale = DEFAULT_PRINT_SCALE;
        protected double _UserScale = DEFAULT_PRINT_SCALE;

        public DefaultReportViewport()
        { }
        /// <summary>
        /// textSize is taken as millimetres and converted to document units (1/300 inch) for the
        /// Tahoma font size; for example, 2 mm gives about 23.6.
        /// </summary>
        public DefaultReportViewport(int width, int height, T3DTransform transform, double printScale, double textSize, bool blackAndWhite)
        {
            _DrawRect = new Rectangle(0, 0, width, height);
            _Transform = transform;
            _PrintScale = printScale;
            _PrintFont = new Font("Tahoma", DefaultReportViewport.MMToDocument((float)textSize));
            _BlackAndWhite = blackAndWhite;
        }

        /// <summary>
        /// Unit helpers built on GraphicsUnitConverter. Document is 1/300 inch and Point is 1/72
        /// inch, so 25.4 mm converts to 300 and 72 respectively.
        /// </summary>
        public static float MMToPixel(float mm)
        {
            return DevExpress.XtraPrinting.GraphicsUnitConverter.Convert(mm, System.Drawing.GraphicsUnit.Millimeter, System.Drawing.GraphicsUnit.Pixel);
        }
        public static float MMToDocument(float mm)
        {
            return DevExpress.XtraPrinting.GraphicsUnitConverter.Convert(mm, System.Drawing.GraphicsUnit.Millimeter, System.Drawing.GraphicsUnit.Document);
        }
        public static float MMToPoint(float mm)
        {
            return DevExpress.XtraPrinting.GraphicsUnitConverter.Convert(mm, System.Drawing.GraphicsUnit.Millimeter, System.Drawing.GraphicsUnit.Point);
        }
        public static float PointToDocument(float point)
        {
            return DevExpress.XtraPrinting.GraphicsUnitConverter.Convert(point, System.Drawing.GraphicsUnit.Point, System.Drawing.GraphicsUnit.Document);
        }

        /// <summary>
        /// Projects onto the Y-Z plane: the transform is applied to a new vector built from coords,
        /// scaled by _PrintScale, then centred in rect with the vertical axis flipped. A
        /// transformed (Y=10, Z=5) at scale 3 in rect (0,0,200,100) gives (130, 35).
        /// </summary>
        public override Point WorldToRect(T3DVector coords, Rectangle rect)
        {

            T3DVector copy = new T3DVector(coords);
            _Transform.ApplyTransform(copy);
            double x = copy.Y * _PrintScale;
            double y = copy.Z * _PrintScale;

            // Integer division rounds the centre down, so Top 0 and Bottom 101 give 50; the
            // horizontal centre is computed the same way.
            double origin = (rect.Top + rect.Bottom) / 2;
            return new Point(System.Convert.ToInt32((x + (rect.Left + rect.Right) / 2)),
                                    System.Convert.ToInt32((-y + origin)));
        }

        public override double PrintScale
        {
            get { return _PrintScale; }
        }
    }

    //=================================================================
    public class PrintRangeClass
    {
        int _StartPage;
        int _EndPage;
        bool _PrintAll = true;

        /// <summary>
        /// The values are read-only after construction; start and end pages are stored exactly as
        /// given.
        /// </summary>
        public PrintRangeClass(bool printAll, int startPage, int endPage)
        {
            _PrintAll = printAll;
            _StartPage = startPage;
            _EndPage = endPage;
        }

        public bool PrintAll
        {
            get {
                return _PrintAll; 
            }
        }

        public int StartPage
        {
            get
            {
                return _StartPage;
            }
        }

        public int EndPage
        {
            get
            {
                return _EndPage;
            }
        }
    }

    //=================================================================
    public class BaseScalePrintManager : IDisposable
    {
        //======================= Constants =========================
        public enum TitleOptions
        {
            /// <summary>
            /// In this class's CreateDocument only FilenameOnly changes the footer; TitleBox and
            /// None both leave it cleared.
            /// </summary>
            TitleBox,
            FilenameOnly,
            None
        }
        //======================= Attributes =======================
        protected int _HeadingHeight;
        /// <summary>
        /// Written by both the PaperKind and the PaperSize setters, so the last one used wins.
        /// </summary>
        private PaperKind _PaperKind = PaperKind.A4;
        [Obsolete]
        public PaperKind PaperKind
        {
            get
            {
                return _PaperKind;
            }
            // Applies the kind to the printing system's page settings and to the link; both
            // _PrintingSystem and _PrintableComponentLink must already be assigned.
            set
            {
                _PaperKind = value;
                PrinterSettingsUsing psu = new PrinterSettingsUsing();
                psu.UsePaperKind = true;
                this._PrintingSystem.PageSettings.AssignDefaultPrinterSettings(psu);
                this._PrintingSystem.PageSettings.PaperKind = _PaperKind;
                this._PrintableComponentLink.PaperKind = _PaperKind;
            }
        }

        private PaperSize _PaperSize;
        public PaperSize PaperSize
        {
            get
            {
                return _PaperSize;
            }
            // Standard sizes are applied through the kind alone; only Custom also copies the name,
            // width and height (hundredths of an inch in PaperSize) into the page settings and the
            // link.
            set
            {
                _PaperSize = value;
                //Only changes the paperkind. It will not udpated the PageSettings.Paper Size but will set all margins and other setting allocated for the paper size
                //So to actually get  the accurate result need to call yet another method as below code
               _PaperKind= _PaperSize.Kind; 
                
                PrinterSettingsUsing psu = new PrinterSettingsUsing();
                psu.UsePaperKind = true;
                this._PrintingSystem.PageSettings.AssignDefaultPrinterSettings(psu);
                this._PrintingSystem.PageSettings.PaperKind = _PaperKind;// This method set the paper only to standard kind. It will not update the paper size picked from PaperSize class.
                this._PrintableComponentLink.PaperKind = _PaperKind;
                //For paper kind custom, manually set the paper size inside the page settings and custom paper size.

                if (_PaperKind == PaperKind.Custom)
                {
                    _PrintingSystem.PageSettings.PageSettings.PaperSize = new PaperSize(_PaperSize.PaperName, _PaperSize.Width, _PaperSize.Height);
                    this._PrintableComponentLink.CustomPaperSize = new Size(_PaperSize.Width,_PaperSize.Height);
                }
                
            }
        }
        protected System.Drawing.Printing.PrintDocument _PrintDocument;
        protected BaseScalePrintManager.TitleOptions _TitleOptions;
        protected int _LogoHeight;
        protected System.Drawing.PointF _OffsetCorner;

        /// <summary>
        /// Not created by this class; it must be assigned before SetPrintScale, BlackAndWhite,
        /// TextSize or WorldToRect are used, or before SettingsChanged runs with a printing system
        /// present.
        /// </summary>
        protected userPrintablePanel _BlastDesignPanel;
        private PrintingSystem _PrintingSystem;
        public PrintingSystem BlastPrintingSystem
        {
            get
            {
                return _PrintingSystem;
            }
            // Assigning subscribes to margin and page-setting changes, each of which re-measures
            // the page and rebuilds the document; Dispose removes these handlers.
            set
            {
                _PrintingSystem = value;
                _PrintingSystem.AfterMarginsChange += new MarginsChangeEventHandler(printingSystem1_AfterMarginsChange);
                _PrintingSystem.PageSettingsChanged += new EventHandler(printingSystem1_PageSettingsChanged);
            }
        }
        protected PrintableComponentLink _PrintableComponentLink;

        /// <summary>
        /// Client page size in document units, rounded to whole units by CalculateDrawRect.
        /// </summary>
        protected System.Drawing.SizeF _DrawSize;

        /// <summary>
        /// Kept so SettingsChanged can reapply the same scale after the page size changes.
        /// </summary>
        protected double _UserPrintScale;
        protected string _JobTitle = "";
        /// <summary>
        /// Optional extra callback that AfterBrickPaint chains after the legend.
        /// </summary>
        protected AfterBrickPaint _CallerAfterBrickPaint = null;

        //===================== Constructors and Destructors ===========
        public BaseScalePrintManager()
        {
            // In the base constructor both _PrintingSystem and _PrintableComponentLink are still
            // null, so this call changes nothing; the margins and orientation apply only when
            // DefaultSettings runs after both are assigned.
            DefaultSettings();
        }
        /// <summary>
        /// Stores the scale for later page changes and passes it to the panel together with the
        /// current draw size, rounded to whole units.
        /// </summary>
        public void SetPrintScale(double value)
        {
            _UserPrintScale = value;
            _BlastDesignPanel.SetPrintScale(value, System.Drawing.Size.Round(_DrawSize));
        }

        //=============Properties ============
        public TitleOptions TitleDisplayOptions
        {
            get { return _TitleOptions; }
            set { _TitleOptions = value; }
        }
        public bool BlackAndWhite
        {
            get { return _BlastDesignPanel.BlackAndWhite; }
            set { _BlastDesignPanel.BlackAndWhite = value; }
        }
        public int TextSize
        {
            get { return _BlastDesignPanel.TextSize; }
            set { _BlastDesignPanel.TextSize = value; }
        }
        public int LogoHeight
        {
            get { return _LogoHeight; }
        }
        public string JobTitle
        {
            get { return _JobTitle; }
            set { _JobTitle = value; }
        }
        public PointF OffsetCorner
        {
            get { return _OffsetCorner; }
        }

        /// <summary>
        /// Builds a new name on each read from the stored last file path and a resource format
        /// filled with the current time as HHmmss, so two reads a second apart differ.
        /// </summary>
        public virtual string ExportFilename 
        {
            get
            {
                return System.IO.Path.Combine(Galmevo.WinForms.AppUtils.UserData.asString("Files/LastFilePath", ""),
                                              String.Format(Properties.strResources.stUnnamedBlast, DateTime.Now.ToString("HHmmss")) + ".pdf");
            }
        }

        /// <summary>
        /// Does nothing until a printing system is assigned; after that it re-measures the client
        /// page and reapplies the stored user scale to the panel.
        /// </summary>
        public void SettingsChanged()
        {
            if (_PrintingSystem == null)
                return;
            CalculateDrawRect(_PrintingSystem.Graph);
            _BlastDesignPanel.SetPrintScale(_UserPrintScale, System.Drawing.Size.Round(_DrawSize));
        }
        /// <summary>
        /// Sets all four margins to 40 on the page settings and on the link, and reads landscape
        /// from user data with true as the default. SettingsChanged runs in between, so the draw
        /// size follows the new page margins.
        /// </summary>
        protected void DefaultSettings()
        {
            if (_PrintingSystem != null)
            {
                this._PrintingSystem.PageSettings.LeftMargin = 40;
                this._PrintingSystem.PageSettings.TopMargin = 40;
                this._PrintingSystem.PageSettings.RightMargin = 40;
                this._PrintingSystem.PageSettings.BottomMargin = 40;
                this._PrintingSystem.PageSettings.LeftMargin = 40;
            }

            SettingsChanged();

            if (_PrintableComponentLink != null)
            {
                _PrintableComponentLink.Margins.Left = 40;
                _PrintableComponentLink.Margins.Top = 40;
                _PrintableComponentLink.Margins.Right = 40;
                _PrintableComponentLink.Margins.Bottom = 40;
                _PrintableComponentLink.Margins.Left = 40;
                _PrintableComponentLink.Landscape = Galmevo.WinForms.AppUtils.UserData.asBool("PrintPlanLandscape", true);
            }
        }

        public virtual void ShowPreview(IWin32Window owner)
        {
            Galmevo.Utils.Forms.frmPrintPreview.Execute(owner, _PrintableComponentLink);
        }

        /// <summary>
        /// Clears the footer on every call, so repeated calls do not stack strings. The preview's
        /// default save name is taken from ExportFilename, without its extension, at the moment of
        /// this call.
        /// </summary>
        public virtual void CreateDocument()
        {
            PageHeaderFooter phf = _PrintableComponentLink.PageHeaderFooter as PageHeaderFooter;
            phf.Footer.Content.Clear();
            if (TitleDisplayOptions == BaseScalePrintManager.TitleOptions.FilenameOnly)
            {
                phf.Footer.Content.AddRange(GetFooterStrings());
                phf.Footer.LineAlignment = BrickAlignment.Center;
            }
            _PrintingSystem.ExportOptions.PrintPreview.DefaultFileName = Path.GetFileNameWithoutExtension(ExportFilename);
            _PrintableComponentLink.CreateDocument(true);
        }

        /// <summary>
        /// Fills the PDF metadata from the current user, the product name, a resource subject and
        /// the job title, rebuilds the document, then writes it to filename.
        /// </summary>
        public virtual void ExportDocument(string filename)
        {
            _PrintingSystem.ExportOptions.Pdf.DocumentOptions.Author = Environment.UserName;
            _PrintingSystem.ExportOptions.Pdf.DocumentOptions.Application = Application.ProductName;
            _PrintingSystem.ExportOptions.Pdf.DocumentOptions.Subject = Properties.strResources.stPdfPropertiesSubject;
            _PrintingSystem.ExportOptions.Pdf.DocumentOptions.Title = _JobTitle;
            CreateDocument();
            _PrintingSystem.ExportToPdf(filename);
        }

        /// <summary>
        /// Returns no strings here, so FilenameOnly yields an empty centred footer unless a
        /// subclass overrides this.
        /// </summary>
        protected virtual string[] GetFooterStrings()
        {
            return new string[] { };
        }

        //=========================== Workers =============================
        /// <summary>
        /// Sets the following values: _PrintScale, _DrawRect, _PrintSize, _HeadingHeight;
        /// Also handles change in orientation.
        /// </summary>
        protected void CalculateDrawRect(DevExpress.XtraPrinting.BrickGraphics gr)
        {
            // Leaves the passed graphics' font set to 12 pt Tahoma; the heading height is the
            // measured height of "Test" in that font, truncated to an int.
            gr.Font = new System.Drawing.Font("Tahoma", 12, System.Drawing.FontStyle.Regular);
            System.Drawing.SizeF measureHeading = gr.MeasureString("Test");
            _HeadingHeight = (int)measureHeading.Height;

            if (_PrintingSystem != null)
            {
                // The page unit is switched to Document only while ClientPageSize is read and is
                // then restored; for example, a client size of 1950.6 x 2800.2 becomes 1951 x
                // 2800.
                GraphicsUnit origPageUnit = _PrintingSystem.Graph.PageUnit;
                _PrintingSystem.Graph.PageUnit = GraphicsUnit.Document;
                //PageSize type used to assigned to _DrawSize variable which does not have implicit conversion between each other. So, used the below fix
                _DrawSize = (SizeF)System.Drawing.Size.Round(_PrintingSystem.Graph.ClientPageSize);
                _PrintingSystem.Graph.PageUnit = origPageUnit;
            }
        }

        /// <summary>
        /// Draws the legend first and then the caller's callback with the drawer's data, so the
        /// caller's drawing lands on top of the legend.
        /// </summary>
        protected void AfterBrickPaint(System.Drawing.Graphics gr, System.Drawing.RectangleF rect, System.Object data)
        {
            PrintBlastLegend(gr, rect);
            if (_CallerAfterBrickPaint != null)
                _CallerAfterBrickPaint(gr, rect, data);
        }

        /// <summary>
        /// Empty in this class; overrides draw onto the same Graphics and rect as the brick bitmap.
        /// </summary>
        public virtual void PrintBlastLegend(Graphics gr, RectangleF rect)
        {
        }

        /// <summary>
        /// Selects the weighting in ConvertToGreyScale: true uses the unequal channel weights,
        /// false uses 0.5 per channel. It is static and mutable, so it applies to every caller.
        /// </summary>
        public static bool CORRECT_LUMINANCE = true;

        /// <summary>
        /// Returns a new bitmap of the same size drawn through the color matrix; the input bitmap
        /// is only read, and the caller owns the result. Pure red (255,0,0) becomes about 77 on
        /// every channel with CORRECT_LUMINANCE and about 128 without it.
        /// </summary>
        public static Bitmap ConvertToGreyScale(Bitmap bm)
{
            /// Greyscale method using NTSC weighted RGB values.
            /// Source: http://www.techrepublic.com/blog/howdoi/how-do-i-convert-images-to-grayscale-using-c/117
            ColorMatrix cm;

            if (CORRECT_LUMINANCE) 
            {
                cm = new ColorMatrix(new float[][]{
                            new float[] {.3f, .3f, .3f, 0, 0}, // Red
                            new float[] {.59f, .59f, .59f, 0, 0}, // Green
                            new float[] {.11f, .11f, .11f, 0, 0}, // Blue
                            new float[] {0,    0,    0,    1,0,0}, // +Alpha
                            new float[] {0,    0,    0,    0,1,0}, // +Brightness
                            new float[] {0,    0,    0,    0,0,1}  // +Contrast 
                        });
                }
            else
                {
                cm = new ColorMatrix(new float[][]{
                            new float[] {0.5f, 0.5f, 0.5f, 0, 0}, // Red
                            new float[] {0.5f,.5f,.5f, 0, 0}, // Green
                            new float[] {0.5f, 0.5f, 0.5f, 0, 0}, // Blue
                            new float[] {0,    0,    0,    1,0,0}, // +Alpha
                            new float[] {0,    0,    0,    0,1,0}, // +Brightness
                            new float[] {0,    0,    0,    0,0,1}  // +Contrast 
                        });
                }

            ImageAttributes ia = new ImageAttributes();
            ia.SetColorMatrix(cm);
            Bitmap image = new Bitmap(bm.Width, bm.Height);
            using (Graphics gr = Graphics.FromImage(image))
            {
                gr.DrawImage(bm, new Rectangle(0, 0, bm.Width, bm.Height), 0, 0, bm.Width, bm.Height, GraphicsUnit.Pixel, ia);

            }
            return image;
        }

        /// <summary>
        /// Both handlers re-measure and rebuild on every change, so each margin or page-setting
        /// edit rebuilds the whole document.
        /// </summary>
        private void printingSystem1_AfterMarginsChange(object sender, MarginsChangeEventArgs e)
        {
            SettingsChanged();
            CreateDocument();
        }

        void printingSystem1_PageSettingsChanged(object sender, EventArgs e)
        {
            SettingsChanged();
            CreateDocument();
        }
        public Point WorldToRect(EVLibrary.T3DVector p, Rectangle rect)
        {
            return _BlastDesignPanel.WorldToRect(p, rect);
        }

        #region IDisposable Members
        /// <summary>
        /// Removal works with new delegate instances because delegates compare equal by target and
        /// method; _PrintingSystem must be assigned, or the access throws.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _PrintingSystem.AfterMarginsChange -= new MarginsChangeEventHandler(printingSystem1_AfterMarginsChange);
            _PrintingSystem.PageSettingsChanged -= new EventHandler(printingSystem1_PageSettingsChanged);
        }

        public void Dispose()
        {
            Dispose(true);
        }

        #endregion
    }
}
