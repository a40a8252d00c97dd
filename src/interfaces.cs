using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Galmevo.Utils;
using Galmevo.Utils.UndoManager;
using Galmevo.EVLibrary.Classes;

namespace Galmevo.EVLibrary
{
    public interface IInvalidationSet  // this is an interface to allow mutiple types of masks
    {
        /// <summary>
        /// Mask contract: the bit layout belongs to the implementing type.
        /// </summary>
        void SetAll();               // sets all bits
        void ClearAll();             // clears all bits
        bool IsValid();              // returns true if not all bits are zero
    
        /// <summary>
        /// Both overloads are tests that leave this set unchanged; Union and Clear change it.
        /// </summary>
        bool IsInvalid(IInvalidationSet mask);            // returns true if matches this and other is not empty
        bool IsInvalid(params IInvalidationSet[] mask);   // returns true if this matches one or more of the others
        void Union(IInvalidationSet item);                // this becomes the union of this [+] other
        void Union(params IInvalidationSet[] items);      // this becomes the union of this [+] others
        void Clear(IInvalidationSet mask);                // this becomes this [*~] other
    }
    
    public delegate void ViewportChangedDelegate(EVOpenGLControl glControl);
    
    public interface ITextureProvider
    {
        int GetTexture(int i);
        int GetStateTexture(int i);
        void FreeGlResources();
    }

    // any entity implementing ICoordinate must have this property for non-grid coords
    public interface ICoordinate
    {
        /// <summary>
        /// World coordinates for single-point entities.
        /// </summary>
        T3DVector Coords { get;  }
    }

    // any entity implemting ICoordinateList must also have this property - list of non-grid coords
    public interface ICoordinateList
    {
        List<T3DVector> CoordsList { get; }
    }

    /// <summary>
    /// Items with a fixed width and height that can be compared for equality.
    /// </summary>
    internal interface IPackable<T> : IEquatable<T>
    {
        int Width { get; }
        int Height { get; }
    }

    public interface IEntity
    {
        /// <summary>
        /// Owner and layer links are both writable; SetNewManager(null) is the detach path.
        /// </summary>
        IEntityOwner Owner { get; set; }            // every entity has a reference to the owner
        ILayer Layer { get; set; }                  // and if part of a layer, a reference to that
        
        bool Selected { get; set; }                 // reading writing this flags a draw of this object
        bool Immobile { get; set; }                 // prevents moving of the item through screen
        bool UnSelectable { get; set; }             // this is for custom layers that cannot be touched by the mouse
        
        int Handle { get; }                         // every entity has a handle
        int Version { get; }                        // every entity has a version
        int Rank { get; }                           // this is a measure of the complexity of an object
        
        bool IsLike(IEntity testEntity);            // entities can compare themselves
        bool IsExact(IEntity testEntity);           // functions for select exact/selelct like/black & white
        
        /// <summary>
        /// False means the entity refused the delete.
        /// </summary>
        bool Delete(bool withUndo, bool massive);   // returns true if item can be deleted (eg tour mode)
        void Move(T3DVector offset, int grip);      // moves an item around for all grips
        void Invalidate(IInvalidationSet mask);     // mark the entity as needing update
        
        void SetNewManager(IEntityOwner newOwner);  // implies a change of manager (set to null for destructor)
        
        T3DVector GetGrip(int grip);                // return the required grip point
        int GripCount();                            // returns the number of grip points this item has
        
        /// <summary>
        /// Each view gets its own view object for this entity.
        /// </summary>
        IViewObject GetViewObject(IDataView viewer); // either make or create a viewobject for this entity
        
        T3DVector GetOrigin();                      // returns a point that represents the XY origin of the entity
        
        IEnumerable<T3DVector> Grips();             // enumerator for mouse hit testing
        string GetStatusString();                   // append information about the Entity to the status bar
        
        /// <summary>
        /// this gives user feedback on invalid data - atm this data comes straight out of berger
        /// </summary>
        void AddInformation(List<string> info, int grip);

        /// <summary>
        /// Checks if the Entity is valid - ie, all the details within it make sense
        /// This is very important if Berger is being used.
        /// </summary>
        /// <returns>True if the Entity is valid (not always the case for Berger);
        /// false otherwise.</returns>
        bool Verify(List<string> messages);

