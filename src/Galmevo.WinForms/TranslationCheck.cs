using System.Drawing;

namespace Galmevo.WinForms
{
    /// <summary>
    /// A form that a translation check can show, to see its translated text.
    /// Hide, Close and Location reach the Form's own members even where the form hides them.
    /// </summary>
    public interface IFormTranslationCheck
    {
        void Hide();
        void Close();
        Point Location { get; set; }
    }

    /// <summary>
    /// A user control that a translation check can show.
    /// </summary>
    public interface IucTranslationCheck
    {
    }
}
