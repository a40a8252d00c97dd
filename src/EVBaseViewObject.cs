using System;
using System.Collections.Generic;
using System.Drawing;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// Base of every view object: the link between one entity and one view (IDataView). The
    /// entity supplies the data (extents, grips, colour, layer); the subclass draws it through the
    /// view's EVOpenGLControl. The defaults here are the plain behaviours a subclass keeps when it
    /// does not override them: no join, grips hit-tested at their screen positions, no drawing.
    /// </summary>
    public class EVBaseViewObject : IViewObject, IDisposable
    {
        private IDataView _Viewer;
        private BaseEntity _Entity;
        private EVBaseGroupViewObj _Group;
        private bool _Disposed;

        #region Properties

        /// <summary>
        /// The view this object draws into.
        /// </summary>
        public IDataView Viewer
        {
            get { return _Viewer; }
            set { _Viewer = value; }
        }

        /// <summary>
        /// The entity this object draws.
        /// </summary>
        public BaseEntity Entity
        {
            get { return _Entity; }
            set { _Entity = value; }
        }

        /// <summary>
        /// The group view object this object is drawn through, or null when it stands alone.
        /// </summary>
        public EVBaseGroupViewObj Group
        {
            get { return _Group; }
            set { _Group = value; }
        }

        /// <summary>
        /// The viewer as an OpenGL control (null for any other kind of view).
        /// </summary>
        public EVOpenGLControl glControl
        {
            get { return _Viewer as EVOpenGLControl; }
        }

        /// <summary>
        /// The layer of the entity.
        /// </summary>
        public ILayer Layer
        {
            get { return _Entity == null ? null : _Entity.Layer; }
        }

        /// <summary>
        /// True when pressing a grip stretches the entity (the select tool's Shift key inverts it).
        /// </summary>
        public virtual bool Stretchable
        {
            get { return true; }
        }

        /// <summary>
        /// The number of grips of the entity.
        /// </summary>
        public virtual int NumGrips
        {
            get { return _Entity == null ? 0 : _Entity.GripCount(); }
        }

        #endregion

        #region Drawing

        public virtual void Draw(Set<ViewObjectMode> mode)
        {
        }

        /// <summary>
        /// Draws the object in its picking colour (see EVOpenGLControl.AddSelectName).
        /// </summary>
        public virtual void DrawForPicking()
        {
        }

        /// <summary>
        /// Draws the grips of the entity; called in 2D mode for selected entities.
        /// </summary>
        public virtual void ShowSelection()
        {
            if (_Entity == null || glControl == null)
                return;
            bool locked = Layer != null && Layer.Locked;
            foreach (T3DVector grip in _Entity.Grips())
            {
                if (grip != null)
                    glControl.DrawGrip(grip, locked);
            }
        }

        public virtual void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
        }

        public virtual void DrawDragOutline(T3DVector offset)
        {
        }

        public virtual void DrawRotateOutline(double offset, T3DVector normal, T3DTransform trans)
        {
        }

        /// <summary>
        /// True when the object draws through the batched DrawFast/CloseDrawFast path.
        /// </summary>
        public virtual bool AccelerateDraw()
        {
            return false;
        }

        /// <summary>
        /// Batched drawing; flags carry the GL state shared by the batch. The default draws the
        /// object the normal way.
        /// </summary>
        public virtual void DrawFast(Set<ViewObjectMode> mode, ref int flags)
        {
            Draw(mode);
        }

        /// <summary>
        /// Ends the GL state DrawFast opened for the batch.
        /// </summary>
        public virtual void CloseDrawFast(ref int flags)
        {
        }

        /// <summary>
        /// Frees the display lists and textures of the object. The view's GL context must be
        /// current.
        /// </summary>
        public virtual void FreeGlResources()
        {
        }

        #endregion

        #region Grips and joins

        /// <summary>
        /// Returns the index of the grip under the mouse (within the grip box), or -1.
        /// </summary>
        public virtual int CheckGrips(int mouseX, int mouseY)
        {
            if (_Entity == null || glControl == null)
                return -1;
            int index = 0;
            foreach (T3DVector grip in _Entity.Grips())
            {
                if (grip != null)
                {
                    Point p = glControl.WorldToScreen(grip);
                    if (Math.Abs(mouseX - p.X) <= EVOpenGLControl.GRIP_HALF_SIZE && Math.Abs(mouseY - p.Y) <= EVOpenGLControl.GRIP_HALF_SIZE)
                        return index;
                }
                index++;
            }
            return -1;
        }

        /// <summary>
        /// True when another object may snap onto the given grip of this one.
        /// </summary>
        public virtual bool CanJoin(int grip)
        {
            return false;
        }

        /// <summary>
        /// Sets coords to the point to snap onto; false when there is none.
        /// </summary>
        public virtual bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            return false;
        }

        #endregion

        #region Extents

        public virtual void GetExtents(T3DRectPrism rect)
        {
            if (_Entity != null)
                _Entity.GetExtents(rect);
        }

        public virtual IEnumerable<T3DVector> GetExtentPoints()
        {
            if (_Entity == null)
                return new T3DVector[0];
            return _Entity.GetExtentPoints();
        }

        #endregion

        #region IDisposable

        public void Dispose()
        {
            if (_Disposed)
                return;
            _Disposed = true;
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                FreeGlResources();
        }

        #endregion
    }
}
