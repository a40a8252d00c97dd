using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Forms;
using Xunit;

namespace EVLibrary.Tests
{
    /// <summary>
    /// The dialogs the library opens, answered through frmDlgBase.AnswerDialog: entity editing
    /// from the owner's Edit, text entry from the text tools, new layers, transforming the
    /// selection, and the thumbnail view.
    /// </summary>
    public class DialogTests : IDisposable
    {
        /// <summary>
        /// AnswerDialog is static, so a handler left set would answer dialogs opened by later
        /// tests. xUnit calls Dispose after each test.
        /// </summary>
        public void Dispose()
        {
            frmDlgBase.AnswerDialog = null;
        }

        /// <summary>
        /// Depth first, with each control before its children, so inputs inside nested panels are
        /// found too.
        /// </summary>
        private static IEnumerable<Control> All(Control root)
        {
            foreach (Control c in root.Controls)
            {
                yield return c;
                foreach (Control child in All(c))
                    yield return child;
            }
        }

        /// <summary>The control of the dialog row with the given caption.</summary>
        private static T Field<T>(Form dlg, string caption) where T : Control
        {
            Label label = All(dlg).OfType<Label>().First(l => l.Text == caption);
            // Relies on each input sitting right after its label in the parent's Controls order.
            // First throws when no label has the caption.
            return (T)label.Parent.Controls[label.Parent.Controls.GetChildIndex(label) + 1];
        }

        private static void Answer(DialogResult result, Action<Form> setControls)
        {
            // The dialog is not shown. The handler fills its controls and returns the given result
            // instead.
            frmDlgBase.AnswerDialog = f =>
            {
                setControls(f);
                return result;
            };
        }

        private static string Show(T3DVector v)
        {
            // Three decimals, so values within rounding compare equal as text. "f3" uses the
            // current culture's decimal separator.
            return string.Format("{0:f3} {1:f3} {2:f3}", v.X, v.Y, v.Z);
        }

        [Fact]
        public void EditingTheSelectionAppliesTheDialogAsOneUndoStep()
        {
            // The north point dialog takes degrees and the entity keeps radians: 90 becomes π/2,
            // compared as "1.5708".
            var cases = new (Func<ILayer, BaseEntity> make, Action<Form> set, Func<BaseEntity, string> read, string edited)[]
            {
                (l => new PointClass(new T3DVector(1, 2, 3), l),
                 f => { Field<ucCoordsEdit>(f, "Coordinates").Coords = new T3DVector(5, 6, 7); Field<TextBox>(f, "Label").Text = "P1"; },
                 e => Show(((PointClass)e).Coords) + " " + ((PointClass)e).DisplayText, "5.000 6.000 7.000 P1"),
                (l => new ArrowClass(new T3DVector(0, 0, 0), new T3DVector(10, 0, 0), l),
                 f => { Field<ucCoordsEdit>(f, "End").Coords = new T3DVector(0, 10, 0); Field<NumericUpDown>(f, "Head size").Value = 7.5m; },
                 e => Show(((ArrowClass)e).EndCoords) + " " + ((ArrowClass)e).HeadSize, "0.000 10.000 0.000 7.5"),
                (l => new NorthPointClass(new T3DVector(), 0.0, 5.0, l),
                 f => Field<NumericUpDown>(f, "Bearing (degrees)").Value = 90m,
                 e => ((NorthPointClass)e).Bearing.ToString("f4"), (Math.PI / 2).ToString("f4")),
            };
            foreach (var c in cases)
            {
                var owner = new BaseEntityOwner();
                BaseEntity entity = c.make(owner.LayerManager.LayerByID(1));
                owner.AddEntity(entity, true);
                // Read before the dialog runs, so the Undo below can be checked against it.
                string before = c.read(entity);
                Answer(DialogResult.OK, c.set);

                // No entity is passed. The dialog is expected to act on the entity just added.
                owner.Edit(null, null, -1);
                Assert.Equal(c.edited, c.read(entity));

                // A single Undo has to put back every field the dialog set.
                owner.UndoManager.Undo();
                Assert.Equal(before, c.read(entity));
            }
        }

        [Fact]
        public void CancellingAnEditChangesNothing()
        {
            var owner = new BaseEntityOwner();
            var point = new PointClass(new T3DVector(1, 2, 3), owner.LayerManager.LayerByID(1));
            owner.AddEntity(point, true);
            // The handler still changes the controls. Only the Cancel result must keep those
            // changes from reaching the point.
            Answer(DialogResult.Cancel, f => Field<ucCoordsEdit>(f, "Coordinates").Coords = new T3DVector(5, 6, 7));

            Assert.False(frmEditPointDlg.Execute(null, owner, new List<BaseEntity> { point }));
            Assert.Equal("1.000 2.000 3.000", Show(point.Coords));
        }

