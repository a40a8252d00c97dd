// Stand-in for DevExpress.XtraPrinting and DevExpress.XtraPrinting.BrickExporters (DevExpress
// WinForms), written from the library's callers on System.Drawing and System.Windows.Forms: bricks
// placed on a document are drawn by their exporters onto the pages, which are shown in a preview
// form, printed through System.Drawing.Printing, or exported to PDF through PDFsharp. Not DevExpress
// code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Windows.Forms;
using DevExpress.XtraPrinting.BrickExporters;

namespace DevExpress.XtraPrinting
{
    public enum BrickModifier
    {
        MarginalHeader,
        Detail,
        MarginalFooter
    }

    public enum BrickAlignment
    {
        Near,
        Center
    }

    public enum PrintingSystemCommand
    {
        FitToPage,
        ZoomTrackBar
    }

    public static class GraphicsUnitConverter
    {
        /// <summary>Units per inch; pixels are taken at 96 per inch.</summary>
        private static float Dpi(GraphicsUnit unit)
        {
            switch (unit)
            {
                case GraphicsUnit.Document: return 300f;
                case GraphicsUnit.Millimeter: return 25.4f;
                case GraphicsUnit.Point: return 72f;
                // GraphicsUnit.Inch also lands here and counts as 96 units per inch. DevExpress,
                // like GDI+, counts one unit per inch, so an inch value here comes out scaled by
                // 96.
                default: return 96f;
            }
        }

        public static float Convert(float val, GraphicsUnit fromUnit, GraphicsUnit toUnit)
        {
            return val * Dpi(toUnit) / Dpi(fromUnit);
        }

        internal static RectangleF Convert(RectangleF rect, GraphicsUnit fromUnit, GraphicsUnit toUnit)
        {
            return new RectangleF(Convert(rect.X, fromUnit, toUnit), Convert(rect.Y, fromUnit, toUnit),
                                  Convert(rect.Width, fromUnit, toUnit), Convert(rect.Height, fromUnit, toUnit));
        }
    }

    public interface IBrick
    {
        void SetProperties(object[,] properties);
    }

    public interface ILink
    {
        void CreateDocument();
    }

    public interface IPrintingSystem
    {
        IBrick CreateBrick(string typeName);
    }

    public interface IBrickGraphics
    {
        IBrick DrawBrick(IBrick brick, RectangleF rect);
    }

    public interface IGraphics
    {
        void DrawImage(Image image, RectangleF rect);
    }

    /// <summary>
    /// Something that puts bricks on a document: the link calls Initialize, CreateArea for each
    /// area ("MarginalHeader", "Detail", "MarginalFooter"), then Finalize.
    /// </summary>
    public interface IBasePrintable
    {
        void Initialize(IPrintingSystem ps, ILink link);
        void Finalize(IPrintingSystem ps, ILink link);
        void CreateArea(string areaName, IBrickGraphics graph);
        bool CreatesIntersectedBricks { get; }
    }

    public interface IPrintable : IBasePrintable
    {
        bool HasPropertyEditor();
        UserControl PropertyEditorControl { get; }
        bool SupportsHelp();
        void ShowHelp();
        void AcceptChanges();
        void RejectChanges();
    }

    /// <summary>
    /// A rectangle on the document, drawn by the exporter its [BrickExporter] names.
    /// </summary>
    [BrickExporter(typeof(VisualBrickExporter))]
    public class VisualBrick : IBrick
    {
        /// <summary>Bounds on the document, in document units (1/300 inch).</summary>
        public RectangleF Rect { get; set; }

        /// <summary>Sets properties by name: each row holds a name and a value.</summary>
        public void SetProperties(object[,] properties)
        {
            for (int i = 0; i < properties.GetLength(0); i++)
                GetType().GetProperty((string)properties[i, 0]).SetValue(this, properties[i, 1], null);
        }

