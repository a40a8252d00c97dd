// OpenTK.Compatibility is referenced under this alias: its OpenTK.Graphics namespace repeats GL and
// the GL enums of OpenTK.Graphics.OpenGL, which would make them ambiguous in every file that
// imports both OpenTK.Graphics and OpenTK.Graphics.OpenGL.
extern alias OpenTKCompat;

using System.Drawing;
using OTK = OpenTKCompat::OpenTK.Graphics;

namespace Galmevo.EVLibrary.TextPrinter.Graphics
{
    /// <summary>
    /// The constructor casts this to OpenTK.Compatibility's TextQuality by numeric value, so each
    /// member here selects the compat member with the same number.
    /// </summary>
    public enum TextQuality
    {
        Default
    }

    /// <summary>
    /// The size of a measured text, in pixels.
    /// </summary>
    public class TextExtents
    {
        /// <summary>
        /// RectangleF is a struct, so the box is stored as a copy and cannot change after
        /// construction.
        /// </summary>
        private readonly RectangleF _BoundingBox;

        public TextExtents(RectangleF boundingBox)
        {
            _BoundingBox = boundingBox;
        }

        public RectangleF BoundingBox { get { return _BoundingBox; } }
    }

    /// <summary>
    /// Draws and measures text in the current GL context, handing on to OpenTK.Compatibility's
    /// text printer. Print draws in window pixels (origin top left) between Begin and End.
    /// </summary>
    public class TextPrinter : ITextPrinter
    {
        /// <summary>
        /// Created once in the constructor. Every member of this class forwards to it, and Dispose
        /// releases it.
        /// </summary>
        private readonly OTK.TextPrinter _Printer;

        public TextPrinter(TextQuality quality)
        {
            _Printer = new OTK.TextPrinter((OTK.TextQuality)quality);
        }

        public void Print(string text, Font font, Color color)
        {
            _Printer.Print(text, font, color);
        }

        public void Print(string text, Font font, Color color, RectangleF rect)
        {
            _Printer.Print(text, font, color, rect);
        }

        /// <summary>
        /// Enum arguments are cast by number, never by name, so TextPrinterOptions here must number
        /// its flags exactly as the compat enum does. The same holds for TextAlignment and
        /// TextDirection in the overloads below.
        /// </summary>
        public void Print(string text, Font font, Color color, RectangleF rect, TextPrinterOptions options)
        {
            _Printer.Print(text, font, color, rect, (OTK.TextPrinterOptions)options);
        }

        public void Print(string text, Font font, Color color, RectangleF rect, TextPrinterOptions options, TextAlignment alignment)
        {
            _Printer.Print(text, font, color, rect, (OTK.TextPrinterOptions)options, (OTK.TextAlignment)alignment);
        }

        public void Print(string text, Font font, Color color, RectangleF rect, TextPrinterOptions options, TextAlignment alignment, TextDirection direction)
        {
            _Printer.Print(text, font, color, rect, (OTK.TextPrinterOptions)options, (OTK.TextAlignment)alignment, (OTK.TextDirection)direction);
        }

        /// <summary>
        /// Each Measure overload wraps the compat result in this library's TextExtents, so callers
        /// never receive OpenTK.Compatibility types.
        /// </summary>
        public TextExtents Measure(string text, Font font)
        {
            return Extents(_Printer.Measure(text, font));
        }

        public TextExtents Measure(string text, Font font, RectangleF rect)
        {
            return Extents(_Printer.Measure(text, font, rect));
        }

        public TextExtents Measure(string text, Font font, RectangleF rect, TextPrinterOptions options)
        {
            return Extents(_Printer.Measure(text, font, rect, (OTK.TextPrinterOptions)options));
        }

        public TextExtents Measure(string text, Font font, RectangleF rect, TextPrinterOptions options, TextAlignment alignment)
        {
            return Extents(_Printer.Measure(text, font, rect, (OTK.TextPrinterOptions)options, (OTK.TextAlignment)alignment));
        }

        public TextExtents Measure(string text, Font font, RectangleF rect, TextPrinterOptions options, TextAlignment alignment, TextDirection direction)
        {
            return Extents(_Printer.Measure(text, font, rect, (OTK.TextPrinterOptions)options, (OTK.TextAlignment)alignment, (OTK.TextDirection)direction));
        }

        /// <summary>
        /// Only BoundingBox is carried over; anything else the compat extents hold is dropped.
        /// </summary>
        private static TextExtents Extents(OTK.TextExtents extents)
        {
            return new TextExtents(extents.BoundingBox);
        }

        /// <summary>
        /// Forwarded unchanged; the wrapped printer sets up the drawing state that the following
        /// Print calls rely on.
        /// </summary>
        public void Begin()
        {
            _Printer.Begin();
        }

        /// <summary>
        /// Forwarded unchanged; pairs with Begin.
        /// </summary>
        public void End()
        {
            _Printer.End();
        }

        /// <summary>
        /// Disposes the wrapped printer; any call made after this goes to a disposed object.
        /// </summary>
        public void Dispose()
        {
            _Printer.Dispose();
        }
    }
}
