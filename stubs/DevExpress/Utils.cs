// Stand-in for DevExpress.Utils (DevExpress WinForms), written from the library's callers on plain
// System.Windows.Forms: ImageCollection, ImageCollectionStreamer, ToolTipController, DefaultBoolean
// and HorzAlignment. Not DevExpress code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.Utils
{
    public enum DefaultBoolean
    {
        Default,
        True
    }

    public enum HorzAlignment
    {
        Default,
        Center
    }

    public class AppearanceOptions
    {
        /// <summary>Use the TextOptions of the appearance rather than the default ones.</summary>
        public bool UseTextOptions { get; set; }
    }

    public class TextOptions
    {
        public HorzAlignment HAlignment { get; set; } = HorzAlignment.Default;
    }

    /// <summary>
    /// How cells are drawn: only the text alignment is kept.
    /// </summary>
    public class AppearanceObject
    {
        private AppearanceOptions _Options = new AppearanceOptions();
        private TextOptions _TextOptions = new TextOptions();

        public AppearanceOptions Options
        {
            get { return _Options; }
        }

        public TextOptions TextOptions
        {
            get { return _TextOptions; }
        }
    }

    /// <summary>
    /// The images a designer streams into an ImageCollection.
    /// </summary>
    [Serializable]
    public class ImageCollectionStreamer
    {
        private List<Image> _Images = new List<Image>();

        public List<Image> Images
        {
            get { return _Images; }
        }
    }

    /// <summary>
    /// A list of images addressed by index.
    /// </summary>
    public class ImageCollection : Component, ISupportInitialize
    {
        private ImageCollectionImages _Images = new ImageCollectionImages();

        public ImageCollection(IContainer container)
        {
            container.Add(this);
        }

        public ImageCollectionImages Images
        {
            get { return _Images; }
        }

        /// <summary>
        /// Loads the streamed images; null leaves the collection empty.
        /// </summary>
        public ImageCollectionStreamer ImageStream
        {
            set
            {
                _Images.List.Clear();
                if (value != null)
                    _Images.List.AddRange(value.Images);
            }
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    public class ImageCollectionImages
    {
        internal readonly List<Image> List = new List<Image>();

        /// <summary>
        /// Null when the index holds no image.
        /// </summary>
        public Image this[int index]
        {
            get { return (index >= 0 && index < List.Count) ? List[index] : null; }
        }

        /// <summary>
        /// Names the image at an index; nothing here looks images up by name.
        /// </summary>
        public void SetKeyName(int index, string name)
        {
        }
    }

    public class ToolTipControlInfo
    {
        public ToolTipControlInfo(object obj, string text)
        {
            Object = obj;
            Text = text;
        }

        /// <summary>
        /// The object the tip belongs to: the tip stays up while the mouse stays on it.
        /// </summary>
        public object Object { get; set; }

        public string Text { get; set; }
    }

    public class ToolTipControllerGetActiveObjectInfoEventArgs : EventArgs
    {
        public ToolTipControllerGetActiveObjectInfoEventArgs(Control control, Point position)
        {
            SelectedControl = control;
            ControlMousePosition = position;
        }

        public Control SelectedControl { get; private set; }

        public Point ControlMousePosition { get; private set; }

        public ToolTipControlInfo Info { get; set; }
    }

    public delegate void ToolTipControllerGetActiveObjectInfoEventHandler(object sender, ToolTipControllerGetActiveObjectInfoEventArgs e);

    /// <summary>
    /// Shows tool tips over the controls it is attached to; the text for the object under the mouse
    /// comes from GetActiveObjectInfo.
    /// </summary>
    public class ToolTipController : Component
    {
        private ToolTip _ToolTip = new ToolTip();
        private object _ActiveObject;

        public event ToolTipControllerGetActiveObjectInfoEventHandler GetActiveObjectInfo;

        public ToolTipController(IContainer container)
        {
            container.Add(this);
        }

        internal void Attach(Control control)
        {
            control.MouseMove += Control_MouseMove;
            control.MouseLeave += Control_MouseLeave;
        }

        internal void Detach(Control control)
        {
            control.MouseMove -= Control_MouseMove;
            control.MouseLeave -= Control_MouseLeave;
            Hide(control);
        }

        private void Control_MouseMove(object sender, MouseEventArgs e)
        {
            Control control = (Control)sender;
            ToolTipControllerGetActiveObjectInfoEventArgs args = new ToolTipControllerGetActiveObjectInfoEventArgs(control, e.Location);
            GetActiveObjectInfo?.Invoke(this, args);
            if (args.Info == null || string.IsNullOrEmpty(args.Info.Text))
            {
                Hide(control);
                return;
            }
            if (Equals(args.Info.Object, _ActiveObject))
                return;
            _ActiveObject = args.Info.Object;
            _ToolTip.Show(args.Info.Text, control, e.X + 12, e.Y + 18, _ToolTip.AutoPopDelay);
        }

        private void Control_MouseLeave(object sender, EventArgs e)
        {
            Hide((Control)sender);
        }

        private void Hide(Control control)
        {
            if (_ActiveObject == null)
                return;
            _ActiveObject = null;
            _ToolTip.Hide(control);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                _ToolTip.Dispose();
            base.Dispose(disposing);
        }
    }
}