        internal VisualBrickExporter CreateExporter()
        {
            BrickExporterAttribute attr = (BrickExporterAttribute)Attribute.GetCustomAttribute(GetType(), typeof(BrickExporterAttribute), true);
            VisualBrickExporter exporter = (VisualBrickExporter)Activator.CreateInstance(attr.ExporterType);
            exporter.Brick = this;
            return exporter;
        }
    }

    [BrickExporter(typeof(ImageBrickExporter))]
    public class ImageBrick : VisualBrick
    {
        public Image Image { get; set; }
    }

    internal class GdiGraphics : IGraphics
    {
        private readonly Graphics _Graphics;

        public GdiGraphics(Graphics graphics)
        {
            _Graphics = graphics;
        }

        public void DrawImage(Image image, RectangleF rect)
        {
            _Graphics.DrawImage(image, rect);
        }
    }

    /// <summary>
    /// Places bricks on the printing system's document, in PageUnit, in the band Modifier names.
    /// </summary>
    public class BrickGraphics : IBrickGraphics
    {
        private readonly PrintingSystem _PrintingSystem;

        internal BrickGraphics(PrintingSystem ps)
        {
            _PrintingSystem = ps;
        }

        public GraphicsUnit PageUnit { get; set; } = GraphicsUnit.Pixel;

        public Font Font { get; set; } = new Font("Tahoma", 8);

        public BrickModifier Modifier { get; set; } = BrickModifier.Detail;

        /// <summary>The page less its margins.</summary>
        public SizeF ClientPageSize
        {
            get
            {
                SizeF size = _PrintingSystem.ClientSizeDocument;
                return new SizeF(GraphicsUnitConverter.Convert(size.Width, GraphicsUnit.Document, PageUnit),
                                 GraphicsUnitConverter.Convert(size.Height, GraphicsUnit.Document, PageUnit));
            }
        }

        public SizeF MeasureString(string text)
        {
            using (Bitmap bm = new Bitmap(1, 1))
            {
                bm.SetResolution(300, 300);
                using (Graphics g = Graphics.FromImage(bm))
                {
                    g.PageUnit = GraphicsUnit.Pixel;
                    SizeF size = g.MeasureString(text, Font);
                    return new SizeF(GraphicsUnitConverter.Convert(size.Width, GraphicsUnit.Document, PageUnit),
                                     GraphicsUnitConverter.Convert(size.Height, GraphicsUnit.Document, PageUnit));
                }
            }
        }

        public IBrick DrawBrick(IBrick brick, RectangleF rect)
        {
            VisualBrick visual = (VisualBrick)brick;
            visual.Rect = GraphicsUnitConverter.Convert(rect, PageUnit, GraphicsUnit.Document);
            _PrintingSystem.AddBrick(visual, Modifier);
            return brick;
        }
    }

    public class PrinterSettingsUsing
    {
        public bool UsePaperKind { get; set; }
    }

    /// <summary>The paper size of the page settings.</summary>
    public class PaperSettings
    {
        private readonly XtraPageSettings _Owner;

        internal PaperSettings(XtraPageSettings owner)
        {
            _Owner = owner;
        }

        public PaperSize PaperSize
        {
            get { return _Owner.Paper; }
            set { _Owner.SetPaper(value.Kind, value); }
        }
    }

    /// <summary>
    /// Paper, orientation and margins (hundredths of an inch) of a printing system. A change
    /// raises PageSettingsChanged or AfterMarginsChange.
    /// </summary>
    public class XtraPageSettings
    {
        private readonly PrintingSystem _PrintingSystem;
        private PaperKind _PaperKind = PaperKind.A4;
        private PaperSize _Paper = new PaperSize("A4", 827, 1169);
        private bool _Landscape;
        private int _Left = 100, _Top = 100, _Right = 100, _Bottom = 100;

        internal XtraPageSettings(PrintingSystem ps)
        {
            _PrintingSystem = ps;
            PageSettings = new PaperSettings(this);
        }

        public PaperSettings PageSettings { get; private set; }

