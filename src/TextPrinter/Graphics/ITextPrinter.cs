/*
 * Declares a disposable text-rendering contract. Print overloads draw a string with a font and
 * color, optionally inside a rectangle with options, alignment and direction. Matching Measure
 * overloads take the same arguments and return a TextExtents instead of drawing.
 */
using System;
using System.Drawing;

namespace Galmevo.EVLibrary.TextPrinter.Graphics
{
    public enum TextAlignment
    {
        Near,
        Center,
        Far
    }

    public enum TextDirection
    {
        LeftToRight,
        RightToLeft,
        Vertical
    }

    /// <summary>
    /// Default is zero and NoCache is one, so Default means no flags are set.
    /// </summary>
    [Flags]
    public enum TextPrinterOptions
    {
        Default,
        NoCache
    }

    public interface ITextPrinter : IDisposable
    {
        void Print(string text, Font font, Color color);
        void Print(string text, Font font, Color color, RectangleF rect);
        void Print(string text, Font font, Color color, RectangleF rect, TextPrinterOptions options);
        void Print(string text, Font font, Color color, RectangleF rect, TextPrinterOptions options, TextAlignment alignment);
        void Print(string text, Font font, Color color, RectangleF rect, TextPrinterOptions options, TextAlignment alignment, TextDirection direction);
        
        TextExtents Measure(string text, Font font);
        TextExtents Measure(string text, Font font, RectangleF rect);
        TextExtents Measure(string text, Font font, RectangleF rect, TextPrinterOptions options);
        TextExtents Measure(string text, Font font, RectangleF rect, TextPrinterOptions options, TextAlignment alignment);
        TextExtents Measure(string text, Font font, RectangleF rect, TextPrinterOptions options, TextAlignment alignment, TextDirection direction);

        void Begin();
        void End();
    }
}
