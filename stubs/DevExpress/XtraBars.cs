// Stand-in for DevExpress.XtraBars (DevExpress WinForms), written from the library's callers on
// plain System.Windows.Forms: bar items raise ItemClick from a ContextMenuStrip (PopupMenu) or from a
// ToolStrip shown by a BarDockControl. Not DevExpress code.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace DevExpress.XtraBars
{
    public enum BarItemVisibility
    {
        Always
    }

    public enum BarDockStyle
    {
        Top
    }

    public enum BarButtonStyle
    {
        Default,
        Check
    }

    public class ItemClickEventArgs : EventArgs
    {
        public ItemClickEventArgs(BarItem item, BarItemLink link)
        {
            Item = item;
            Link = link;
        }

        public BarItem Item { get; private set; }

        public BarItemLink Link { get; private set; }
    }

    public delegate void ItemClickEventHandler(object sender, ItemClickEventArgs e);

    /// <summary>
    /// A command shown as a button on a bar or as an entry of a popup menu.
    /// </summary>
    public class BarItem : Component
    {
        private string _Caption = "";
        private string _Hint = "";
        private bool _Enabled = true;

        public event ItemClickEventHandler ItemClick;

        /// <summary>Raised when a shown property changes, so tool strips follow it.</summary>
        internal event EventHandler Changed;

        public string Name { get; set; }

        public int Id { get; set; }

        public string Caption
        {
            get { return _Caption; }
            set { _Caption = value; OnChanged(); }
        }

        public string Hint
        {
            get { return _Hint; }
            set { _Hint = value; OnChanged(); }
        }

        public bool Enabled
        {
            get { return _Enabled; }
            set { _Enabled = value; OnChanged(); }
        }

        public BarItemVisibility Visibility { get; set; }

        protected void OnChanged()
        {
            Changed?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// What a click does: check items toggle first, then ItemClick is raised.
        /// </summary>
        internal virtual void PerformClick(BarItemLink link)
        {
            if (!_Enabled)
                return;
            ItemClick?.Invoke(this, new ItemClickEventArgs(this, link));
        }

        internal virtual bool IsChecked
        {
            get { return false; }
        }

        internal ToolStripMenuItem CreateMenuItem(BarItemLink link)
        {
            ToolStripMenuItem mi = new ToolStripMenuItem(Caption);
            mi.Enabled = Enabled;
            mi.Checked = IsChecked;
            mi.ToolTipText = Hint;
            mi.Click += (s, e) => PerformClick(link);
            return mi;
        }
    }

    public class BarBaseButtonItem : BarItem
    {
        private bool _Down;

        /// <summary>Shown as a pressed button.</summary>
        public bool Down
        {
            get { return _Down; }
            set
            {
                _Down = value;
                OnChanged();
                if (value)
                    OnPressed();
            }
        }

        internal virtual void OnPressed()
        {
        }

        internal override bool IsChecked
        {
            get { return _Down; }
        }
    }

    public class BarButtonItem : BarBaseButtonItem
    {
        private readonly BarManager _Manager;

        public BarButtonItem()
        {
        }

        public BarButtonItem(BarManager manager, string caption)
        {
            _Manager = manager;
            Caption = caption;
        }

        public BarButtonStyle ButtonStyle { get; set; }

        /// <summary>Check buttons of the manager sharing a GroupIndex other than 0 are pressed one at a time.</summary>
        public int GroupIndex { get; set; }

        internal override void OnPressed()
        {
            if (ButtonStyle != BarButtonStyle.Check || GroupIndex == 0 || _Manager == null)
                return;
            foreach (BarButtonItem other in _Manager.Items.OfType<BarButtonItem>())
                if (other != this && other.Down && other.ButtonStyle == BarButtonStyle.Check && other.GroupIndex == GroupIndex)
                    other.Down = false;
        }
    }

    /// <summary>
    /// A button that stays checked or unchecked; a click toggles Checked before ItemClick.
    /// </summary>
    public class BarCheckItem : BarBaseButtonItem
    {
        public BarCheckItem()
        {
        }

        public BarCheckItem(BarManager manager, bool check)
        {
            Checked = check;
        }

        public bool Checked
        {
            get { return Down; }
            set { Down = value; }
        }

        internal override void PerformClick(BarItemLink link)
        {
            if (!Enabled)
                return;
            Checked = !Checked;
            base.PerformClick(link);
        }
    }

    /// <summary>
    /// An item placed in a menu or on a bar.
    /// </summary>
    public class BarItemLink
    {
        internal BarItemLink(BarItem item)
        {
            Item = item;
        }

        public BarItem Item { get; private set; }

        /// <summary>A separator comes before this link.</summary>
        public bool BeginGroup { get; set; }
    }

    public class LinkPersistInfo
    {
        public LinkPersistInfo(BarItem item) : this(item, false)
        {
        }

        public LinkPersistInfo(BarItem item, bool beginGroup)
        {
            Item = item;
            BeginGroup = beginGroup;
        }

        public BarItem Item { get; private set; }

        public bool BeginGroup { get; private set; }
    }

    /// <summary>
    /// Designer list of links; adding to it adds the links to its menu.
    /// </summary>
    public class LinksInfo
    {
        private readonly PopupMenu _Menu;

        internal LinksInfo(PopupMenu menu)
        {
            _Menu = menu;
        }

        public void AddRange(IEnumerable<LinkPersistInfo> infos)
        {
            foreach (LinkPersistInfo info in infos)
                _Menu.AddItem(info.Item).BeginGroup = info.BeginGroup;
        }
    }

    /// <summary>
    /// A context menu of bar items, shown as a ContextMenuStrip.
    /// </summary>
    public class PopupMenu : Component, ISupportInitialize
    {
        private readonly List<BarItemLink> _Links = new List<BarItemLink>();
        private readonly LinksInfo _LinksPersistInfo;
        private ContextMenuStrip _Menu;

        public event CancelEventHandler BeforePopup;

        public PopupMenu()
        {
            _LinksPersistInfo = new LinksInfo(this);
        }

        public PopupMenu(IContainer container) : this()
        {
            container.Add(this);
        }

        public BarManager Manager { get; set; }

        public string Name { get; set; }

        public LinksInfo LinksPersistInfo
        {
            get { return _LinksPersistInfo; }
        }

        public IList<BarItemLink> ItemLinks
        {
            get { return _Links.AsReadOnly(); }
        }

        public BarItemLink AddItem(BarItem item)
        {
            BarItemLink link = new BarItemLink(item);
            _Links.Add(link);
            return link;
        }

        public void ClearLinks()
        {
            _Links.Clear();
        }

        /// <summary>
        /// Shows the menu at a screen point after BeforePopup (which can cancel it). A chosen entry
        /// raises its item's ItemClick.
        /// </summary>
        public void ShowPopup(Point screenPoint)
        {
            CancelEventArgs args = new CancelEventArgs();
            BeforePopup?.Invoke(this, args);
            if (args.Cancel)
                return;
            if (_Menu == null)
                _Menu = new ContextMenuStrip();
            while (_Menu.Items.Count > 0)
                _Menu.Items[0].Dispose();
            foreach (BarItemLink link in _Links)
            {
                if (link.Item == null)
                    continue;
                if (link.BeginGroup && _Menu.Items.Count > 0)
                    _Menu.Items.Add(new ToolStripSeparator());
                _Menu.Items.Add(link.Item.CreateMenuItem(link));
            }
            if (_Menu.Items.Count > 0)
                _Menu.Show(screenPoint);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && _Menu != null)
                _Menu.Dispose();
            base.Dispose(disposing);
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    /// <summary>
    /// A tool bar: its links are shown by the BarDockControl docked on the same side.
    /// </summary>
    public class Bar
    {
        private readonly List<BarItemLink> _Links = new List<BarItemLink>();
        private readonly BarManager _Manager;

        public Bar(BarManager manager, string name)
        {
            BarName = name;
            _Manager = manager;
            manager.Bars.Add(this);
        }

        public string BarName { get; set; }

        public BarDockStyle DockStyle { get; set; }

        internal List<BarItemLink> Links
        {
            get { return _Links; }
        }

        public BarItemLink AddItem(BarItem item)
        {
            BarItemLink link = new BarItemLink(item);
            _Links.Add(link);
            _Manager.RefreshDockControls();
            return link;
        }
    }

    public class BarItems : List<BarItem>
    {
        /// <summary>The item with this Name, or null.</summary>
        public BarItem this[string name]
        {
            get { return Find(item => item.Name == name); }
        }
    }

    public class BarDockControls : List<BarDockControl>
    {
        private readonly BarManager _Manager;

        internal BarDockControls(BarManager manager)
        {
            _Manager = manager;
        }

        public new void Add(BarDockControl control)
        {
            base.Add(control);
            control.Manager = _Manager;
        }
    }

    /// <summary>
    /// Holds the bar items of a form (found by name), its bars and the dock controls showing them.
    /// </summary>
    public class BarManager : Component, ISupportInitialize
    {
        private readonly BarItems _Items = new BarItems();
        private readonly List<Bar> _Bars = new List<Bar>();
        private readonly BarDockControls _DockControls;

        public BarManager()
        {
            _DockControls = new BarDockControls(this);
        }

        public BarManager(IContainer container) : this()
        {
            container.Add(this);
        }

        public BarItems Items
        {
            get { return _Items; }
        }

        public List<Bar> Bars
        {
            get { return _Bars; }
        }

        public BarDockControls DockControls
        {
            get { return _DockControls; }
        }

        /// <summary>The form or control the bars belong to.</summary>
        public Control Form { get; set; }

        /// <summary>The next free item Id.</summary>
        public int MaxItemId { get; set; }

        /// <summary>
        /// Brings the dock controls up to date with the bars' links now.
        /// </summary>
        public void ForceLinkCreate()
        {
            RefreshDockControls();
        }

        internal void RefreshDockControls()
        {
            foreach (BarDockControl dock in _DockControls)
                dock.RefreshBars();
        }

        void ISupportInitialize.BeginInit()
        {
        }

        void ISupportInitialize.EndInit()
        {
        }
    }

    /// <summary>
    /// The strip along one side of the form that shows the bars docked there as a ToolStrip. It
    /// takes the side from its Dock (bars dock only at the top), and has no size when no bar is
    /// docked there.
    /// </summary>
    public class BarDockControl : Control
    {
        private BarManager _Manager;
        private ToolStrip _Strip;
        private readonly List<BarItem> _Watched = new List<BarItem>();

        public BarManager Manager
        {
            get { return _Manager; }
            set
            {
                _Manager = value;
                RefreshBars();
            }
        }

        protected override void OnDockChanged(EventArgs e)
        {
            base.OnDockChanged(e);
            RefreshBars();
        }

        internal void RefreshBars()
        {
            foreach (BarItem item in _Watched)
                item.Changed -= Item_Changed;
            _Watched.Clear();
            if (_Strip != null)
            {
                Controls.Remove(_Strip);
                _Strip.Dispose();
                _Strip = null;
            }
            List<Bar> bars = new List<Bar>();
            if (_Manager != null && Dock == DockStyle.Top)
                bars = _Manager.Bars.FindAll(b => b.DockStyle == BarDockStyle.Top);
            if (bars.Count == 0)
            {
                if (Dock == DockStyle.Top || Dock == DockStyle.Bottom)
                    Height = 0;
                else if (Dock != DockStyle.None)
                    Width = 0;
                return;
            }
            _Strip = new ToolStrip();
            _Strip.Dock = DockStyle.Fill;
            _Strip.GripStyle = ToolStripGripStyle.Hidden;
            foreach (Bar bar in bars)
            {
                if (_Strip.Items.Count > 0)
                    _Strip.Items.Add(new ToolStripSeparator());
                foreach (BarItemLink link in bar.Links)
                {
                    if (link.Item == null)
                        continue;
                    if (link.BeginGroup && _Strip.Items.Count > 0)
                        _Strip.Items.Add(new ToolStripSeparator());
                    ToolStripButton button = new ToolStripButton();
                    button.Tag = link;
                    button.Click += (s, e) => link.Item.PerformClick(link);
                    _Strip.Items.Add(button);
                    UpdateButton(button);
                    if (!_Watched.Contains(link.Item))
                    {
                        _Watched.Add(link.Item);
                        link.Item.Changed += Item_Changed;
                    }
                }
            }
            // Items back from the overflow keep their overflow places until a second layout.
            _Strip.VisibleChanged += (s, e) => ((ToolStrip)s).PerformLayout();
            Controls.Add(_Strip);
            Height = _Strip.GetPreferredSize(Size.Empty).Height;
        }

        private static void UpdateButton(ToolStripButton button)
        {
            BarItem item = ((BarItemLink)button.Tag).Item;
            button.Text = item.Caption;
            button.ToolTipText = item.Hint;
            button.Enabled = item.Enabled;
            button.Checked = item.IsChecked;
        }

        private void Item_Changed(object sender, EventArgs e)
        {
            if (_Strip == null)
                return;
            foreach (ToolStripItem tsi in _Strip.Items)
            {
                ToolStripButton button = tsi as ToolStripButton;
                if (button != null && ((BarItemLink)button.Tag).Item == sender)
                    UpdateButton(button);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (BarItem item in _Watched)
                    item.Changed -= Item_Changed;
                _Watched.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