        // Gets a unique identifier for the entity based on its properties/data
        string GetID();
    }    


    public interface ILayer
    {
        /// <summary>
        /// Two masks: DataState flags the layer as a whole, UpdateMask flags individual properties.
        /// </summary>
        IInvalidationSet DataState { get;  }        // allows invalidation of the entire class (name or set of items under layer)
        IInvalidationSet UpdateMask { get;  }       // allows upate of one or more properties

        string Name { get; set; }                   // layer name

        bool HasSelected { get; set; }              // flag to indicate a possible selection in layer

        // the following properties COULD all be nullable - null implying not under the control of a layer
        bool Visible { get; set; }                  // default layer to the current layer
        bool Locked { get; set; }                   // this allows autocad freeze functionality - work still in progress - cannot happen during pick
        bool Frozen { get; set; }                   // this caches the data in the view - can be a speed up for large jobs - heavy ram usage

        // cad styles
        bool ShowLabels { get; set; }                 // do we show text labels for items in this layer?
        
        // escad styles        
        Color LayerColor { get; set; }                // when drawing items in layer, use this colour
        int LineWeight { get; set; }                  // a line weight used for all lines generated in this layer
        BaseLayer.LayerLineStyle LineStyle { get; set; }           // the style of line (from a library of linestyles)
        BaseLayer.LayerPointStyle PointStyle { get; set; }         // style of point - 1x1 pixel or cross hair, etc
        BaseLayer.LayerBrushStyle BrushStyle { get; set; }         // used by polygon entities (triangulation) - could be solid, could be semitransparent, could be stipple
        bool InFillPolygons { get; set; }           // flags to fill a triangle with a solid colour

        // housekeeping
        int ID { get; }                             // lookup ID used for comparing, making, breaking, searching
        bool IsCustomLayer { get; }                 // user set layer - otherwise, there will be a constant number of layers
        bool IsUserSelectableLayer { get; set; }              // user controllable layer - ie can layer be selected? - on surpac side, not every layer is user selectable
        int Count { get; }
                                                    
        ILayerGroup Group { get; set; }             // which group it belongs to
        ILayerManager Manager { get; }              // link up to the layer manager

        /// <summary>
        /// Entities that cannot be deleted fall back to the default layer.
        /// </summary>
        bool Delete(bool withUndo);                           // flag items in layer to be deleted or cannot be deleted in which case entity layer is nulled - falls back to default layer
        void Invalidate(IInvalidationSet mask);               // mark the layer as needing something to happen

        void SelectEntities();                      // select all entities in layer
        void DeSelectEntities();                    // select all entities in layer

        void DeleteEntities(bool provideUndo, bool massive = false);

        void UpdatedEntity();                       // force the manager to update the has selected flag
        void SetHasSelected();                      // force the manager to update the has selected flag
    }

    public interface ILayerGroup
    {
        int ID { get; }                             // encapsulated lookup id
        bool IsCustomGroup { get; }                 // flags a custom group (not in original standard) - user movable/deleteble

        string Name { get; set; }                   // surpac group name
        int SortOrder { get; set; }                 // invalidates the layer set and causes a resort

        ILayerManager Manager { get; }              // link up to the layer manager

        // all these groups CAN be nullable - when they are null they are ignored by the group - ie - the manager only sees the TRUE state of a layer and can use that
        bool? Visible { get; set; }                 // flag the entire group as visible
        bool? Locked { get; set; }
        bool? Frozen { get; set; }                  
        bool? ShowLabels { get; set; }                  

        // layer methods
        IList Layers { get;  }                      // readonly list of layers - use Create(Layer) and Delete(Layer) for modification
        BaseLayer CreateLayer(int id, string name);           // create a new layer from a baselayer and add it to the list
        bool Delete(bool withUndo);                           // remove group & attached layers & attached entities
        void Invalidate(IInvalidationSet mask);               // mark the manager as needing something to happen
        void Show();                                // convinience - this sets visible in all layers in group to true
        void Hide();                                // convinience - this sets visible in all layers in group to false

        int Count { get; }                          // number of layers in the group
    }