        internal PaperSize Paper
        {
            get { return _Paper; }
        }

        public PaperKind PaperKind
        {
            get { return _PaperKind; }
            set
            {
                PaperSize size = StandardSize(value);
                // A PaperKind not listed in StandardSize takes the new kind but keeps the current
                // paper size. DevExpress knows the sizes of the other standard kinds as well.
                SetPaper(value, size ?? _Paper);
            }
        }

        public bool Landscape
        {
            get { return _Landscape; }
            set
            {
                if (_Landscape == value)
                    return;
                _Landscape = value;
                _PrintingSystem.OnPageSettingsChanged();
            }
        }

        public int LeftMargin
        {
            get { return _Left; }
            set { SetMargin(ref _Left, value); }
        }

        public int TopMargin
        {
            get { return _Top; }
            set { SetMargin(ref _Top, value); }
        }

        public int RightMargin
        {
            get { return _Right; }
            set { SetMargin(ref _Right, value); }
        }

        public int BottomMargin
        {
            get { return _Bottom; }
            set { SetMargin(ref _Bottom, value); }
        }

        private void SetMargin(ref int margin, int value)
        {
            if (margin == value)
                return;
            margin = value;
            _PrintingSystem.OnMarginsChanged();
        }

        internal void SetPaper(PaperKind kind, PaperSize size)
        {
            if (kind == _PaperKind && size.Width == _Paper.Width && size.Height == _Paper.Height)
                return;
            _PaperKind = kind;
            _Paper = size;
            _PrintingSystem.OnPageSettingsChanged();
        }

        /// <summary>
        /// Takes the chosen settings from the default printer; with no printer installed they stay
        /// as they are.
        /// </summary>
        public void AssignDefaultPrinterSettings(PrinterSettingsUsing settingsUsing)
        {
            try
            {
                PageSettings defaults = new PrinterSettings().DefaultPageSettings;
                if (settingsUsing.UsePaperKind)
                    SetPaper(defaults.PaperSize.Kind, defaults.PaperSize);
            }
            catch (InvalidPrinterException)
            {
            }
        }

        /// <summary>Paper width and height as printed, in hundredths of an inch.</summary>
        internal Size PageSizeHundredths
        {
            get { return _Landscape ? new Size(_Paper.Height, _Paper.Width) : new Size(_Paper.Width, _Paper.Height); }
        }

        internal static PaperSize StandardSize(PaperKind kind)
        {
            switch (kind)
            {
                case PaperKind.A3: return new PaperSize("A3", 1169, 1654);
                case PaperKind.A4: return new PaperSize("A4", 827, 1169);
                case PaperKind.A5: return new PaperSize("A5", 583, 827);
                case PaperKind.B4: return new PaperSize("B4", 984, 1390);
                case PaperKind.B5: return new PaperSize("B5", 717, 1012);
                case PaperKind.Letter: return new PaperSize("Letter", 850, 1100);
                case PaperKind.Legal: return new PaperSize("Legal", 850, 1400);
                case PaperKind.Executive: return new PaperSize("Executive", 725, 1050);
                case PaperKind.Tabloid: return new PaperSize("Tabloid", 1100, 1700);
            }
            return null;
        }
    }

    public class PrintPreviewExportOptions
    {
        /// <summary>The file name offered when saving from the preview.</summary>
        public string DefaultFileName { get; set; } = "Document";
    }

    public class PdfDocumentOptions
    {
        public string Author { get; set; }
        public string Application { get; set; }
        public string Subject { get; set; }
        public string Title { get; set; }
    }

    public class PdfExportOptions
    {
        public PdfDocumentOptions DocumentOptions { get; } = new PdfDocumentOptions();
    }

    public class ExportOptions
    {
        public PrintPreviewExportOptions PrintPreview { get; } = new PrintPreviewExportOptions();

        public PdfExportOptions Pdf { get; } = new PdfExportOptions();
    }

    public class MarginsChangeEventArgs : EventArgs
    {
    }

