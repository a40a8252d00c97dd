/*
 * Two tests of scale printing. The first builds a view holding a point and a polyline, gives its
 * ViewPrintManager A5 paper, a scale of 500 and text sizes, exports a PDF, and checks the page
 * count and page size in the raw file. The second checks that the static greyscale conversion
 * turns coloured pixels grey.
 */
using System.Drawing;
using System.Drawing.Printing;
using System.IO;
using System.Text.RegularExpressions;
using DevExpress.XtraPrinting;
using EVViewer;
using Galmevo.EVLibrary;
using Xunit;

namespace EVLibrary.Tests
{
    /// <summary>Scale printing of the view, as the example host joins it.</summary>
    public class PrintTests
    {
        [Fact]
        public void ExportDocumentWritesOnePdfPageAtThePaperSize()
        {
            string file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".pdf");
            using (GLView view = new GLView())
            {
                GLControlTests.AddPointAndPolyline(view);
                var manager = new ViewPrintManager(new PrintingSystem(), new EntityPrinter(view.Owner, view.Control), view.Control);
                // PaperSize is in hundredths of an inch, so 583 x 827 is 5.83 x 8.27 in; at 72
                // points an inch that is about 420 x 595, the sizes checked below.
                manager.PaperSize = new PaperSize("A5", 583, 827) { RawKind = (int)PaperKind.A5 };
                manager.SetPrintScale(500);
                // Writing the current value back must leave the control's print font at its
                // default size.
                manager.TextSize = manager.TextSize;
                Assert.Equal(EVOpenGLControl.DEFAULT_TEXT_PRINT_FONT_SIZE, view.Control.TextPrintFont.Size);
                manager.TextSize = 10;
                Assert.Equal(10, manager.TextSize);
                manager.ExportDocument(file);
            }
            // ISO-8859-1 maps each byte to one char, so the binary streams of the PDF read as text
            // without breaking the regex searches.
            string pdf = File.ReadAllText(file, System.Text.Encoding.GetEncoding("ISO-8859-1"));
            File.Delete(file);
            // The \b stops a match inside "/Pages", so only the page objects are counted.
            Assert.Single(Regex.Matches(pdf, @"/Type\s*/Page\b"));
            // A5 landscape (the default orientation) in points: 595 x 420.
            Match box = Regex.Match(pdf, @"/MediaBox\s*\[\s*0\s+0\s+([\d.]+)\s+([\d.]+)");
            Assert.Equal(595, double.Parse(box.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture), 0);
            Assert.Equal(420, double.Parse(box.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture), 0);
        }

        [Fact]
        public void GreyScaleConversionLeavesOnlyGreyPixels()
        {
            Bitmap colours = new Bitmap(3, 1);
            colours.SetPixel(0, 0, Color.Red);
            colours.SetPixel(1, 0, Color.FromArgb(20, 200, 90));
            colours.SetPixel(2, 0, Color.Blue);
            Bitmap grey = BaseScalePrintManager.ConvertToGreyScale(colours);
            for (int x = 0; x < 3; x++)
            {
                Color c = grey.GetPixel(x, 0);
                Assert.True(c.R == c.G && c.G == c.B, c.ToString());
            }
            // Pure red must come out near 76; a red weight of about 0.3 gives this, since 255 ×
            // 0.299 ≈ 76.
            Assert.InRange(grey.GetPixel(0, 0).R, 75, 78);
        }
    }
}