    public interface ILayerManager
    {
        IList Groups { get; }                       // view of all groups populated in this manager - rarely see an item without its attached group
        IInvalidationSet DataState { get;  }        // mask to invalidate manager

        ILayerGroup CreateGroup(int id, string groupName, int sortOrder);
        ILayer LayerByID(int id);                   // since layer are encapsulated, use the datatype int as a lookup key
        ILayer LayerByName(string name);            // get a named layer - can be used for custom surfaces
        ILayerGroup GroupByID(int gid);

        ILayerGroup EnsureGroupExists(int gid, string groupName, int sortOrder);
        /// <summary>
        /// The longer overloads add a label flag and then an initial mask.
        /// </summary>
        ILayer EnsureLayerExists(int gid, int id, string layerName, Color aColor, BaseLayer.LayerLineStyle lineStyle, BaseLayer.LayerPointStyle pointStyle, BaseLayer.LayerBrushStyle brushStyle, bool inFillPolys);
        ILayer EnsureLayerExists(int gid, int id, string layerName, Color aColor, BaseLayer.LayerLineStyle lineStyle, BaseLayer.LayerPointStyle pointStyle, BaseLayer.LayerBrushStyle brushStyle, bool inFillPolys, bool showText);
        ILayer EnsureLayerExists(int gid, int id, string layerName, Color aColor, BaseLayer.LayerLineStyle lineStyle, BaseLayer.LayerPointStyle pointStyle, BaseLayer.LayerBrushStyle brushStyle, bool inFillPolys, bool showText, IInvalidationSet mask);

        /// <summary>
        /// Should always hold a layer as a fallback.
        /// </summary>
        ILayer DefaultLayer { get; set; }           // we want a layer to always exist as a backup
        IEntityOwner Owner { get; }                 // just to link back to the EntityOwner class

        IList VisibleLayers { get; }                // the is the subset of layers with visible property and group set to true
        IEnumerable<ILayer> SelectableLayers();     // set of layers that are visible AND allow the user to select from it - this is for users that cannot see all the layers on surpac (config option)

                                                    // functions for linking an entity with a layer (via constructor or user dialog)
        ILayer this[int id] { get;  }               // read only accesor - returns layer based upon id

        void Invalidate(IInvalidationSet mask);               // mark the manager as needing something to happen
        void Update();                              // groupby and sorts all groups/layers
        void Refresh();                             // forces update and then refresh all groups/layers to flag visible layers and if a selection exits
        
        void ShowAll();                             // convinience - this sets visible in all layers/groups to true
        void HideAll();                             // convinience - this sets visible in all layers/groups to false

        void Add(ILayerGroup group);                // adds a group to the collection

        /// <summary>
        /// Gives a plain answer where indexing with [] could throw.
        /// </summary>
        bool IsLayerVisible(int id);                // faster than [].Visible = no exceptions

        ILayer CreateNewLayer();                    // find the first available layer id and create a new layer
        bool LayerValid(ILayer aLayer);             // verifies layer is valid and group layer is also valid
        ILayer GetVisibleLayer();                   // get the first visible layer - to be used when reselecting layers if current layer is deleted
        IEnumerable<BaseEntity> EnumerateVisibleEntities(); // the visible entities of the visible layers
    }

    // all typically undoable items must implement data with IViewobject (see EVBaseViewObject for implementation)
    public interface IViewObject
    {
        IDataView Viewer { get; set; }				                // property - set by IDataView.AttachView to determine which list to be added to
        /// <summary>
        /// The mode set selects how much detail is drawn, e.g. selection or fast draw.
        /// </summary>
        void Draw(Set<ViewObjectMode> mode);		        // Drawing code for item - see also scope the mode was set to - eg as a selection
        /// <summary>
        /// Colours encode object identity for mouse picking, so shading must not change them.
        /// </summary>
        void DrawForPicking();                      // Drawing with colour object encoded for mouse picking
        void ShowSelection();                       // component of draw code - useful for selection drawing
        void DrawStretchOutline(int gripIndex, T3DVector offset);           // drawing code when a grip is selected
        void DrawDragOutline(T3DVector offset);     // drawing code when a drag is in play
        