    public delegate void MarginsChangeEventHandler(object sender, MarginsChangeEventArgs e);

    /// <summary>
    /// A page band: up to three strings (left, centre, right).
    /// </summary>
    public class PageHeaderArea
    {
        public List<string> Content { get; } = new List<string>();

        /// <summary>Vertical place of the strings in the band.</summary>
        public BrickAlignment LineAlignment { get; set; } = BrickAlignment.Near;

        public Font Font { get; set; } = new Font("Tahoma", 8);
    }

    public class PageHeaderFooter
    {
        /// <summary>
        /// Only a footer exists here. The DevExpress PageHeaderFooter also has a Header area,
        /// printed at the top of each page.
        /// </summary>
        public PageHeaderArea Footer { get; } = new PageHeaderArea();
    }

    /// <summary>
    /// A document of bricks, paged by its page settings: Begin starts a new document, the bricks
    /// go in through Graph, End finishes it.
    /// </summary>
    public class PrintingSystem : Component, IPrintingSystem
    {
        private class PlacedBrick
        {
            public VisualBrick Brick;
            public BrickModifier Modifier;
        }

        private readonly List<PlacedBrick> _Bricks = new List<PlacedBrick>();
        private PrintPreviewFormEx _PreviewForm;

        public event MarginsChangeEventHandler AfterMarginsChange;
        public event EventHandler PageSettingsChanged;

        public PrintingSystem()
        {
            PageSettings = new XtraPageSettings(this);
            Graph = new BrickGraphics(this);
        }

        public XtraPageSettings PageSettings { get; private set; }

        public BrickGraphics Graph { get; private set; }

        public ExportOptions ExportOptions { get; } = new ExportOptions();

        /// <summary>The page bands drawn on every page (set by the link building the document).</summary>
        internal PageHeaderFooter PageHeaderFooter { get; set; }

        public PrintPreviewFormEx PreviewFormEx
        {
            get
            {
                if (_PreviewForm == null || _PreviewForm.IsDisposed)
                    _PreviewForm = new PrintPreviewFormEx(this);
                return _PreviewForm;
            }
        }

        public IBrick CreateBrick(string typeName)
        {
            Type type = typeof(VisualBrick).Assembly.GetType(typeof(VisualBrick).Namespace + "." + typeName, true);
            return (IBrick)Activator.CreateInstance(type);
        }

        public void Begin()
        {
            _Bricks.Clear();
        }

        public void End()
        {
            if (_PreviewForm != null && !_PreviewForm.IsDisposed && _PreviewForm.Visible)
                _PreviewForm.LoadPages();
        }

        internal void AddBrick(VisualBrick brick, BrickModifier modifier)
        {
            _Bricks.Add(new PlacedBrick { Brick = brick, Modifier = modifier });
        }

        internal void OnPageSettingsChanged()
        {
            PageSettingsChanged?.Invoke(this, EventArgs.Empty);
        }

        internal void OnMarginsChanged()
        {
            AfterMarginsChange?.Invoke(this, new MarginsChangeEventArgs());
        }

        #region Paging

        private static float Doc(int hundredths)
        {
            return hundredths * 3f;
        }

        internal SizeF PageSizeDocument
        {
            get
            {
                Size size = PageSettings.PageSizeHundredths;
                return new SizeF(Doc(size.Width), Doc(size.Height));
            }
        }

        internal SizeF ClientSizeDocument
        {
            get
            {
                SizeF page = PageSizeDocument;
                return new SizeF(Math.Max(1, page.Width - Doc(PageSettings.LeftMargin + PageSettings.RightMargin)),
                                 Math.Max(1, page.Height - Doc(PageSettings.TopMargin + PageSettings.BottomMargin)));
            }
        }

        private float BandHeight(BrickModifier modifier)
        {
            float height = 0;
            foreach (PlacedBrick placed in _Bricks)
            {
                if (placed.Modifier == modifier)
                    height = Math.Max(height, placed.Brick.Rect.Bottom);
            }
            return height;
        }