        [Fact]
        public void EditingSeveralEntitiesAppliesOnlyTheChangedValuesAndNoCoordinates()
        {
            var owner = new BaseEntityOwner();
            ILayer layer = owner.LayerManager.LayerByID(1);
            var points = new List<BaseEntity> { new PointClass(new T3DVector(1, 1, 1), layer), new PointClass(new T3DVector(2, 2, 2), layer) };
            points.ForEach(p => owner.AddEntity(p, true));
            // Starts true so the check fails if the dialog never runs.
            bool hasCoords = true;
            Answer(DialogResult.OK, f =>
            {
                // With more than one entity the dialog must offer no coordinate editor.
                hasCoords = All(f).OfType<ucCoordsEdit>().Any();
                Field<TextBox>(f, "Label").Text = "Both";
            });

            Assert.True(frmEditPointDlg.Execute(null, owner, points));
            Assert.False(hasCoords);
            // Only the label is shared. Each point keeps its own coordinates.
            Assert.Equal(new[] { "1.000 1.000 1.000 Both", "2.000 2.000 2.000 Both" },
                points.Cast<PointClass>().Select(p => Show(p.Coords) + " " + p.DisplayText));
        }

        /// <summary>A shown form holding a real 3D view.</summary>
        private static void WithView(Action<Form, EVOpenGLControl> test)
        {
            using (var form = new Form { ClientSize = new Size(300, 200) })
            {
                var glc = new EVOpenGLControl { Dock = DockStyle.Fill };
                form.Controls.Add(glc);
                form.Show();
                // Lets the form and the view finish creating and painting before the test uses
                // them.
                Application.DoEvents();
                test(form, glc);
            }
        }

        [Fact]
        public void TextToolsAddALabelOnlyWhenSomeTextIsEntered()
        {
            WithView((form, glc) =>
            {
                var owner = new BaseEntityOwner();
                // The text tools put their labels on this layer, which the counts below read.
                var textLayer = (BaseLayer)((BaseLayerManager)owner.LayerManager).EnsureLayerExists(1, 7, "Text");
                var manager = new ToolManager { EntityOwner = owner, EditView = glc };
                owner.AttachView(glc);
                var click = new MouseEventArgs(MouseButtons.Left, 1, glc.Width / 2, glc.Height / 2, 0);
                foreach (BaseTool tool in new BaseTool[] { new TextTool(), new SimpleTextTool() })
                {
                    tool.Manager = manager;
                    // Empty text comes first: the tool must add nothing for it, then one label for
                    // "Hello".
                    foreach (string typed in new[] { "", "Hello" })
                    {
                        int count = textLayer.Count;
                        Answer(DialogResult.OK, f => All(f).OfType<TextBox>().First().Text = typed);
                        tool.MouseDown(click);
                        Assert.Equal(count + (typed.Length > 0 ? 1 : 0), textLayer.Count);
                    }
                }
                // One label per tool, both "Hello". The empty entries left nothing behind.
                Assert.Equal(new[] { "Hello", "Hello" }, textLayer.Entities.Select(e => e is TextClass t ? t.Text : ((SimpleText)e).Text));
            });
        }

        [Fact]
        public void NewLayerIsAddedToTheChosenGroupAsOneUndoStep()
        {
            var owner = new BaseEntityOwner();
            Answer(DialogResult.OK, f => ((frmAddLayerDlg)f).txtName.Text = "Blast");

            // Opens the add-layer dialog, which the handler set above answers.
            ILayer layer = owner.LayerManager.CreateNewLayer();

            Assert.Same(layer, owner.LayerManager.LayerByName("Blast"));
            Assert.Same(owner.LayerManager.GroupByID(1), layer.Group);
            owner.UndoManager.Undo();
            Assert.Null(owner.LayerManager.LayerByName("Blast"));
        }

        [Fact]
        public void TransformCoordinatesMovesAndRotatesTheSelection()
        {
            var owner = new BaseEntityOwner();
            ILayer layer = owner.LayerManager.LayerByID(1);
            var a = new PointClass(new T3DVector(1, 0, 0), layer);
            var b = new PointClass(new T3DVector(2, 0, 0), layer);
            owner.AddEntity(a, true);
            owner.AddEntity(b, true);
            // Base point (1,0,0) goes to (5,5,0), turning a quarter anticlockwise.
            Answer(DialogResult.OK, f =>
            {
                ((frmTransformCoordsDlg)f).ucTo.Coords = new T3DVector(5, 5, 0);
                ((frmTransformCoordsDlg)f).numAngle.Value = 90m;
            });

            // b lies (1,0,0) from the base point. Turned 90° anticlockwise that is (0,1,0), and
            // added to (5,5,0) it gives (5,6,0).
            owner.TransformCoordinates(new T3DVector(1, 0, 0));

            Assert.Equal("5.000 5.000 0.000", Show(a.Coords));
            Assert.Equal("5.000 6.000 0.000", Show(b.Coords));
            owner.UndoManager.Undo();
            Assert.Equal("2.000 0.000 0.000", Show(b.Coords));
        }

        [Fact]
        public void ThumbnailWindowGivesA128SquarePictureOfTheView()
        {
            WithView((form, glc) =>
            {
                var owner = new BaseEntityOwner();
                owner.AddEntity(new PointClass(new T3DVector(0, 0, 0), owner.LayerManager.LayerByID(1)), true);
                owner.AttachView(glc);
                ThumbnailWindow.Initialise(form);
                // The thumbnail viewer is given the same entities as the main view.
                owner.AttachView(ThumbnailWindow.Viewer);
                Application.DoEvents();

                // The returned bitmap is disposed by the using.
                using (Bitmap thumb = ThumbnailWindow.GetThumbnail(glc))
                    Assert.Equal(new Size(128, 128), thumb.Size);
            });
        }
    }
}