        void GetExtents(T3DRectPrism rect);         // extent method for view object - usually derived indirectly from entities
        IEnumerable<T3DVector> GetExtentPoints();   // this allows for transforms (view independent) - see also GetExtents
    
        BaseEntity Entity { get; }                  // each viewobject is a link back to an entity
        EVBaseGroupViewObj Group { get; set; }      // slightly more complex...the viewobject can be assigned to a group - see 
    }
    
    // this allows for non-threaded, thread safe updates to ensure OpenGL is always in sync on the correct views
    public delegate System.Collections.Generic.IEnumerable<EVBaseViewObject> GetViewObjectsDelegate (IDataView view); 
    
    public interface IDataView
    {
        /// <summary>
        /// Short identifier of five characters or fewer.
        /// </summary>
        String UniqueID { get; set; }               // set this to a 5 or less character word to identify view
        IEntityOwner DataOwner { get; set; }        // set to link up model with view
        ToolManager ToolManager { get; set; }       // set to attach appropiate tool (this is a tool state machine)
        
        void Update(IInvalidationSet mask);         // call this as again if things have changed
        void RefreshView();                         // probably the most common form of update - set this to invalidate bitmap

    }
    
    public interface IEditView
    {
        Cursor ViewCursor { get; set; }           // mouse cursor to appear in the view - for tool states and tour mode

        void RefreshView();                         // invalidates the view and forces a repaint
        void RefreshViewImmediate(Region region = null);                  // refreshes the view straight away - not through a message queue
        
        void PushTransformer();                     // use temporary transforms - zoom, pan, etc - to be reset with undo
        
        /// <summary>
        /// Returns false when the point cannot be projected.
        /// </summary>
        bool WorldToScreen(double x, double y, double z, out float xs, out float ys);
        bool WorldToScreen(T3DVector coords, out float xs, out float ys);   // used for freehand lines
        System.Drawing.Point WorldToScreen(T3DVector coords);
        
        //This method is just so ray picking with mouses wont muck up in the world

        bool WorldToGLScreen(double x, double y, double z,out float xs, out float ys);
        
        
        bool ReverseDrawOrder                       // property - set to reverse draw order when view is inverted 
        {
            get;
            set;
        }
        
        // reverse transform
        void ScreenToWorld(int xs, int ys, out double x, out double y, out double z);
        void ScreenToWorld(int xs, int ys, T3DVector coords);
        T3DVector ScreenToWorld(System.Drawing.Point p);
        
        void GLScreenToWorld(int xs, int ys, out double x, out double y, out double z);
        
        void ZoomIn();                                  // standard zoom options
        void ZoomOut();
        void ZoomAll();
        void UndoZoom();
        
        void Pan(double deltaX, double deltaY);         // standard pan and rotation operations
        /// <summary>
        /// All deltas are in pixels.
        /// </summary>
        void Rotate(double deltaX, double deltaY);      // note - all values in pixels to stay consistent with screen drawing above
        void RotateZ(double deltaX);
        void RotateViews();                             // flips views from upside/right side up eg 3D/2D via eye vector and up vector
        
        bool Focus();                               // only allow event to succeed if viewer has focus - this allow use with multiple controls on screen
        Set<ViewObjectMode> ViewMode { get; }       // reports the views current mode;
                                                    // the intention is the ToolContext states (eg resting, selecting, dragging, etc) alters the view mode and, indirectly, the appearance of items being drawn 

        void ToggleGrid();                          // switches between planar grid and no grid (handled by state - see also "ShowGrid")
        bool ShowGrid { get; set; }                 // heirachry of view mode takes precendance over this flag when using ToggleGrid()
        bool ShowGridLabels { get; set; }           // convinience flag to choice show / dont show view labels in grid
        bool ShowAxes { get; set; }                 // convinience flag to choice show / dont show axes
            
        bool SnapToGrid { get; set; }               // flag used by tools to decice whether or not to snap to grid - more often used for drags and grip stretch
        void SnapPointToGrid(T3DVector point);      // utility function to use everywhere a 3D point is obtained
        
        void ZoomToRect(System.Drawing.Rectangle dragRect);         // keyboard shortcut for zoom frame - effectively the same as pressing conrol, shift, middle to frame a new area
        