        private float FooterHeight
        {
            get
            {
                if (PageHeaderFooter == null || PageHeaderFooter.Footer.Content.Count == 0)
                    return 0;
                return GraphicsUnitConverter.Convert(PageHeaderFooter.Footer.Font.GetHeight(72f) * 1.5f, GraphicsUnit.Point, GraphicsUnit.Document);
            }
        }

        /// <summary>Height left for the detail band on each page.</summary>
        private float DetailHeight
        {
            get
            {
                return Math.Max(1, ClientSizeDocument.Height - BandHeight(BrickModifier.MarginalHeader) - BandHeight(BrickModifier.MarginalFooter) - FooterHeight);
            }
        }

        /// <summary>The detail band flows over as many pages as it needs.</summary>
        public int PageCount
        {
            get
            {
                float bottom = 0;
                foreach (PlacedBrick placed in _Bricks)
                {
                    if (placed.Modifier == BrickModifier.Detail)
                        bottom = Math.Max(bottom, placed.Brick.Rect.Bottom);
                }
                // A rounding sliver past a page end does not make a page.
                return Math.Max(1, (int)Math.Ceiling(bottom / DetailHeight - 0.001));
            }
        }

        /// <summary>
        /// Draws one page on a graphics whose origin is the paper's corner: the header bricks at
        /// the top of the client area, the page's slice of the detail band under them, then the
        /// marginal footer bricks and the footer strings at the bottom.
        /// </summary>
        internal void DrawPage(Graphics g, int pageIndex)
        {
            g.PageUnit = GraphicsUnit.Document;
            SizeF client = ClientSizeDocument;
            float header = BandHeight(BrickModifier.MarginalHeader);
            float marginalFooter = BandHeight(BrickModifier.MarginalFooter);
            float detail = DetailHeight;
            g.TranslateTransform(Doc(PageSettings.LeftMargin), Doc(PageSettings.TopMargin));
            IGraphics gr = new GdiGraphics(g);
            foreach (PlacedBrick placed in _Bricks)
            {
                if (placed.Modifier == BrickModifier.MarginalHeader)
                    DrawBrick(gr, placed.Brick, placed.Brick.Rect);
            }
            System.Drawing.Drawing2D.GraphicsState state = g.Save();
            g.SetClip(new RectangleF(0, header, client.Width, detail));
            float shift = header - pageIndex * detail;
            foreach (PlacedBrick placed in _Bricks)
            {
                RectangleF rect = placed.Brick.Rect;
                rect.Offset(0, shift);
                if (placed.Modifier == BrickModifier.Detail && rect.Bottom > header && rect.Top < header + detail)
                    DrawBrick(gr, placed.Brick, rect);
            }
            g.Restore(state);
            float footerTop = header + detail;
            foreach (PlacedBrick placed in _Bricks)
            {
                if (placed.Modifier == BrickModifier.MarginalFooter)
                {
                    RectangleF rect = placed.Brick.Rect;
                    rect.Offset(0, footerTop);
                    DrawBrick(gr, placed.Brick, rect);
                }
            }
            if (FooterHeight > 0)
                DrawFooter(g, new RectangleF(0, footerTop + marginalFooter, client.Width, FooterHeight));
        }

        private static void DrawBrick(IGraphics gr, VisualBrick brick, RectangleF rect)
        {
            if (rect.Width < 1 || rect.Height < 1)
                return;
            brick.CreateExporter().Draw(gr, rect, rect);
        }

