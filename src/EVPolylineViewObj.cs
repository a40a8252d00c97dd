/*
 * Renders one polyline entity as scattered points, an open line or a closed polygon using
 * immediate-mode OpenGL through OpenTK, and also handles picking, selection grips and dashed
 * previews for stretching, dragging and rotating. Outline geometry is compiled lazily into display
 * lists the first time it is drawn and replayed afterwards. Polygon fills are drawn directly when
 * the polygon is convex, or from a cached triangulation when it is not. Draw sets the entity
 * colour and hands off to DrawEntity, which branches on the polyline type. DrawForPicking replays
 * a separate outline-only list, and FreeGlResources deletes whichever lists were created.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using Galmevo.Utils;

namespace Galmevo.EVLibrary
{
    /// <summary>
    /// View object that wraps a PolylineClass entity and caches the OpenGL state needed to redraw
    /// it: two display list handles, a convexity flag and a triangulation.
    /// </summary>
    public class EVPolylineViewObj : EVBaseViewObject, IViewObject
    {
        /// <summary>
        /// Casts the base Entity on every access, so an entity of any other type throws
        /// InvalidCastException at the first use.
        /// </summary>
        private PolylineClass _Polyline { get { return (PolylineClass)Entity; } }

        /// <summary>
        /// Chooses between translucent alpha blending and a stipple pattern for polygon fills.
        /// Being a bool field it starts false, so fills use stippling unless it is set.
        /// </summary>
        private bool USE_BLENDING;
        /// <summary>
        /// Starts true, so points, open polylines and objects made with the parameterless
        /// constructor all count as convex. Being readonly, it can change only inside a
        /// constructor.
        /// </summary>
        private readonly bool _PolygonConvex = true;
        /// <summary>
        /// -1 means no list has been generated yet. DrawEntity builds the list on first use and
        /// replays it from then on.
        /// </summary>
        private int _DisplayList = -1;
        /// <summary>
        /// Outline-only list for picking. It is kept apart from _DisplayList because it carries no
        /// line style or width and also covers the Points type.
        /// </summary>
        private int _SelectDisplayList = -1;
        /// <summary>
        /// Lazily computed triangulation state. NoTessellation triggers a build on the first
        /// non-convex fill, and InvalidTessellation stops any further fill attempts.
        /// </summary>
        private TessellationState _TessellationState = TessellationState.NoTessellation;
        /// <summary>
        /// Vertices are shifted by the origin before the float cast, which keeps their magnitude
        /// small and limits precision loss on large world coordinates. After a successful
        /// triangulation this array may also hold extra Steiner points.
        /// </summary>
        private OpenTK.Vector3[] _TessellationVertices;     // world coords - glControl.Origin
        /// <summary>
        /// Indices into _TessellationVertices, taken three at a time as triangles.
        /// </summary>
        private List<int> _TessellationIndices;

        /// <summary>
        /// Leaves Entity and Viewer unset, so _Polyline cannot be used until Entity is assigned.
        /// </summary>
        public EVPolylineViewObj()
        {
        }

        /// <summary>
        /// Convexity is computed once here from the coordinates as they are at construction.
        /// Because the field is readonly, later edits to CoordsList do not change which fill path
        /// is taken.
        /// </summary>
        public EVPolylineViewObj(PolylineClass line, IDataView viewer)
        {
            Entity = line;
            Viewer = viewer;

            if (_Polyline.PolylineType == PolylineClassType.Polygon)
            {
                _PolygonConvex = EVGeometricAlgor.PolygonIsConvex(_Polyline.CoordsList);
            }
        }

        /// <summary>
        /// Builds the triangulation of a non-convex polygon. Vertices are made relative to
        /// glControl.Origin, and clockwise input is reversed so the tessellator always receives
        /// counter-clockwise order. On success the tessellator's vertices and indices replace the
        /// cached ones.
        /// </summary>
        private void MakeTessellation()
        {
            // CoordsList are absolute world coordinates. Make tessellation relative to glControl.Origin
            _TessellationVertices = new OpenTK.Vector3[_Polyline.CoordsList.Count];
            if (EVGeometricAlgor.PolygonIsClockwise(_Polyline.CoordsList))
            {
                for (int i = 0; i < _Polyline.CoordsList.Count; i++)
                {
                    // Writes in reverse order: with 4 coordinates, i=0 lands in slot 3 and i=3
                    // lands in slot 0.
                    _TessellationVertices[_Polyline.CoordsList.Count - i - 1] = new Vector3((float)(_Polyline.CoordsList[i].X - glControl.Origin.X),
                                                                                            (float)(_Polyline.CoordsList[i].Y - glControl.Origin.Y),
                                                                                            (float)(_Polyline.CoordsList[i].Z - glControl.Origin.Z));
                }
            }
            else
            {
                for (int i = 0; i < _Polyline.CoordsList.Count; i++)
                {
                    _TessellationVertices[i] = new Vector3((float)(_Polyline.CoordsList[i].X - glControl.Origin.X),
                                                            (float)(_Polyline.CoordsList[i].Y - glControl.Origin.Y),
                                                            (float)(_Polyline.CoordsList[i].Z - glControl.Origin.Z));
                }
            }

            OpenGLPolygonTessellatorLibTess PolyTess = new OpenGLPolygonTessellatorLibTess();
            // On failure the state becomes InvalidTessellation, so from the next frame on the fill
            // branch is skipped and the polygon is drawn from the display list as an outline only.
            if (PolyTess.Triangulate(_TessellationVertices))
            {
                _TessellationState = TessellationState.ValidTessellation;

                _TessellationIndices = PolyTess.Indices;
                _TessellationVertices = PolyTess.Vertices;     // with Steiner points added, if any
            }
            else
            {
                _TessellationState = TessellationState.InvalidTessellation;
            }

            // Reports any GL error raised while the tessellation was being built.
            EVOpenGLControl.CheckError("after MakeTessellation");
        }

        /// <summary>
        /// Issues the draw calls for the entity, using the colour already set by the caller. The
        /// mode set only suppresses labels in Overview mode.
        /// </summary>
        protected virtual void DrawEntity(Set<ViewObjectMode> mode)
        {
            switch (_Polyline.PolylineType)
            {
                case PolylineClassType.Points:
                    // The Dot style uses raw GL points in the current 3D projection. Every other
                    // style switches to 2D screen graphics and draws a fixed-size marker at each
                    // coordinate.
                    if (Layer.PointStyle == BaseLayer.LayerPointStyle.Dot)
                    {
                        // Point size is not restored afterwards, so it stays at 2 for later GL
                        // point drawing.
                        GL.PointSize(2.0f);
                        GL.Begin(PrimitiveType.Points);
                        foreach (T3DVector v in _Polyline.CoordsList)
                        {
                            GL.Vertex3(glControl.WorldToVector3(v));
                        }
                        GL.End();
                    }
                    else
                    {
                        // Must be paired with End2DGraphics below; the markers are drawn in screen
                        // space between the two calls.
                        glControl.Prepare2DGraphics();
                        switch (Layer.PointStyle)
                        {
                            case BaseLayer.LayerPointStyle.Cross:
                                foreach (T3DVector v in _Polyline.CoordsList)
                                {
                                    glControl.DrawStandardCrossRaw(v);
                                }
                                break;
                            case BaseLayer.LayerPointStyle.Square:
                                foreach (T3DVector v in _Polyline.CoordsList)
                                {
                                    glControl.DrawStandardSquareRaw(v);
                                }
                                break;
                            case BaseLayer.LayerPointStyle.Triangle:
                                foreach (T3DVector v in _Polyline.CoordsList)
                                {
                                    glControl.DrawStandardTriangleRaw(v);
                                }
                                break;
                        }
                        glControl.End2DGraphics();
                    }
                    break;

                // Filled polygons are drawn directly each frame, fill first and then outline.
                // Unfilled polygons, or those with a failed triangulation, reuse the display list.
                case PolylineClassType.Polygon:
                    // Draw the filling
                    if (Layer.InFillPolygons && _TessellationState != TessellationState.InvalidTessellation)
                    {
                        // Blending keeps the fill colour and adds low alpha, while stippling masks
                        // out part of the pixels instead. Each path enables its own capability and
                        // disables it after the fill.
                        if (USE_BLENDING)
                        {
                            // An alpha of 32 out of 255 gives about 12.5% opacity.
                            Color col = Color.FromArgb(32, glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
                            GL.Color4(col);
                            GL.Enable(EnableCap.Blend);
                            GL.BlendFunc(BlendingFactorSrc.SrcAlpha, BlendingFactorDest.OneMinusSrcAlpha);
                        }
                        else
                        {
                            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
                            GL.Enable(EnableCap.PolygonStipple);
                            // Stipple25 is applied as a 32×32 pixel mask that decides which fill
                            // pixels are drawn.
                            GL.PolygonStipple(OpenGLPolygonStipple.Stipple25);
                        }

                        // GL Polygon primitives render correctly only for convex shapes, so
                        // non-convex polygons go through the triangulation instead.
                        if (_PolygonConvex)
                        {
                            GL.PolygonMode(MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Fill);
                            GL.Enable(EnableCap.PolygonOffsetFill);
                            // A positive offset pushes the fill slightly back in depth, so the
                            // outline drawn next with a negative offset wins the depth test rather
                            // than flickering against the fill.
                            GL.PolygonOffset(1.0f, 1.0f);
                            GL.Begin(PrimitiveType.Polygon);
                            foreach (T3DVector v in _Polyline.CoordsList)
                            {
                                GL.Vertex3(glControl.WorldToVector3(v));
                            }
                            GL.End();
                            GL.Disable(EnableCap.PolygonOffsetFill);

                            if (USE_BLENDING)
                            {
                                GL.Disable(EnableCap.Blend);
                            }
                            else
                            {
                                GL.Disable(EnableCap.PolygonStipple);
                            }
                        }
                        else
                        {
                            // The triangulation is built once, on the first frame that needs a
                            // non-convex fill.
                            if (_TessellationState == TessellationState.NoTessellation)
                            {
                                MakeTessellation();
                            }

                            // If MakeTessellation has just failed, this frame still draws the
                            // outline below without a fill. Later frames fall through to the
                            // display list because the condition above rules out the invalid
                            // state.
                            if (_TessellationState == TessellationState.ValidTessellation)
                            {
                                // Draw tessellated triangles
                                GL.PolygonMode(MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Fill);
                                GL.Enable(EnableCap.PolygonOffsetFill);
                                GL.PolygonOffset(1.0f, 1.0f);
                                GL.Begin(PrimitiveType.Triangles);
                                foreach (int tvi in _TessellationIndices)
                                {
                                    GL.Vertex3(_TessellationVertices[tvi]);     // these are already relative to glControl.Origin
                                }
                                GL.End();
                                GL.Disable(EnableCap.PolygonOffsetFill);

                                if (USE_BLENDING)
                                {
                                    GL.Disable(EnableCap.Blend);
                                }
                                else
                                {
                                    GL.Disable(EnableCap.PolygonStipple);
                                }
                            }
                        }

                        // Draws the outline after the fill, using the layer's style and weight.
                        // Line width, line style and polygon mode are then reset to defaults so
                        // later drawing is not affected.
                        GL.PolygonMode(MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Line);
                        GL.Enable(EnableCap.PolygonOffsetLine);
                        GL.PolygonOffset(-1.0f, -1.0f);

                        glControl.SetLineStyle(Layer.LineStyle);
                        GL.LineWidth(Layer.LineWeight);
                        GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
                        GL.Begin(PrimitiveType.LineLoop);
                        foreach (T3DVector v in _Polyline.CoordsList)
                        {
                            GL.Vertex3(glControl.WorldToVector3(v));
                        }
                        GL.End();

                        GL.Disable(EnableCap.PolygonOffsetLine);
                        GL.LineWidth(1.0f);
                        glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
                        GL.PolygonMode(MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Fill);
                    }
                    else
                    {
                        // Draw using the display list
                        if (_DisplayList == -1)
                        {
                            // Built on first use. This happens when fill is off or the
                            // triangulation failed.
                            MakeDisplayList();
                        }
                        GL.CallList(_DisplayList);
                    }
                    // Labels are skipped in Overview mode and for empty polygons. The count check
                    // protects the index arithmetic below.
                    if (Layer.ShowLabels &&
                        !string.IsNullOrWhiteSpace(_Polyline.DisplayText) &&
                        !mode.Contains(ViewObjectMode.Overview) &&
                        _Polyline.CoordsList.Count > 0)
                    {
                        if (_Polyline.DisplayTextLoc == PolylineClass.DisplayTextLocation.centre)
                        {
                            // The label is centred on the polygon's centre of mass, drawn in the
                            // entity colour at the polyline's font size. The previous font is
                            // saved and then restored.
                            var centre = EVGeometricAlgor.CentreOfMass(_Polyline.CoordsList);
                            glControl.SaveTextPrintFont();
                            glControl.SetTextPrintFont((float)_Polyline.FontSize, FontStyle.Regular);
                            glControl.DrawStringTrue(_Polyline.DisplayText, centre, glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
                            glControl.RestoreTextPrintFont();
                        }
                        else
                        {
                            // Finds the longest edge, measured in 3D, and includes the closing
                            // edge from the last vertex back to the first. For example, with 3
                            // vertices, i=2 pairs with index 0. Starting at MinValue means edge 0
                            // is chosen even if every edge has zero length.
                            int maxIdx = 0; double maxLen = double.MinValue;
                            for (int i = 0; i < _Polyline.Count; i++)
                            {
                                var v1 = _Polyline.CoordsList[i];
                                var v2 = _Polyline.CoordsList[(i + 1) % _Polyline.Count];
                                double d = T3DVector.Distance3D(v1, v2);
                                if (d > maxLen)
                                {
                                    maxLen = d;
                                    maxIdx = i;
                                }
                            }
                            // The label is laid along the longest edge, so its placement follows
                            // the shape's dominant direction.
                            DrawTaggedLine(_Polyline.CoordsList[maxIdx], _Polyline.CoordsList[(maxIdx + 1) % _Polyline.Count]);
                        }
                    }
                    break;

                // Open polylines are always drawn from the display list. Their label goes at the
                // first vertex in the layer colour rather than the entity colour.
                case PolylineClassType.Polyline:
                    if (_DisplayList == -1)
                    {
                        MakeDisplayList();
                    }
                    GL.CallList(_DisplayList);

                    if (Layer.ShowLabels && !string.IsNullOrWhiteSpace(_Polyline.DisplayText) && !mode.Contains(ViewObjectMode.Overview) &&
                        _Polyline.CoordsList.Count > 0)
                    {
                        glControl.DrawString(_Polyline.DisplayText, _Polyline.CoordsList[0].X, _Polyline.CoordsList[0].Y, _Polyline.CoordsList[0].Z, glControl.GetColor(Layer.LayerColor));
                    }
                    break;
            }
        }

        /// <summary>
        /// Compiles the picking geometry: points for Points, a closed loop for Polygon and an open
        /// strip for Polyline. There is no fill, so a polygon can be picked only along its edges.
        /// </summary>
        private void MakeSelectDisplayList()
        {
            _SelectDisplayList = GL.GenLists(1);
            GL.NewList(_SelectDisplayList, ListMode.Compile);

            switch (_Polyline.PolylineType)
            {
                case PolylineClassType.Points:
                    GL.Begin(PrimitiveType.Points);
                    break;

                case PolylineClassType.Polygon:
                    GL.Begin(PrimitiveType.LineLoop);
                    break;

                case PolylineClassType.Polyline:
                    GL.Begin(PrimitiveType.LineStrip);
                    break;
            }

            foreach (T3DVector v in _Polyline.CoordsList)
            {
                GL.Vertex3(glControl.WorldToVector3(v));
            }

            GL.End();
            GL.EndList();

            EVOpenGLControl.CheckError("after MakeSelectDisplayList");
        }

        /// <summary>
        /// Records the layer line style and width inside the list, so every replay applies them and
        /// then resets to defaults. No colour is recorded, so the colour current at CallList time
        /// is used. The Points type never reaches this method from DrawEntity.
        /// </summary>
        private void MakeDisplayList()
        {
            _DisplayList = GL.GenLists(1);
            GL.NewList(_DisplayList, ListMode.Compile);
            glControl.SetLineStyle(Layer.LineStyle);
            GL.LineWidth(Layer.LineWeight);

            switch (_Polyline.PolylineType)
            {
                case PolylineClassType.Polyline:
                    GL.Begin(PrimitiveType.LineStrip);
                    break;

                case PolylineClassType.Polygon:
                    // Line polygon mode is set inside the list and reset to Fill before EndList,
                    // so a replay leaves the mode at Fill.
                    GL.PolygonMode(MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Line);
                    GL.Begin(PrimitiveType.LineLoop);
                    break;
            }

            foreach (T3DVector v in _Polyline.CoordsList)
            {
                GL.Vertex3(glControl.WorldToVector3(v));
            }

            GL.End();
            glControl.ResetLineStyle();
            GL.PolygonMode(MaterialFace.FrontAndBack, OpenTK.Graphics.OpenGL.PolygonMode.Fill);
            GL.LineWidth(1.0f);
            GL.EndList();

            EVOpenGLControl.CheckError("after MakeDisplayList");
        }

        /// <summary>
        /// Projects the edge endpoints to GL screen coordinates and draws the label centred at
        /// their midpoint, rotated to follow the edge. Coincident endpoints are skipped.
        /// </summary>
        private void DrawTaggedLine(T3DVector v1, T3DVector v2)
        {
            PointF p1 = glControl.WorldToGLScreen(v1);
            PointF p2 = glControl.WorldToGLScreen(v2);
            var x1 = p1.X; var y1 = p1.Y;
            var x2 = p2.X; var y2 = p2.Y;

            float dx = x2 - x1;
            float dy = y2 - y1;

            float len = (float)Math.Sqrt(dx * dx + dy * dy);
            if (len == 0)
            {
                return;
            }

            // Atan2 of the absolute values gives an angle between 0 and π/2, and the sign product
            // restores the slope's sign, so the result stays within ±π/2 and text is never upside
            // down. For example, dx=-3, dy=-3 gives +π/4, the same as dx=3, dy=3. Any edge with dx
            // or dy of zero gives 0.
            double angle = Math.Sign(dy) * Math.Sign(dx) * Math.Atan2(Math.Abs(dy), Math.Abs(dx));

            glControl.Prepare2DGraphics();
            glControl.SaveTextPrintFont();
            glControl.SetTextPrintFont((float)_Polyline.FontSize, FontStyle.Regular);
            // The label is drawn over the control's back colour and passed the negated angle.
            glControl.DrawStringCentredAbsAngle(_Polyline.DisplayText, (x1 + x2) / 2.0f, (y1 + y2) / 2.0f,
                glControl.GetColor(Layer.LayerColor), glControl.BackColor, -angle);
            glControl.RestoreTextPrintFont();
            glControl.End2DGraphics();
        }

        /// <summary>
        /// Frozen layers are not pickable. The select name is registered before the list is
        /// replayed so that any hit maps back to this object.
        /// </summary>
        public override void DrawForPicking()
        {
            if (Layer.Frozen)
            {
                return;
            }
            if (_SelectDisplayList == -1)
            {
                MakeSelectDisplayList();
            }
            glControl.AddSelectName(this, null);
            GL.CallList(_SelectDisplayList);
        }

        /// <summary>
        /// Sets the entity colour that the display lists rely on, since they carry no colour of
        /// their own.
        /// </summary>
        public override void Draw(Set<ViewObjectMode> mode)
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            DrawEntity(mode);
        }

        /// <summary>
        /// Draws every drawable grip. The focused grip also gets a blue 24-pixel square (±12 around
        /// its screen point) and a thicker line to the next grip.
        /// </summary>
        public override void ShowSelection()
        {
            foreach (T3DVector v in _Polyline.DrawableGrips())
            {
                glControl.DrawGrip(v, Layer.Locked);
            }

            if (_Polyline.FocusedGrip > -1)
            {
                GL.Color3(Color.Blue);
                GL.LineWidth(1.0f);        // size of square around focused grip
                Point p0;
                if (glControl.WorldToGLScreen(_Polyline.CoordsList[_Polyline.FocusedGrip], out p0))
                {
                    GL.Begin(PrimitiveType.LineLoop);
                    GL.Vertex2(p0.X - 12, p0.Y - 12);
                    GL.Vertex2(p0.X + 12, p0.Y - 12);
                    GL.Vertex2(p0.X + 12, p0.Y + 12);
                    GL.Vertex2(p0.X - 12, p0.Y + 12);
                    GL.End();

                    GL.LineWidth(2.0f);     // to sit on top of the standard line
                    // For a polygon the next grip wraps to index 0 through the modulo. For a
                    // polyline the last grip has no next vertex, so no segment is drawn.
                    if ((_Polyline.PolylineType == PolylineClassType.Polygon) ||
                        ((_Polyline.PolylineType == PolylineClassType.Polyline) && (_Polyline.FocusedGrip < _Polyline.CoordsList.Count - 1)))
                    {
                        // Narrowing the range to 0–0.9 places this segment nearer than geometry
                        // drawn with the full range, so it shows over the edge it highlights. The
                        // full range is restored straight after.
                        GL.DepthRange(0, 0.9); // Distance from Camera Depth at which to test depth for drawing
                        var p1World = _Polyline.CoordsList[(_Polyline.FocusedGrip + 1) % _Polyline.CoordsList.Count];
                        Point p1;
                        glControl.WorldToGLScreen(p1World.X, p1World.Y, p1World.Z, out p1);
                        GL.Begin(PrimitiveType.Lines);  // draw from this grip to next grip
                        GL.Vertex2(p0.X, p0.Y);
                        GL.Vertex2(p1.X, p1.Y);
                        GL.End();
                        GL.DepthRange(0, 1);
                    }

                    GL.LineWidth(1.0f);
                }
            }
        }

        /// <summary>
        /// Dashed preview of a stretch. Only the grip at gripIndex is moved by offset. For example,
        /// gripIndex 2 with offset (1,0,0) shifts the third vertex one unit in X. An index of -1 or
        /// one out of range draws the shape unchanged.
        /// </summary>
        public override void DrawStretchOutline(int gripIndex, T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1.0f);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);

            switch (_Polyline.PolylineType)
            {
                case PolylineClassType.Points:
                    GL.Begin(PrimitiveType.Points);
                    for (int i = 0; i < _Polyline.GripCount(); i++)
                    {
                        T3DVector g = _Polyline.GetGrip(i);
                        if (i == gripIndex)
                        {
                            GL.Vertex3(glControl.WorldToVector3(g + offset));
                        }
                        else
                        {
                            GL.Vertex3(glControl.WorldToVector3(g));
                        }
                    }
                    GL.End();
                    break;

                case PolylineClassType.Polygon:
                    GL.Begin(PrimitiveType.LineLoop);
                    for (int i = 0; i < _Polyline.GripCount(); i++)
                    {
                        T3DVector g = _Polyline.GetGrip(i);
                        if (i == gripIndex)
                        {
                            GL.Vertex3(glControl.WorldToVector3(g + offset));
                        }
                        else
                        {
                            GL.Vertex3(glControl.WorldToVector3(g));
                        }
                    }
                    GL.End();
                    break;

                case PolylineClassType.Polyline:
                    GL.Begin(PrimitiveType.LineStrip);
                    for (int i = 0; i < _Polyline.GripCount(); i++)
                    {
                        T3DVector g = _Polyline.GetGrip(i);
                        if (i == gripIndex)
                        {
                            GL.Vertex3(glControl.WorldToVector3(g + offset));
                        }
                        else
                        {
                            GL.Vertex3(glControl.WorldToVector3(g));
                        }
                    }
                    GL.End();
                    break;
            }

            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

        /// <summary>
        /// Dashed preview of a move, with every grip shifted by the same offset and the shape's
        /// connectivity kept by type.
        /// </summary>
        public override void DrawDragOutline(T3DVector offset)
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1.0f);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);

            switch (_Polyline.PolylineType)
            {
                case PolylineClassType.Points:
                    GL.Begin(PrimitiveType.Points);
                    foreach (T3DVector grip in _Polyline.Grips())
                    {
                        GL.Vertex3(glControl.WorldToVector3(grip + offset));
                    }
                    GL.End();
                    break;

                case PolylineClassType.Polygon:
                    GL.Begin(PrimitiveType.LineLoop);
                    foreach (T3DVector grip in _Polyline.Grips())
                    {
                        GL.Vertex3(glControl.WorldToVector3(grip + offset));
                    }
                    GL.End();
                    break;

                case PolylineClassType.Polyline:
                    GL.Begin(PrimitiveType.LineStrip);
                    foreach (T3DVector grip in _Polyline.Grips())
                    {
                        GL.Vertex3(glControl.WorldToVector3(grip + offset));
                    }
                    GL.End();
                    break;
            }

            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

        /// <summary>
        /// Dashed preview of a rotation. Each grip is mapped through trans and drawn with the
        /// primitive matching the type; the offset and normal arguments are not read here.
        /// </summary>
        public override void DrawRotateOutline(double offset, T3DVector normal, T3DTransform trans)
        {
            GL.Color3(glControl.GetColor(Entity.GetColor(glControl.BlackAndWhite, glControl.UseLayerColor)));
            GL.LineWidth(1.0f);
            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Dashed);

            switch (_Polyline.PolylineType)
            {
                case PolylineClassType.Points:
                    GL.Begin(PrimitiveType.Points);
                    foreach (T3DVector grip in _Polyline.Grips())
                    {
                        GL.Vertex3(glControl.WorldToVector3(trans.Transform(grip)));
                    }
                    GL.End();
                    break;

                case PolylineClassType.Polygon:
                    GL.Begin(PrimitiveType.LineLoop);
                    foreach (T3DVector grip in _Polyline.Grips())
                    {
                        GL.Vertex3(glControl.WorldToVector3(trans.Transform(grip)));
                    }
                    GL.End();
                    break;

                case PolylineClassType.Polyline:
                    GL.Begin(PrimitiveType.LineStrip);
                    foreach (T3DVector grip in _Polyline.Grips())
                    {
                        GL.Vertex3(glControl.WorldToVector3(trans.Transform(grip)));
                    }
                    GL.End();
                    break;
            }

            glControl.SetLineStyle(BaseLayer.LayerLineStyle.Solid);
        }

        /// <summary>
        /// Snaps coords onto this entity. A grip index of 0 or more copies that grip exactly.
        /// Otherwise the segment closest to the mouse in screen space is found and the hit is
        /// mapped back to world space by linear interpolation. Fewer than two coordinates returns
        /// false and leaves coords unchanged.
        /// </summary>
        public override bool Join(int mouseX, int mouseY, int targetGrip, ref T3DVector coords)
        {
            if (targetGrip > -1)
            {
                coords.AssignData(_Polyline.GetGrip(targetGrip));
                return true;
            }

            if (_Polyline.CoordsList.Count > 1)
            {
                T3DVector mouse = new T3DVector(mouseX, mouseY, 0);
                T3DVector p1 = new T3DVector(0, 0, 0), p2 = new T3DVector(0, 0, 0), joinPoint = new T3DVector(0, 0, 0);

                // Any real distance is below this start value, so the first segment tested always
                // sets coords.
                double min = 1E+16;
                for (int i = 0; i < _Polyline.CoordsList.Count; i++)
                {
                    // Open types stop before the last vertex. Only a polygon tests the closing
                    // edge from the last vertex back to index 0.
                    if ((i == _Polyline.CoordsList.Count - 1) && (_Polyline.PolylineType != PolylineClassType.Polygon))
                    {
                        break;
                    }
                    Point P1;
                    glControl.WorldToScreen(_Polyline.CoordsList[i].X, _Polyline.CoordsList[i].Y, _Polyline.CoordsList[i].Z, out P1);

                    int j = i + 1;
                    if (i == _Polyline.CoordsList.Count - 1)
                    {
                        j = 0;
                    }
                    Point P2;
                    glControl.WorldToScreen(_Polyline.CoordsList[j].X, _Polyline.CoordsList[j].Y, _Polyline.CoordsList[j].Z, out P2);

                    p1.AssignValues(P1.X, P1.Y, 0);
                    p2.AssignValues(P2.X, P2.Y, 0);
                    double dist, param;
                    // The closest approach is measured on the 2D screen projections. param is the
                    // fraction along the segment, which is reused on the world coordinates.
                    dist = EVGeometricAlgor.FindClosestApproachSegment(mouse, p1, p2, joinPoint, out param);
                    if (dist < min)
                    {
                        min = dist;

                        // Interpolates in world space. For example, param 0.25 between (0,0,0) and
                        // (8,4,0) gives (2,1,0).
                        coords.X = _Polyline.CoordsList[i].X + param * (_Polyline.CoordsList[j].X - _Polyline.CoordsList[i].X);
                        coords.Y = _Polyline.CoordsList[i].Y + param * (_Polyline.CoordsList[j].Y - _Polyline.CoordsList[i].Y);
                        coords.Z = _Polyline.CoordsList[i].Z + param * (_Polyline.CoordsList[j].Z - _Polyline.CoordsList[i].Z);
                    }
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Points entities can be joined only at an existing grip, so -1 (segment snapping) is
        /// rejected. For other types -1 is accepted. Any index past the last coordinate is rejected
        /// for every type.
        /// </summary>
        public override bool CanJoin(int grip)
        {
            if ((_Polyline.PolylineType == PolylineClassType.Points) && (grip < 0))
            {
                return false;
            }

            if (grip > _Polyline.CoordsList.Count - 1)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Deletes whichever of the two display lists were generated. Lists still at -1 are
        /// skipped.
        /// </summary>
        public override void FreeGlResources()
        {
            if (_DisplayList != -1)
            {
                GL.DeleteLists(_DisplayList, 1);
            }
            if (_SelectDisplayList != -1)
            {
                GL.DeleteLists(_SelectDisplayList, 1);
            }
        }

        /// <summary>
        /// Lifecycle of the cached polygon triangulation used by DrawEntity and MakeTessellation.
        /// </summary>
        private enum TessellationState
        {
            NoTessellation,
            ValidTessellation,
            InvalidTessellation
        }
    }
}