        /// <summary>
        /// selectedOnly narrows the pick to the current selection.
        /// </summary>
        bool TestPickObject(int mouseX, int mouseY, out object selectedObj, out object data, bool selectedOnly);    // for single selection obscured view must be isolated or latest object is selected - for rapid drags set to false - (currently) actuall means "without hole tops"
        bool TestGripObject(int mouseX, int mouseY, out object selectedObj, out int selectedGrip);                  // grips are very rarely obscured - they will always act as a window dressing
        
        void DrawDragOutlines(T3DVector offset);    // called to draw the drag - tools require this
        void DrawStretchOutlines(T3DVector offset, int grip);  // called to draw the grip - tools require this
        
        int ScreenWidth {
            get;
        }
        
        int ScreenHeight {
            get;
        }
        
        T3DVector ScreenNormal
        {
            get;
        }
        
        T3DVector UpVector
        {
            get;
        }
        
        T3DVector CentreView
        {
            get;
        }
        
        T3DVector EyeVector
        {
            get;
        }

        T3DVector WorldViewer                              // method for getting the location of the viewer
        {
            get;
        }
        
        T3DVector WorldCentre                              // method for getting the world location of the viewport centre - this has the distance from the viewer at the set view depth squared
        {
            get;
        }
        
        double PixelsPerMetre();                    // calculates the number of pixels per world unit - circle stuff
        
        void SetEyeAngles(double bearing, double angle);
        void GetEyeAngles(ref double bearing, ref double angle);
        
        // to save time - reuse the drawing primitives!
        void DrawSelectRectangle(System.Drawing.Rectangle rect);                     // draws a selection rectangle - takes dotnet types to make life easier
        /// <summary>
        /// Mode 0 draws a continuous polyline.
        /// </summary>
        void DrawPolyline(IEnumerable<System.Drawing.Point> coords, int mode);                             // draws a polyline in normal overlay mode (mode == 0 - continuous polyline)
        void DrawPolyline(IEnumerable<System.Drawing.Point> coords, int mode, System.Drawing.Color color, int width = 1);    // overridden version - will draw on top of any OpenGL/.NET images - the mode allows for ":" operator to be used
        void DrawCircle(System.Drawing.PointF coords, float radius, System.Drawing.Color color, int width = 1);             // ditto - useful for scalable fonts in 3D space
        
        void DrawPrintPreview(Rectangle printArea, Rectangle[] boxes, string caption);            // printing stuff
        
        /// <summary>
        /// Pairs with End2DGraphics around overlay drawing.
        /// </summary>
        void Prepare2DGraphics();                   // set up for overlay drawing - done by DrawPolyline() etc to keep them encapsulated
        void End2DGraphics();                       // ditto in not going to draw anymore
        
        void SetCentreView(T3DVector centre);       // mouse functions may use this to set the centreline of the screen to the centre of the extents
        
        /// <summary>
        /// Returns false when the point cannot be mapped to the screen.
        /// </summary>
        bool SetMouseRefPoint(T3DVector refPoint);   // set the mouse ref point to the world coords provided - false if screen out cannot UnSkewed
        bool SetMouseRefPoint(T3DVector refPoint, bool moveMouse);   // set the mouse ref point to the world coords provided - false if screen out cannot UnSkewed
        void FlashMouseLocation(T3DVector refPoint);         // convinience function for object snap features (plan view only)
        
        void SetFastDraw();                         // flag to drawing code to skip detail - this is possible because of tool state machine
        void ClearFastDraw();                       // tool puts/takes away the flag
        
        // mouse events
        event MouseEventHandler MouseDown;
        event MouseEventHandler MouseMove;
        event MouseEventHandler MouseWheel;
        event EventHandler MouseLeave;
        event MouseEventHandler MouseUp;
        event MouseEventHandler MouseClick;
        event EventHandler DoubleClick;
        event KeyPressEventHandler KeyPress;
        event KeyEventHandler KeyDown;
        event KeyEventHandler KeyUp;
    }

    // this allows the redirection of tour hotkeys back to Fakesurpac
    public delegate void SystemEvent (object sender);
    