        private void DrawFooter(Graphics g, RectangleF band)
        {
            PageHeaderArea footer = PageHeaderFooter.Footer;
            StringAlignment vertical = footer.LineAlignment == BrickAlignment.Center ? StringAlignment.Center : StringAlignment.Near;
            StringAlignment[] horizontal = { StringAlignment.Near, StringAlignment.Center, StringAlignment.Far };
            for (int i = 0; i < footer.Content.Count && i < 3; i++)
            {
                // The strings are drawn exactly as written. DevExpress replaces placeholders in
                // them, such as [Page # of Pages #], with page numbers.
                using (StringFormat format = new StringFormat { Alignment = horizontal[i], LineAlignment = vertical })
                    g.DrawString(footer.Content[i], footer.Font, Brushes.Black, band, format);
            }
        }

        /// <summary>A page drawn on a white bitmap at the given resolution.</summary>
        internal Bitmap RenderPage(int pageIndex, float dpi)
        {
            Size size = PageSettings.PageSizeHundredths;
            Bitmap bm = new Bitmap(Math.Max(1, (int)(size.Width * dpi / 100)), Math.Max(1, (int)(size.Height * dpi / 100)));
            bm.SetResolution(dpi, dpi);
            using (Graphics g = Graphics.FromImage(bm))
            {
                g.Clear(Color.White);
                DrawPage(g, pageIndex);
            }
            return bm;
        }

        #endregion

        /// <summary>
        /// Writes every page, drawn at 150 dpi, to a PDF file with the paper's size.
        /// </summary>
        public void ExportToPdf(string path)
        {
            PdfDocumentOptions options = ExportOptions.Pdf.DocumentOptions;
            using (PdfSharp.Pdf.PdfDocument pdf = new PdfSharp.Pdf.PdfDocument())
            {
                pdf.Info.Title = options.Title ?? "";
                pdf.Info.Author = options.Author ?? "";
                pdf.Info.Subject = options.Subject ?? "";
                pdf.Info.Creator = options.Application ?? "";
                Size size = PageSettings.PageSizeHundredths;
                for (int i = 0; i < PageCount; i++)
                {
                    PdfSharp.Pdf.PdfPage page = pdf.AddPage();
                    page.Width = PdfSharp.Drawing.XUnit.FromPoint(size.Width * 0.72);
                    page.Height = PdfSharp.Drawing.XUnit.FromPoint(size.Height * 0.72);
                    // Each page goes into the PDF as a single 150 dpi picture, so its text cannot
                    // be selected or searched. DevExpress writes the bricks' content as PDF text
                    // and vector graphics.
                    using (Bitmap bm = RenderPage(i, 150))
                    using (MemoryStream stream = new MemoryStream())
                    {
                        bm.Save(stream, ImageFormat.Png);
                        stream.Position = 0;
                        using (PdfSharp.Drawing.XGraphics xg = PdfSharp.Drawing.XGraphics.FromPdfPage(page))
                        using (PdfSharp.Drawing.XImage image = PdfSharp.Drawing.XImage.FromStream(stream))
                            xg.DrawImage(image, 0, 0, page.Width.Point, page.Height.Point);
                    }
                }
                pdf.Save(path);
            }
        }

        /// <summary>Prints every page on the default printer.</summary>
        internal void Print()
        {
            using (PrintDocument document = new PrintDocument())
            {
                int page = 0;
                document.DocumentName = ExportOptions.PrintPreview.DefaultFileName;
                document.DefaultPageSettings.Landscape = PageSettings.Landscape;
                document.DefaultPageSettings.PaperSize = PageSettings.Paper;
                document.PrintPage += (s, e) =>
                {
                    DrawPage(e.Graphics, page++);
                    e.HasMorePages = page < PageCount;
                };
                document.Print();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _PreviewForm != null)
                _PreviewForm.Dispose();
            base.Dispose(disposing);
        }
    }

    public class PrintControl
    {
        private readonly PrintPreviewFormEx _Form;

        internal PrintControl(PrintPreviewFormEx form)
        {
            _Form = form;
        }

        /// <summary>
        /// FitToPage shows whole pages; ZoomTrackBar shows them at full size (the zoom buttons are
        /// always on the tool bar).
        /// </summary>
        public void ExecCommand(PrintingSystemCommand command)
        {
            _Form.FitToPage = command == PrintingSystemCommand.FitToPage;
        }
    }

