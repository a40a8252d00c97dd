/*
 * Holds one line of a TextBlock: its text and its foreground and background colours, all set by
 * the constructor.
 */
using System.Drawing;

namespace Galmevo.EVLibrary
{
    public class TextBlockItem
    {
        public string Text { get; set; }
        public Color ForeColor { get; set; }
        public Color BackColor { get; set; } = Color.Empty;

        public TextBlockItem(string text, Color fore, Color back)
        {
            Text = text;
            ForeColor = fore;
            BackColor = back;
        }
    }
}