    public interface IEntityOwner // anyone managing entities implements this
    {
        // a set of access methods for entities - pply entity type to Add() and Remove()
        void AddEntity(BaseEntity entity, bool silent = false);
        void RemoveEntity(BaseEntity entity, bool massive);

        IEnumerable<BaseEntity> Entities();
        int Count { get; }
        bool Contains(BaseEntity entity);
        
        // link backs
        IUndoManager UndoManager { get; }
        ILayerManager LayerManager { get; }
        bool IsDirty
        { 
            get; 
            set; 
        }
        
        // selection
        bool IsSelected(BaseEntity entity);                            // selection methods
        /// <summary>
        /// A null redraw leaves the choice of whether to redraw to the owner.
        /// </summary>
        bool SelectNone(bool? redraw = default);
        bool SelectAll(bool? redraw = default);
        bool Select(BaseEntity entity, bool clearPreviousSelection = true, bool? redraw = default);
        bool Deselect(BaseEntity entity, bool? redraw = default);
        bool SelectRange(IEnumerable<BaseEntity> entities, bool clearPreviousSelection = true, bool? redraw = default);
        bool DeselectRange(IEnumerable<BaseEntity> entities, bool? redraw = default);
        void SelectLike (bool? redraw = default);
        void SelectExact (bool? redraw = default);
        void SelectInvert(bool? redraw = default);
        void InvertSelection(BaseEntity entity, bool? redraw = default);
        void InvertSelection(IEnumerable<BaseEntity> entities, bool? redraw = default);
        T3DVector MoveToSelected(int index);
        
        void HideSelectLayers();                      // recursive - with an option to unset "visible" recursivly
        void LockSelectLayers();                      // recursive - with an option to set "locked" recursivly
        void UnLockSelectLayers();                    // recursive - with an option to set "locked" recursivly

        int SelectionCount { get; }
        IEnumerable<BaseEntity> Selected();
        
        /// <summary>
        /// Applies to every entity and is meant for file opening.
        /// </summary>
        void TransformCoordinates(T3DVector origin);  // for local grid - transforms coordinates for ALL entities - only during a file open
        
        // typical model methods
        void Cut();
        void Copy();
        void Paste();
        void Delete(bool allowUndo = true);
        void Edit(ToolManager manager, IViewObject editViewObj, int grip);
        bool PasteAvailable();
        
        void Group();
        void UnGroup();
        
        // holding the extended IViewObjects - in sync! (managed by lock block in attach and detach and IDataView.Update)
        void AttachView(IDataView view);
        void ReleaseView(IDataView view);

        // calc stuff
        void AttachCalculation(ICalculation calculation);
        void ReleaseCalculation(ICalculation calculation);
        void ReleaseAll();
        
        // update queue handling
        void Invalidate(IInvalidationSet mask);
        void RefreshViews(bool inUndo = false);       // invalidates viewer and force a repaint (all if owner is null)
        bool InUndo { get; }                        // In undo status (used for Berger Update)
        
        // special function for getting viewobjects out of views - all calls MUST be made from handling thread!
        IEnumerable<EVBaseViewObject> ViewObjects(IDataView view);
        
        // calculations must have a method to verify view objects
        bool NeedsUpdate(IInvalidationSet mask);
        
        T3DVector CoordinateOrigin();               // get the current origin for local grid change
        
        bool Readonly { get; }
    }

    public interface ICalculation
    {
        void Update(IInvalidationSet mask, List<string> problems);
        IEntityOwner Owner { get; set; }
        
        /// <summary>
        /// Disabled calculations are skipped.
        /// </summary>
        bool Enabled { get; set; }          // if ans.density == 0, kg or kg/m3 values are going to break with divide by 0
    }
    
    // special derived types of dataviews - this is for any windowed forms that needs to have access to a rendering context
    // and thereby needs to optimised for this
    
    public interface IFloatingWindow
    {
        string Caption { get; set; }
        string SubCaption { get; }

        Bitmap SmallImage { get; }
        Bitmap LargeImage { get; }
        
        void ForceClose();
    }