    /// <summary>
    /// The preview of a printing system's pages, with print, PDF export, zoom and page buttons.
    /// </summary>
    public class PrintPreviewFormEx : Form
    {
        private readonly PrintingSystem _PrintingSystem;
        private readonly Panel _Panel = new Panel();
        private readonly PictureBox _Picture = new PictureBox();
        private readonly ToolStripLabel _PageLabel = new ToolStripLabel();
        private int _Page;
        private bool _FitToPage = true;

        internal PrintPreviewFormEx(PrintingSystem ps)
        {
            _PrintingSystem = ps;
            PrintControl = new PrintControl(this);
            Text = "Print Preview";
            Size = new Size(800, Math.Min(900, Screen.PrimaryScreen.WorkingArea.Height));
            StartPosition = FormStartPosition.CenterParent;
            ToolStrip strip = new ToolStrip();
            strip.Items.Add(new ToolStripButton("Print", null, (s, e) => PrintPages()));
            strip.Items.Add(new ToolStripButton("Export PDF", null, (s, e) => ExportPdf()));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(new ToolStripButton("Whole page", null, (s, e) => FitToPage = true));
            strip.Items.Add(new ToolStripButton("100%", null, (s, e) => FitToPage = false));
            strip.Items.Add(new ToolStripSeparator());
            strip.Items.Add(new ToolStripButton("<", null, (s, e) => ShowPage(_Page - 1)));
            strip.Items.Add(_PageLabel);
            strip.Items.Add(new ToolStripButton(">", null, (s, e) => ShowPage(_Page + 1)));
            _Panel.Dock = DockStyle.Fill;
            _Panel.AutoScroll = true;
            _Panel.BackColor = SystemColors.AppWorkspace;
            _Panel.Controls.Add(_Picture);
            Controls.Add(_Panel);
            Controls.Add(strip);
            ApplyZoom();
        }

        public PrintControl PrintControl { get; private set; }

        internal bool FitToPage
        {
            get { return _FitToPage; }
            set
            {
                _FitToPage = value;
                ApplyZoom();
            }
        }

        private void ApplyZoom()
        {
            _Picture.Dock = _FitToPage ? DockStyle.Fill : DockStyle.None;
            _Picture.SizeMode = _FitToPage ? PictureBoxSizeMode.Zoom : PictureBoxSizeMode.AutoSize;
        }

        protected override void OnVisibleChanged(EventArgs e)
        {
            base.OnVisibleChanged(e);
            if (Visible)
                LoadPages();
        }

        internal void LoadPages()
        {
            ShowPage(Math.Min(_Page, _PrintingSystem.PageCount - 1));
        }

        private void ShowPage(int page)
        {
            int count = _PrintingSystem.PageCount;
            _Page = Math.Max(0, Math.Min(page, count - 1));
            Image old = _Picture.Image;
            _Picture.Image = _PrintingSystem.RenderPage(_Page, 96);
            old?.Dispose();
            _PageLabel.Text = String.Format("{0} / {1}", _Page + 1, count);
        }

