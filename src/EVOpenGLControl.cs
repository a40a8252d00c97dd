/*
 * Hosts an OpenGL view inside a WinForms control: on load it creates the viewport state, hooks
 * mouse and keyboard handlers, starts a short repaint timer, builds the fixed display lists and
 * reads the driver's texture limits. Marker helpers draw crosses, squares, dots and triangles at
 * world points in pixel space. Each non-Raw helper wraps its Raw twin between Prepare2DGraphics
 * and End2DGraphics, so callers can batch several Raw calls inside one such pair. Middle-button
 * drags pan or rotate and the wheel zooms, all gated by _Zoomable. Picking maps a colour-pick
 * index into _SelectionData. Grip hits are found by walking the view-object lists in screen space.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Timers;
using System.Collections;
using System.Collections.Generic;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Graphics;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Linq;
using ITextPrinter = Galmevo.EVLibrary.TextPrinter.Graphics.ITextPrinter;
using TextPrinterOptions = Galmevo.EVLibrary.TextPrinter.Graphics.TextPrinterOptions;
using DevExpress.XtraPrinting;

namespace Galmevo.EVLibrary
{
	public partial class EVOpenGLControl : GLControl, IEditView, IDataView, IScalePrintViewport, IPrintable
	{
        /// <summary>
        /// Capacity of _SelectBuffer, which is allocated once at this size when the control is
        /// constructed.
        /// </summary>
        private const int BUF_SIZE = 20000;		// size of selection buffer
        /// <summary>
        /// Used both for drawing grip squares and as the hit tolerance in TestGripObject. A grip at
        /// screen (100,50) is hit by the mouse at (106,44) but not at (107,50).
        /// </summary>
        public const int GRIP_HALF_SIZE = 6;
        /// <summary>
        /// Cross and triangle markers reach this many pixels from their centre, so the cross arms
        /// run from -3 to 3.
        /// </summary>
        public const int POINT_HALF_SIZE = 3;

        /// <summary>
        /// 16-bit line-stipple masks in which each set bit draws a pixel of the repeating pattern;
        /// 0xaaaa alternates single pixels on and off, 0xcccc runs two on and two off, and 0xf0f0
        /// runs four on and four off.
        /// </summary>
        public const ushort STIPPLE_DOT = 0xaaaa;
        public const ushort STIPPLE_DASH = 0xcccc;
        public const ushort STIPPLE_LONG_DASH = 0xf0f0;
        public const ushort STIPPLE_DOT_DASH = 0x4f4f;

        /// <summary>
        /// Display list names, filled in by MakeStandardDisplayLists as consecutive offsets from
        /// _DisplayListBase; they stay 0 until that runs.
        /// </summary>
        private int PREPARE_2D_GRAPHICS_LIST;
		private int END_2D_GRAPHICS_LIST;
		private int CROSS_DISPLAY_LIST;
		private int SQUARE_DISPLAY_LIST;
		private int DOT_DISPLAY_LIST;
		private int TRIANGLE_DISPLAY_LIST;
		private int AXES_DISPLAY_LIST;
		private int HOLLOW_GRIP_DISPLAY_LIST;
		private int SOLID_GRIP_DISPLAY_LIST;
		private T3DRectPrism _DataExtents = new T3DRectPrism();

		public Matrix4 _ProjectionMatrix;
		public Matrix4 _ModelViewMatrix;
        public ViewportChangedDelegate _ViewportChanged = null;
		private AfterRenderDelegate _BeforeRender;
		private AfterRenderDelegate _AfterRender;

		private GetViewObjectsDelegate _GetViewObjects;
		/// <summary>
		/// Cursor for Tab cycling; it is incremented before use, so from 0 the first Tab goes to
		/// selection index 1 and wraps to 0 when that is past the end.
		/// </summary>
		private int _LastSelectedIndex;
		/// <summary>
		/// Set by CheckOpenGLExtensions during OnLoad; false before that.
		/// </summary>
		private bool _SupportsNonPowerOfTwo;
		private int _MaxTextureSize;
		private ITextureProvider _TextureProvider;

        [NonSerialized]
        [Browsable(false)]
		public T3DVector[] ViewExtents;
		private Font _SaveTextPrintFont;
		public TextPrinterOptions _TextPrinterOptions;
		private System.Drawing.Rectangle _PrinterScreenRect;
		private System.Drawing.Rectangle _PrinterMarginBounds;
		protected System.Diagnostics.PerformanceCounter ramCounter;

		[Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private IPrintingSystem _PrintingSystem;
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private IBrickGraphics _BrickGraph;
        [Browsable(false), DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        private ILink _PrintableComponentLink;

        public double OrthoScale { get { return _Viewport.OrthoScale; } }

        [Browsable(true), Description("Make the tab key cycle through selected objects and centre them in window")]
        public bool AllowTabSelected
        {
            get { return _TabSelected; }
            set { _TabSelected = value; }
        }
        private string _UniqueID = "";
        private bool _ShowAxes = true;
        private EVGridObject _GridObject = new EVGridObject();
        /// <summary>
        /// Starts with only Full; SetFastDraw and ClearFastDraw add and remove DrawFast without
        /// touching other members.
        /// </summary>
        private Galmevo.Utils.Set<ViewObjectMode> _ViewMode = new Galmevo.Utils.Set<ViewObjectMode>(ViewObjectMode.Full);
        /// <summary>
        /// Decides what the mouse handlers do: None disables drag and wheel, Restrict2D only pans,
        /// FixedCentre only rotates with Shift, Full does both.
        /// </summary>
        private ZoomMode _Zoomable;
        private float _MinimumZoomSize = 10;
        private bool _NoDataToDisplay;
        /// <summary>
        /// One-shot after OnLoad sets AutoReset to false, so each Start gives a single Elapsed 100
        /// ms later.
        /// </summary>
        private System.Timers.Timer _FlashTimer = new System.Timers.Timer(100);
        private bool _BlackAndWhite;
        private bool _2DMode;
        private bool _TabSelected;
        private T3DVector _FlashCoords = new T3DVector();
        private EVOpenGLControlState _Viewport;
        private Stopwatch _Stopwatch = new Stopwatch();
        private IEntityOwner _Owner;
        private ToolManager _ToolManager;
        private bool _Update;
        private bool _ReDraw;
        private bool _RevDrawOrder;
        /// <summary>
        /// Restarted on every wheel event, so it elapses 300 ms after the last wheel notch rather
        /// than after the first.
        /// </summary>
        private System.Timers.Timer _ZoomTimer = new System.Timers.Timer(300);

        private const double DATA_EXCEEDANCE = 10000;

		/// <summary>
		/// Indexed by the value SelectAtColorPicking returns; TestPickObject range-checks that
		/// index before reading.
		/// </summary>
		private List<SelectData> _SelectionData = new List<SelectData>();
        /// <summary>
        /// TestGripObject searches _RevViewObjects when _RevDrawOrder is false and this list when
        /// it is true.
        /// </summary>
        private List<EVBaseViewObject> _ViewObjects = new List<EVBaseViewObject>();
        private List<EVBaseViewObject> _RevViewObjects = new List<EVBaseViewObject>();
		private int[] _SelectBuffer = new int[BUF_SIZE];		// hit list buffer
        private Dictionary<Point, int> _GripOverlap = new Dictionary<Point, int>();
        private int _FlashState = 0;
		private bool _UseLayerColor = true;
        public bool _BlackBackground = false;
		public Color GRIP_COLOR = Color.Black;
		public Color GRIP_LOCKED_COLOR = Color.DarkOrange;
		private int _DisplayListBase;
		/// <summary>
		/// Must equal the number of names assigned in MakeStandardDisplayLists, which uses offsets
		/// 0 through 8.
		/// </summary>
		private int _NumberDisplayLists = 9;
		private readonly Color BACKGROUND_COLOR = Color.White;

        public float Z_COMPRESSION = 0.01f;
		public int[] _ViewportMatrix = new int[4];
		private Stack<EVOpenGLControlState> _ViewportStack = new Stack<EVOpenGLControlState>();
        private T3DVector _ReferencePoint = new T3DVector();
        private T3DVector _CoordinateOrigin = new T3DVector();
		private readonly float DRAW_GRIP_Z_OFFSET = 1.0f;
		private ITextPrinter _TextPrinter = new Galmevo.EVLibrary.TextPrinter.Graphics.TextPrinter(Galmevo.EVLibrary.TextPrinter.Graphics.TextQuality.Default);

		public Font _TextPrintFont = new Font("Tahoma", DEFAULT_TEXT_PRINT_FONT_SIZE);
		private Font _PrinterFont = new Font("Tahoma", 6);

		private double _PrintScale = DEFAULT_PRINT_SCALE;
		private double _UserScale = DEFAULT_PRINT_SCALE;
		private bool _Zooming;
		private bool _Dragging;
		private Point _MouseStart;
		private System.Windows.Forms.Timer _Timer = new System.Windows.Forms.Timer();

		// Arrays of X and Y coordinates for a circle
        private readonly float[,] CircleData = new float[,]{{0,1},{0.5f,0.866f},
														    {0.866f,0.5f},{1,0},
														    {0.866f,-0.5f},
															{0.5f,-0.866f},
															{0,-1},{-0.5f,-0.866f},
															{-0.866f,-0.5f},{-1,0},
															{-0.866f,0.5f},
															{-0.5f,0.866f}};
        /// <summary>
        /// Nineteen points on the unit circle spaced about 18.95 degrees apart, running clockwise
        /// from (0,1); for example sin(18.95°) ≈ 0.3247. The start point is not repeated at the
        /// end.
        /// </summary>
        private readonly float[,] SmoothCircleData = new float[,]{ {     0, 1},{ 0.3247f, 0.9458f},
                                                                {0.6142f, 0.7891f},{0.8372f, 0.5469f} ,
			                                                    {0.9694f, 0.2455f},{0.9966f, -0.0826f},
			                                                    {0.9158f, -0.4017f} ,{0.7357f, -0.6773f} ,
			                                                    {0.4759f, -0.8795f} ,{0.1646f, -0.9864f} ,
			                                                    {-0.1646f, -0.9864f} ,{-0.4759f, -0.8795f} ,
			                                                    {-0.7357f, -0.6773f} ,{-0.9158f, -0.4017f} ,
			                                                    {-0.9966f, -0.0826f} ,{-0.9694f, 0.2455f} ,
			                                                    {-0.8372f, 0.5469f} ,{-0.6142f, 0.7891f} ,{-0.3247f, 0.9458f}};
        /// <summary>
        /// The pixel format must be chosen before the base GLControl creates its context, so it is
        /// passed through the base constructor.
        /// </summary>
        public EVOpenGLControl()
            :base(CreateGraphicsMode())
        {
            InitializeComponent();
        }

        private static GraphicsMode CreateGraphicsMode()
        {
            // 32-bit colour, 24-bit depth buffer and 8-bit stencil buffer.
            return new GraphicsMode(32, 24, 8);
        }

		/// <summary>
		/// Initialize the form's controls.
		/// </summary>
		private void InitializeComponent()
		{
			this.SuspendLayout();
			// EVOpenGLControl
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.BackColor = System.Drawing.Color.White;
			this.Name = "EVOpenGLControl";
			this.Size = new System.Drawing.Size(382, 317);
			this.ResumeLayout(false);
		}

		/// <summary>
		/// Initialize OpenGL settings after the form loads.
		/// </summary>
		protected override void OnLoad(System.EventArgs e)
		{
            // In the designer nothing below runs, including base.OnLoad, so no handlers are hooked
            // and no GL calls are made.
            if (DesignMode)
                return;

            // this must occur before the viewport object gets instantiated since it
            // calls the initialize correlations
            OpenGLPolygonStipple.Initialize();
            _Viewport = new EVOpenGLControlState();

			base.OnLoad(e);

			// Finish initializing the OpenGL state
            MouseWheel += new MouseEventHandler(EVOpenGLControl_MouseWheel);
            MouseDown += new MouseEventHandler(EVOpenGLControl_MouseDown);
            MouseMove += new MouseEventHandler(EVOpenGLControl_MouseMove);
            MouseUp += new MouseEventHandler(EVOpenGLControl_MouseUp);
		    MouseClick += new MouseEventHandler(EVOpenGLControl_MouseClick);
            DoubleClick += new EventHandler(EVOpenGLControl_DoubleClick);
            KeyDown += new KeyEventHandler(EVOpenGLControl_KeyDown);
            // Fires once about 50 ms after load; _StartupInvalidate stops it and forces the first
            // repaint.
            _Timer.Tick += new EventHandler(_StartupInvalidate);
            _Timer.Interval = 50;
            _Timer.Start();

            // SynchronizingObject makes both System.Timers timers raise Elapsed on this control's
            // UI thread instead of a thread-pool thread.
            _FlashTimer.Elapsed += new ElapsedEventHandler(OnFlashTimer);
			_FlashTimer.AutoReset = false;
			_FlashTimer.SynchronizingObject = this;

            _ZoomTimer.Elapsed += new ElapsedEventHandler(OnZoomTimer);
            _ZoomTimer.AutoReset = false;
            _ZoomTimer.SynchronizingObject = this;

            //this is called in onload when the base class control and its window handle has
            //been created.
            MakeStandardDisplayLists();
            // Runs after the display lists, while the control's GL context exists, because it
            // reads driver strings.
            CheckOpenGLExtensions();
        }

        private void _StartupInvalidate(object sender, EventArgs e)
        {
            _Timer.Stop();
            Invalidate();
        }

        private void CheckOpenGLExtensions()
        {
            if (DesignMode)
                return;
			// The extension string is space separated; RemoveEmptyEntries drops blanks from
			// doubled or trailing spaces.
			string[] extensions = GL.GetString(StringName.Extensions).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			// Enumerable.Contains needs an exact whole-name match, so a longer name sharing this
			// prefix does not count.
			_SupportsNonPowerOfTwo = extensions.Contains("GL_ARB_texture_non_power_of_two");
			GL.GetInteger(GetPName.MaxTextureSize, out _MaxTextureSize);
        }

		public static Version GetGLVersion()
		{
			string version = GL.GetString(StringName.Version);
			// Matches the first run of major.minor with an optional third number, e.g. "4.6.0
			// Vendor" gives "4.6.0".
			Regex rx = new Regex(@"(\d+)\.(\d+)\.*(\d*)");
			Match match = rx.Match(version);
			// A successful match of this pattern always has four groups, so the count test holds
			// whenever Success does.
			if (match.Success && match.Groups.Count >= 3)
			{
				// Group 0 is the whole match, so "3.3" becomes Version(3,3) and "4.6.0" becomes
				// Version(4,6,0).
				return new Version(match.Groups[0].Value);
			}
			// A version string with no digits.digits part falls back to 1.0.
			return new Version(1, 0);
		}

        /// <summary>
        /// Static, so it works on whatever GL context is current on the calling thread; with none
        /// current the query result is undefined.
        /// </summary>
        public static bool GetSupportsNonPowerOfTwo()
        {
			Hashtable extensions = new Hashtable();
			string[] array = GL.GetString(StringName.Extensions).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			foreach (var item in array)
            {
                // The indexer overwrites a duplicate key, so a repeated extension name in the
                // string is simply stored once.
                extensions[item] = item;
            }
            // Hashtable.Contains tests keys, which here are the extension names.
            return extensions.Contains("GL_ARB_texture_non_power_of_two");
        }

        public static int GetMaxTextureSize()
        {
            int result;
			GL.GetInteger(GetPName.MaxTextureSize, out result);
			return result;
        }

        public void SetFastDraw()
        {
            _ViewMode.Add(ViewObjectMode.DrawFast);
        }

        public void ClearFastDraw()
		{
            _ViewMode.Remove(ViewObjectMode.DrawFast);
		}
        /// <summary>
        /// Creates a set of OpenGL display lists for standard graphics that 
        /// can be drawn efficiently during drawing operations.
        /// Requires: OpenGL has been initialized
        /// Postcondition: 
        /// - OpenGL display lists are created for standard graphics
        /// </summary>
        private void MakeStandardDisplayLists()
        {
            if (DesignMode)
                return;

            CheckError("begin MakeStandardDisplayLists");
			// GenLists reserves nine consecutive names in one call; the roles below are fixed
			// offsets from that base.
			_DisplayListBase = GL.GenLists(_NumberDisplayLists);
            // PREPARE_2D_GRAPHICS_LIST is only reserved here; its contents depend on the viewport
            // size and are compiled in MakeViewportDisplayList.
            PREPARE_2D_GRAPHICS_LIST  = _DisplayListBase;
			END_2D_GRAPHICS_LIST	  = _DisplayListBase + 1;
			CROSS_DISPLAY_LIST		  = _DisplayListBase + 2;
			SQUARE_DISPLAY_LIST		  = _DisplayListBase + 3;
			DOT_DISPLAY_LIST		  = _DisplayListBase + 4;
			TRIANGLE_DISPLAY_LIST	  = _DisplayListBase + 5;
			AXES_DISPLAY_LIST		  = _DisplayListBase + 6;
			HOLLOW_GRIP_DISPLAY_LIST  = _DisplayListBase + 7;
			SOLID_GRIP_DISPLAY_LIST   = _DisplayListBase + 8;
 
			// Create the end-of-2D-graphics-mode display list

			GL.NewList(END_2D_GRAPHICS_LIST, ListMode.Compile);
			// Pops modelview then projection, undoing the pushes in PREPARE_2D_GRAPHICS_LIST in
			// reverse order so both matrix stacks stay balanced.
			GL.MatrixMode(MatrixMode.Modelview);
			GL.PopMatrix();
			GL.MatrixMode(MatrixMode.Projection);
			GL.PopMatrix();
			GL.EndList();

			// Create the cross display list
			GL.NewList(CROSS_DISPLAY_LIST, ListMode.Compile);
			GL.Begin(PrimitiveType.Lines);

			// Two lines six pixels long crossing at the origin, one horizontal and one vertical.
			GL.Vertex2(-POINT_HALF_SIZE, 0);
			GL.Vertex2(POINT_HALF_SIZE, 0);
			GL.Vertex2(0, -POINT_HALF_SIZE);
			GL.Vertex2(0, POINT_HALF_SIZE);

			GL.End();
			GL.EndList();
		
			// Create the square display list
			GL.NewList(SQUARE_DISPLAY_LIST, ListMode.Compile);
			GL.Begin(PrimitiveType.LineLoop);

			// The square uses a fixed half size of 2 pixels, not POINT_HALF_SIZE, giving a 4 by 4
			// outline.
			GL.Vertex2(-2, -2);
			GL.Vertex2(2, -2);			
			GL.Vertex2(2, 2);			
			GL.Vertex2(-2, 2);	

			GL.End();
			GL.EndList();

			// Create the dot display list
			GL.NewList(DOT_DISPLAY_LIST, ListMode.Compile);

			// PointSize is recorded into the list, so calling it leaves the point size at 2 for
			// later drawing.
			GL.PointSize(2);
			GL.Begin(PrimitiveType.Points);

			GL.Vertex2(0, 0);

			GL.End();

			GL.EndList();


			// Create the triangle display list
			GL.NewList(TRIANGLE_DISPLAY_LIST, ListMode.Compile);
			GL.Begin(PrimitiveType.LineLoop);

			// In the 2D projection y grows upward, so the apex at (0,3) points up on screen.
			GL.Vertex2(-POINT_HALF_SIZE, -POINT_HALF_SIZE);
			GL.Vertex2(0, POINT_HALF_SIZE);
			GL.Vertex2(POINT_HALF_SIZE, -POINT_HALF_SIZE);

			GL.End();
			GL.EndList();

#region Axes lines

			// Create the OpenGL axes lines
			GL.NewList(AXES_DISPLAY_LIST, ListMode.Compile);
			// Axes are one world unit long from the origin: X red, Y green, Z blue. The line width
			// and stipple state set in this list remain in effect after it runs.
			Vector3 origin = new Vector3(0.0f, 0.0f, 0.0f);
			GL.LineWidth(2);
			GL.Disable(EnableCap.LineStipple);
			GL.Begin(PrimitiveType.Lines);

			GL.Color3(Color.Red);
			GL.Vertex3(origin);
			GL.Vertex3(Vector3.UnitX);

			GL.Color3(Color.Green);
			GL.Vertex3(origin);
			GL.Vertex3(Vector3.UnitY);

			GL.Color3(Color.Blue);
			GL.Vertex3(origin);
			GL.Vertex3(Vector3.UnitZ);

			GL.End();
			GL.EndList();
#endregion

#region Grip

			// Create the solid grip display list		
			GL.NewList(SOLID_GRIP_DISPLAY_LIST, ListMode.Compile);
			// The extra 0.5 on every corner moves the 12-pixel square by half a pixel, so it spans
			// -5.5 to 6.5 on each axis. Fill mode set here stays in effect after the list runs.
			GL.PolygonMode(MaterialFace.FrontAndBack, PolygonMode.Fill);
			GL.Begin(PrimitiveType.Polygon);

			GL.Vertex2(-GRIP_HALF_SIZE + 0.5, -GRIP_HALF_SIZE + 0.5);
			GL.Vertex2(GRIP_HALF_SIZE + 0.5, -GRIP_HALF_SIZE + 0.5);			
			GL.Vertex2(GRIP_HALF_SIZE + 0.5, GRIP_HALF_SIZE + 0.5);			
			GL.Vertex2(-GRIP_HALF_SIZE + 0.5, GRIP_HALF_SIZE + 0.5);	

			GL.End();
			GL.EndList();

			// Create the hollow grip display list		
			GL.NewList(HOLLOW_GRIP_DISPLAY_LIST, ListMode.Compile);
			// Same outline as the solid grip, drawn as a 2-pixel loop; the line width persists
			// after the call.
			GL.LineWidth(2);
			GL.Begin(PrimitiveType.LineLoop);

			GL.Vertex2(-GRIP_HALF_SIZE + 0.5, -GRIP_HALF_SIZE + 0.5);
			GL.Vertex2(GRIP_HALF_SIZE + 0.5, -GRIP_HALF_SIZE + 0.5);			
			GL.Vertex2(GRIP_HALF_SIZE + 0.5, GRIP_HALF_SIZE + 0.5);			
			GL.Vertex2(-GRIP_HALF_SIZE + 0.5, GRIP_HALF_SIZE + 0.5);	

			GL.End();
			GL.EndList();
			#endregion
			
			CheckError("end MakeStandardDisplayLists");
        }

        /// <summary>
        /// Create the OpenGL display lists required for 2D graphics mode (selection and highlighting).
        /// The display lists are create at the initial viewport width and height
        /// Requires: OpenGL context exists for the current device
        /// Postconditions: OpenGL display lists for 2D graphics mode have been created
        /// </summary>
        private void MakeViewportDisplayList(int width, int height)
        {
            // The ortho projection maps 0..width and 0..height one-to-one onto pixels with the
            // origin at bottom left. The size is baked into the list, so it has to be recompiled
            // to match a new viewport size.
            GL.NewList(PREPARE_2D_GRAPHICS_LIST, ListMode.Compile);
            GL.MatrixMode(MatrixMode.Projection);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.Ortho(0.0, width, 0.0, height, -1.0, 1.0);
            GL.MatrixMode(MatrixMode.Modelview);
            GL.PushMatrix();
            GL.LoadIdentity();
            GL.EndList();
        }

		public void DrawStandardCrossRaw(T3DVector p)
		{
			float X, Y;
			// Convert the fixed-point coordinates into screen coordinates
			if (WorldToGLScreen(p.X, p.Y, p.Z, out X, out Y))
			{
				// LoadIdentity resets the modelview before each marker so translations do not pile
				// up across Raw calls; the 0.5 offset centres the marker on a pixel. When
				// WorldToGLScreen returns false, nothing is drawn.
				GL.LoadIdentity();
				GL.Translate(X + 0.5f, Y + 0.5f, 0.0f);
				GL.CallList(CROSS_DISPLAY_LIST);
			}
		}

        public void DrawStandardCross(T3DVector p)
        {
            // Raw helpers expect to be called inside a Prepare2DGraphics/End2DGraphics pair; this
            // wrapper supplies one for a single marker.
            Prepare2DGraphics();
            DrawStandardCrossRaw(p);
			End2DGraphics();
        }

		public void DrawStandardSquareRaw(T3DVector p)
		{
			float X, Y;
			// Convert the fixed-point coordinates into screen coordinates
			if (WorldToGLScreen(p.X, p.Y, p.Z, out X, out Y))
			{
				GL.LoadIdentity();
				GL.Translate(X + 0.5f, Y + 0.5f, 0.0f);
				GL.CallList(SQUARE_DISPLAY_LIST);
			}
		}

		public void DrawStandardSquare(T3DVector p)
		{
			Prepare2DGraphics();
			DrawStandardSquareRaw(p);
			End2DGraphics();
		}

		public void DrawStandardPointRaw(T3DVector p)
		{
			float X, Y;
			// Convert the fixed-point coordinates into screen coordinates
			if (WorldToGLScreen(p.X, p.Y, p.Z, out X, out Y))
			{
				GL.LoadIdentity();
				GL.Translate(X + 0.5f, Y + 0.5f, 0.0f);
				GL.CallList(DOT_DISPLAY_LIST);
			}
		}

		public void DrawStandardPoint(T3DVector p)
        {
            Prepare2DGraphics();
            DrawStandardPointRaw(p);
			End2DGraphics();
        }

		public void DrawStandardTriangleRaw(T3DVector p)
		{
			float X, Y;
			// Convert the fixed-point coordinates into screen coordinates
			if (WorldToGLScreen(p.X, p.Y, p.Z, out X, out Y))
			{
				GL.LoadIdentity();
				GL.Translate(X + 0.5f, Y + 0.5f, 0.0f);
				GL.CallList(TRIANGLE_DISPLAY_LIST);
			}
		}

		public void DrawStandardTriangle(T3DVector p)
		{
			Prepare2DGraphics();
			DrawStandardTriangleRaw(p);
			End2DGraphics();
		}

		/// <summary>
		/// Handles the Delete and Tab keys pressed on the control.
		/// </summary>
		public void EVOpenGLControl_KeyDown(object sender, KeyEventArgs e)
		{
            // With no owner, neither Delete nor Tab is handled.
            if (_Owner == null)
                return;
            if (e.KeyCode == Keys.Delete)
            {
                _Owner.Delete(true);
                _Owner.RefreshViews(false);
                e.Handled = true;
            }

            // Tab only arrives here when IsInputKey returned true, which needs AllowTabSelected.
            // With three selected items and the index at 2, the next Tab gives 3, which wraps to
            // 0.
            if (e.KeyCode == Keys.Tab && _Owner.SelectionCount > 0)
            {
                _LastSelectedIndex++;
                if (_LastSelectedIndex >= _Owner.SelectionCount)
                    _LastSelectedIndex = 0;
                T3DVector v = _Owner.MoveToSelected(_LastSelectedIndex);
                // A null result from MoveToSelected leaves the view where it is.
                if (v != null)
                    ZoomTo(v);
            }
		}

        protected override bool IsInputKey(Keys keyData)
        {
            // Without this, WinForms would use Tab to move focus and KeyDown would never see it.
            if (keyData == Keys.Tab && _TabSelected)
                return true;
            return base.IsInputKey(keyData);
        }

        private bool IsShiftDown()
        {
            return (ModifierKeys & Keys.Shift) != 0;
        }

		private void EVOpenGLControl_DoubleClick(object sender, EventArgs e)
		{
		}

		private void EVOpenGLControl_MouseClick(object sender, MouseEventArgs e)
		{
		}

		private void EVOpenGLControl_MouseDown(object sender, MouseEventArgs e)
		{
			// Begin dragging if the middle mouse button is down
            if (e.Button == MouseButtons.Middle && _Zoomable != ZoomMode.None)
			{
				_Dragging = true;
				_MouseStart = e.Location;
				Stream cursor;
                // The Shift state when the button goes down picks the cursor; the rotate cursor is
                // shown only in modes that allow rotation.
                if (IsShiftDown() && (_Zoomable == ZoomMode.Full || _Zoomable == ZoomMode.FixedCentre))
                    cursor = new MemoryStream(Properties.Resources.Rotate);
                else
                    cursor = new MemoryStream(Properties.Resources.Pan);
                this.Cursor = new Cursor(cursor);
			}
		}

		private void EVOpenGLControl_MouseMove(object sender, MouseEventArgs e)
		{
			if (!_Dragging)
				return;
			// The deltas are taken from the previous move event, not from the press point, so each
			// call is incremental; moving from (100,100) to (105,98) passes (5,-2).
			switch (_Zoomable)
			{
				case ZoomMode.Full:
                    if (IsShiftDown())
                        Rotate(e.X - _MouseStart.X, e.Y - _MouseStart.Y);
                    else
                        Pan(e.X - _MouseStart.X, e.Y - _MouseStart.Y);
					break;
				case ZoomMode.Restrict2D:
					Pan(e.X - _MouseStart.X, e.Y - _MouseStart.Y);
					break;
				case ZoomMode.FixedCentre:
                    if (IsShiftDown())
                        Rotate(e.X - _MouseStart.X, e.Y - _MouseStart.Y);
					break;
				default:
					break;
			}
			// Resetting the start point after every move keeps the next delta relative to this
			// event.
			_MouseStart = e.Location;
		}

		private void EVOpenGLControl_MouseUp(object sender, MouseEventArgs e)
		{
			// Stop dragging if the middle mouse button is released
			if (_Dragging && _Zoomable != ZoomMode.None)
			{
				_Dragging = false;
                // Restores the active tool's cursor when there is a tool manager, otherwise the
                // default cursor.
                Cursor = _ToolManager == null ? Cursors.Default : _ToolManager.CurrentCursor;
                Invalidate();
			}
		}

		private void EVOpenGLControl_MouseWheel(object sender, MouseEventArgs e)
		{
			if (_Zoomable != ZoomMode.None && ClientRectangle.Contains(e.Location))
			{
                // The wheel direction picks 0.9 or 1.10, and the ReverseMouseWheelZoom setting
                // swaps them; by default a negative Delta gives 0.9.
                double scaleFactor = Galmevo.WinForms.AppUtils.ReverseMouseWheelZoom ? (e.Delta < 0 ? 1.10 : 0.9) : (e.Delta < 0 ? 0.9 : 1.10);
                _Zooming = true;
                // Stop then Start restarts the 300 ms countdown, so _Zooming stays set while wheel
                // events keep arriving.
                _ZoomTimer.Stop();
                _ZoomTimer.Start();
				Zoom(scaleFactor, e.Location);
				Invalidate();
			}
		}

		public bool TestPickObject(int mouseX, int mouseY, out object selectedObj, out object data, bool selectedOnly)
		{
            // The pick reads GL state, so this control's context must be current first.
            MakeCurrent();
            selectedObj = null;
            data = null;
            int index = SelectAtColorPicking(new Point(mouseX, mouseY), selectedOnly);
            // Rejects -1 and any index that is past the end of _SelectionData.
            if (index < 0 || index > _SelectionData.Count - 1)
                return false;
            selectedObj = _SelectionData[index].Entity;
            data = _SelectionData[index].Data;
            if (selectedObj is EVBaseViewObject)
            {
                EVBaseViewObject viewObj = selectedObj as EVBaseViewObject;
                // Climbs to the outermost group, so a hit on a member reports the whole group.
                while (viewObj.Group != null)
                    viewObj = viewObj.Group;
                selectedObj = viewObj;
            }
            return true;
		}

        public bool TestGripObject(int mouseX, int mouseY, out object selectedObj, out int selectedGrip)
        {
            // The first hit wins, so when grips overlap, the object earlier in the list being
            // searched is reported. index1 counts only non-null grips; if Grips() gives [a, null,
            // b], a hit on b returns 1.
            if (!_RevDrawOrder)
            {
                foreach (EVBaseViewObject viewObj in _RevViewObjects)
                {
                    if (viewObj.Entity.UnSelectable)
                        continue;
                    int index1 = 0;
                    foreach (T3DVector v in viewObj.Entity.Grips().Where<T3DVector>(x => x != null))
                    {
                        Point screenPt = WorldToScreen(v);
                        // Both tests are inclusive, giving a 13 by 13 pixel hit square around each
                        // grip.
                        if (Math.Abs(mouseX - screenPt.X) <= GRIP_HALF_SIZE && Math.Abs(mouseY - screenPt.Y) <= GRIP_HALF_SIZE)
                        {
                            selectedObj = viewObj;
                            selectedGrip = index1;
                            return true;
                        }
                        index1++;
                    }
                }
            }
            else
            {
                foreach (EVBaseViewObject viewObj in _ViewObjects)
                {
                    if (viewObj.Entity.UnSelectable)
                        continue;
                    int index1 = 0;
                    foreach (T3DVector v in viewObj.Entity.Grips().Where<T3DVector>(x => x != null))
                    {
                        Point screenPt = WorldToScreen(v);
                        if (Math.Abs(mouseX - screenPt.X) <= GRIP_HALF_SIZE && Math.Abs(mouseY - screenPt.Y) <= GRIP_HALF_SIZE)
                        {
                            selectedObj = viewObj;
                            selectedGrip = index1;
                            return true;
                        }
                        index1++;
                    }
                }
            }
            // No grip matched: both outputs carry sentinels, with -1 for the grip index.
            selectedObj = null;
            selectedGrip = -1;
            return false;
        }

        #region Properties
		[DefaultValue(false)]
		public bool BlackBackground
		{
			get { return _BlackBackground; }
			set
			{
				_BlackBackground = value;

				// Setting the property also updates BackColor at once, switching between black and
				// the fixed white background.
				BackColor = _BlackBackground ? Color.Black : BACKGROUND_COLOR;
			}
		}
		#endregion 

        [Browsable(false), DefaultValue("")]
        public string UniqueID
        {
            get { return _UniqueID; }
            set { _UniqueID = value; }
        }

        [Browsable(false), DefaultValue(false)]
        public bool ShowAxes
        {
            get { return _ShowAxes; }
            set { _ShowAxes = value; }
        }

        [Browsable(false), DefaultValue(false)]
        public bool ShowGrid
        {
            // The grid properties below store nothing here; each reads or writes the matching
            // member of _GridObject.
            get { return _GridObject.ShowGrid; }
            set { _GridObject.ShowGrid = value; }
        }

        [Browsable(false), DefaultValue(true)]
        public bool ShowGridLabels
        {
            get { return _GridObject.ShowGridLabels; }
            set { _GridObject.ShowGridLabels = value; }
        }

        [Browsable(false), DefaultValue(false)]
        public bool SnapToGrid
        {
            get { return _GridObject.SnapToGrid; }
            set { _GridObject.SnapToGrid = value; }
        }

        [Browsable(false)]
        public EVGridMode GridMode
        {
            get { return _GridObject.GridMode; }
            set { _GridObject.GridMode = value; }
        }

        [Browsable(false)]
        public EVGridObject GridObject
        {
            get { return _GridObject; }
        }
        
        [Browsable(false), DefaultValue(2.0)]
        public double SimpleGridSpacing
        {
            get { return _GridObject.SimpleGridSpacing; }
            set { _GridObject.SimpleGridSpacing = value; }
        }
	}
}