    // used by SPDelPointSet relations
    public static class SPDelaunayTypes
    {
        /// <summary>
        /// Named flags for whether a grip is created.
        /// </summary>
        public const bool CreateGrip = true;
        public const bool DontCreateGrip = false;
        
        // possible Delaunay working mode
    	const int BasicMode = 0;
    	const int VisMode = 1;
    	const int OvrSeqMode = 2;
    	const int OvrCrdMode = 3;
    	const int TimeDisMode = 4;
    	const int TimeExpMode = 5;
    	const int DegCntMode = 6;
    	const int DegFMMode = 7;
    	const int ReliefMode = 8;
    	const int BoundaryMode = 9;
    	const int EditMode = 10;
    	const int BlastHoleMode = 11;
    	const int SingleCntMode = 12;
    
    	// miscellaneous
    	const int ElevationMode = 0;	// use elevation in Delaunay triangulation 
    	const int TimeMode = 1;			// use time in Delaunay triangulation
    	const int VisibleStatus = 1;	// display items related to a Delaunay triangulation
    
    	// relation type
    	const int NilDel = 0;
    	const int PreFace = 1;
    	const int PreIntermediate = 2;
    	const int PreFloor = 3;
    	const int PostFace = 4;
    	const int PostIntermediate = 5;
    	const int PostFloor = 6;
    }

    public interface IEditObject
    {
        bool HandleEditResult();
    }

    public interface IViewControl
    {
        void RefreshView();
    }

    public interface IScalePrint
    {
        /// <summary>
        /// screenPrint scales output for screen versus paper.
        /// </summary>
        void PrintRender(Graphics gr, Rectangle rect, IScalePrintViewport viewport, float screenPrint);
        object GetAfterPrintRenderData();
    }

    public interface IScalePrintViewport
    {
        Point WorldToRect(T3DVector coords, Rectangle rect);
        Font TextPrintFont { get; set; }
        void SetPrintScale(double printScale, Size paperSize);
        double UserScale { get; }
        double PrintScale { get; }
        double ZRotateAngle { get; }
        bool BlackAndWhite { get;  set; }
        /// <summary>
        /// Adjusts colours for black-and-white output.
        /// </summary>
        Color CheckPrintColor(Color color);
        bool UseLayerColor { get; set; }
        void SetPrintRegion(Rectangle screenRect, Rectangle marginBounds, double pageHeightmm);
    }

    public interface ISurface
    {
        // Surface ID - used by EVDesign and EVPreview
        SPSurfaceType SurfaceID { get; set; }
        //
        // get method to intersect with surface
        //
        int FindLineIntercept(PolarVector Vec, bool forwardOnly, out T3DVector intP, ref int triFound);
        
        //
        // return true if the point is drapaple onto surface - if this returns false,
        // assume the floor has been punctured and "forward" calculations are unreliable
        //
        bool DrapePointOnSurface(T3DVector p);
        
        //
        // same as above for a line provide result are bottom nad top half inclusive.  Returns the number
        // of seperate lines it had to create in addition
        //
        int CreateSegment(T3DVector P1, T3DVector P2, out List<T3DVector> resultCol);
        
        //
        // same as CreateSegment for a poly line.  Provide result is inclusive of top half and bottom half
        // of poly line
        //
        void CreatePolySegment(List<T3DVector> poly, out List<T3DVector> resultCol, bool closePoly);
        List<T3DVector> CreatePolySegment(List<T3DVector> poly, bool closePoly);
        
        //
        // returns true if the surface is a valid otherwise delaunay will attempt to repair 
        //
        bool IsActual();
        
        //
        // return true if the surface is above at this point p of "outside" - outside means there is no answer in the .Z direction
        //
        bool IsAbove(T3DVector p, out bool isOutside);

        bool SkipCalculation { get; set; }                              // hook for debugging
    }
}

namespace Galmevo.EVLibrary.Classes
{
    /// <summary>
    /// Pairs with XmlStreamBinaryData; reads must mirror writes.
    /// </summary>
    public interface IBinaryStreamable 
    {
        void ReadBinary(BinaryReader br);
        void WriteBinary(BinaryWriter bw);
    }

    public interface IVoronoiHole
    {
        T3DVector Coords { get; }
        double Diameter { get; }
    }
}