        private void PrintPages()
        {
            try
            {
                _PrintingSystem.Print();
            }
            catch (InvalidPrinterException ex)
            {
                MessageBox.Show(this, ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void ExportPdf()
        {
            using (SaveFileDialog dialog = new SaveFileDialog())
            {
                dialog.Filter = "PDF (*.pdf)|*.pdf";
                dialog.FileName = _PrintingSystem.ExportOptions.PrintPreview.DefaultFileName + ".pdf";
                if (dialog.ShowDialog(this) == DialogResult.OK)
                    _PrintingSystem.ExportToPdf(dialog.FileName);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _Picture.Image?.Dispose();
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Builds a printing system's document from a printable component, with its own paper,
    /// orientation, margins and page footer.
    /// </summary>
    public class PrintableComponentLink : Component, ILink
    {
        private readonly PageHeaderFooter _PageHeaderFooter = new PageHeaderFooter();

        public PrintableComponentLink(PrintingSystem ps)
        {
            PrintingSystem = ps;
        }

        public PrintingSystem PrintingSystem { get; }

        public IBasePrintable Component { get; set; }

        public PaperKind PaperKind { get; set; } = PaperKind.A4;

        /// <summary>Paper size in hundredths of an inch, used when PaperKind is Custom.</summary>
        public Size CustomPaperSize { get; set; }

        public bool Landscape { get; set; }

        /// <summary>In hundredths of an inch.</summary>
        public Margins Margins { get; set; } = new Margins(100, 100, 100, 100);

        public object PageHeaderFooter
        {
            get { return _PageHeaderFooter; }
        }

        public void CreateDocument()
        {
            CreateDocument(false);
        }

        /// <summary>
        /// Gives the printing system this link's page settings, then lets the component fill the
        /// marginal header, detail and marginal footer areas.
        /// </summary>
        public void CreateDocument(bool buildForInstantPreview)
        {
            // buildForInstantPreview is ignored here: the whole document is always built before
            // this returns. DevExpress, given true, builds the pages in the background while the
            // preview shows the first ones.
            PrintingSystem ps = PrintingSystem;
            XtraPageSettings settings = ps.PageSettings;
            if (PaperKind == PaperKind.Custom)
                settings.SetPaper(PaperKind.Custom, new PaperSize("Custom", CustomPaperSize.Width, CustomPaperSize.Height));
            else
                settings.PaperKind = PaperKind;
            settings.Landscape = Landscape;
            settings.LeftMargin = Margins.Left;
            settings.TopMargin = Margins.Top;
            settings.RightMargin = Margins.Right;
            settings.BottomMargin = Margins.Bottom;
            ps.PageHeaderFooter = _PageHeaderFooter;
            ps.Begin();
            Component.Initialize(ps, this);
            CreateArea("MarginalHeader", BrickModifier.MarginalHeader);
            CreateArea("Detail", BrickModifier.Detail);
            CreateArea("MarginalFooter", BrickModifier.MarginalFooter);
            Component.Finalize(ps, this);
            ps.End();
        }

        private void CreateArea(string areaName, BrickModifier modifier)
        {
            PrintingSystem.Graph.Modifier = modifier;
            Component.CreateArea(areaName, PrintingSystem.Graph);
        }

        /// <summary>Builds the document and shows the printing system's preview modally.</summary>
        public void ShowPreviewDialog(IWin32Window owner)
        {
            CreateDocument(true);
            PrintingSystem.PreviewFormEx.ShowDialog(owner);
        }
    }
}

namespace DevExpress.XtraPrinting.BrickExporters
{
    /// <summary>Names the exporter class that draws a brick class.</summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class BrickExporterAttribute : Attribute
    {
        public BrickExporterAttribute(Type exporterType)
        {
            ExporterType = exporterType;
        }

        public Type ExporterType { get; private set; }
    }

    /// <summary>Draws a brick onto a page; a plain visual brick draws nothing.</summary>
    public class VisualBrickExporter
    {
        public VisualBrick Brick { get; internal set; }

        /// <summary>
        /// Draws nothing here. DevExpress's visual brick exporter paints the brick's background and
        /// borders.
        /// </summary>
        public virtual void Draw(IGraphics gr, RectangleF rect, RectangleF parentRect)
        {
        }
    }

    /// <summary>Draws an image brick's image stretched over the brick.</summary>
    public class ImageBrickExporter : VisualBrickExporter
    {
        public override void Draw(IGraphics gr, RectangleF rect, RectangleF parentRect)
        {
            DrawClientContent(gr, rect);
        }

        protected virtual void DrawClientContent(IGraphics gr, RectangleF clientRect)
        {
            Image image = ((ImageBrick)Brick).Image;
            if (image != null)
                gr.DrawImage(image, clientRect);
        }
    }
}
