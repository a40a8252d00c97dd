// Stand-in for DevExpress.XtraBars (DevExpress WinForms), written from the library's callers on
// plain System.Windows.Forms: bar items raise ItemClick from a ContextMenuStrip (PopupMenu) or from a
// ToolStrip shown by a BarDockControl. Not DevExpress code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace DevExpress.XtraBars
{
    public enum BarItemVisibility
    {
        Always,
        Never
    }

    public enum BarDockStyle
    {
        Top,
        Bottom,
        Left,
        Right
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
        private BarItemVisibility _Visibility = BarItemVisibility.Always;

        public event ItemClickEventHandler ItemClick;

        /// <summary>Raised when a shown property changes, so tool strips follow it.</summary>
        internal event EventHandler Changed;

        public BarManager Manager { get; set; }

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

        public BarItemVisibility Visibility
        {
            get { return _Visibility; }
            set { _Visibility = value; OnChanged(); }
        }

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
            set { _Down = value; OnChanged(); }
        }

        internal override bool IsChecked
        {
            get { return _Down; }
        }
    }

    public class BarButtonItem : BarBaseButtonItem
    {
        public BarButtonItem()
        {
        }

        public BarButtonItem(BarManager manager, string caption)
        {
            Manager = manager;
            Caption = caption;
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
            Manager = manager;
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
    /// Designer list of links; adding to it adds the links to its owner.
    /// </summary>
    public class LinksInfo : List<LinkPersistInfo>
    {
        private readonly Func<BarItem, BarItemLink> _AddItem;

        internal LinksInfo(Func<BarItem, BarItemLink> addItem)
        {
            _AddItem = addItem;
        }

        public new void AddRange(IEnumerable<LinkPersistInfo> infos)
        {
            foreach (LinkPersistInfo info in infos)
                Add(info);
        }

        public new void Add(LinkPersistInfo info)
        {
            base.Add(info);
            _AddItem(info.Item).BeginGroup = info.BeginGroup;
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
        public event EventHandler CloseUp;

        public PopupMenu()
        {
            _LinksPersistInfo = new LinksInfo(AddItem);
        }

        public PopupMenu(IContainer container) : this()
        {
            if (container != null)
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
            _LinksPersistInfo.Clear();
        }

        /// <summary>
        /// Shows the menu at a screen point after BeforePopup (which can cancel it). A chosen entry
        /// raises its item's ItemClick; closing the menu raises CloseUp.
        /// </summary>
        public void ShowPopup(Point screenPoint)
        {
            CancelEventArgs args = new CancelEventArgs();
            BeforePopup?.Invoke(this, args);
            if (args.Cancel)
                return;
            if (_Menu == null)
            {
                _Menu = new ContextMenuStrip();
                _Menu.Closed += (s, e) => CloseUp?.Invoke(this, EventArgs.Empty);
            }
            while (_Menu.Items.Count > 0)
                _Menu.Items[0].Dispose();
            foreach (BarItemLink link in _Links)
            {
                if (link.Item == null || link.Item.Visibility == BarItemVisibility.Never)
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
        private readonly LinksInfo _LinksPersistInfo;

        public Bar(BarManager manager, string name)
        {
            _LinksPersistInfo = new LinksInfo(AddItem);
            BarName = name;
            Text = name;
            Manager = manager;
            if (manager != null)
                manager.Bars.Add(this);
        }

        public BarManager Manager { get; private set; }

        public string BarName { get; set; }

        public string Text { get; set; }

        public BarDockStyle DockStyle { get; set; }

        public LinksInfo LinksPersistInfo
        {
            get { return _LinksPersistInfo; }
        }

        internal List<BarItemLink> Links
        {
            get { return _Links; }
        }

        public BarItemLink AddItem(BarItem item)
        {
            BarItemLink link = new BarItemLink(item);
            _Links.Add(link);
            Manager?.RefreshDockControls();
            return link;
        }

        public void ClearLinks()
        {
            _Links.Clear();
            _LinksPersistInfo.Clear();
            Manager?.RefreshDockControls();
        }
    }

    public class BarItems : IEnumerable<BarItem>
    {
        private readonly BarManager _Manager;
        private readonly List<BarItem> _Items = new List<BarItem>();

        internal BarItems(BarManager manager)
        {
            _Manager = manager;
        }

        public int Count
        {
            get { return _Items.Count; }
        }

        public BarItem this[int index]
        {
            get { return _Items[index]; }
        }

        /// <summary>The item with this Name, or null.</summary>
        public BarItem this[string name]
        {
            get { return _Items.Find(item => item.Name == name); }
        }

        public void Add(BarItem item)
        {
            item.Manager = _Manager;
            _Items.Add(item);
        }

        public void AddRange(BarItem[] items)
        {
            foreach (BarItem item in items)
                Add(item);
        }

        public void Remove(BarItem item)
        {
            _Items.Remove(item);
        }

        public IEnumerator<BarItem> GetEnumerator()
        {
            return _Items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return _Items.GetEnumerator();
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
        private readonly BarItems _Items;
        private readonly List<Bar> _Bars = new List<Bar>();
        private readonly BarDockControls _DockControls;

        public BarManager()
        {
            _Items = new BarItems(this);
            _DockControls = new BarDockControls(this);
        }

        public BarManager(IContainer container) : this()
        {
            if (container != null)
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
            RefreshDockControls();
        }
    }

    /// <summary>
    /// The strip along one side of the form that shows the bars docked there as a ToolStrip. It
    /// takes the side from its Dock, and has no size when no bar is docked there.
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

        private BarDockStyle? Side
        {
            get
            {
                switch (Dock)
                {
                    case DockStyle.Top: return BarDockStyle.Top;
                    case DockStyle.Bottom: return BarDockStyle.Bottom;
                    case DockStyle.Left: return BarDockStyle.Left;
                    case DockStyle.Right: return BarDockStyle.Right;
                }
                return null;
            }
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
            if (_Manager != null && Side != null)
                bars = _Manager.Bars.FindAll(b => b.DockStyle == Side.Value);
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
            bool vertical = Dock == DockStyle.Left || Dock == DockStyle.Right;
            _Strip.LayoutStyle = vertical ? ToolStripLayoutStyle.VerticalStackWithOverflow : ToolStripLayoutStyle.HorizontalStackWithOverflow;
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
            Controls.Add(_Strip);
            Size preferred = _Strip.GetPreferredSize(Size.Empty);
            if (vertical)
                Width = preferred.Width;
            else
                Height = preferred.Height;
        }

        private static void UpdateButton(ToolStripButton button)
        {
            BarItem item = ((BarItemLink)button.Tag).Item;
            button.Text = item.Caption;
            button.ToolTipText = item.Hint;
            button.Enabled = item.Enabled;
            button.Checked = item.IsChecked;
            button.Visible = item.Visibility != BarItemVisibility.Never;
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
