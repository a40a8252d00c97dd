/*
 * Checks undo transactions on a BaseEntityOwner and round trips of owners and entities through
 * XmlExtendedWriter and XmlExtendedReader. The undo tests wrap adds, moves, edits and deletes in
 * transactions on the owner's UndoManager, then undo step by step and check coordinates,
 * membership and the dirty flag. The XML tests build a fixed owner with MakeOwner, write it and
 * read it back. They then compare sorted text descriptions of entities and layers, and probe how
 * the reader and writer fail. No view is involved; each test makes its own owner.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using Galmevo.EVLibrary;
using Galmevo.Utils.IO;
using Galmevo.Utils.UndoManager;
using Xunit;

namespace EVLibrary.Tests
{
    /// <summary>
    /// Undo of the changes made to a BaseEntityOwner, and saving an owner to XML and
    /// reading it back, through XmlExtendedWriter/XmlExtendedReader.
    /// </summary>
    public class XmlUndoTests
    {
        /// <summary>
        /// Three decimals keep comparisons textual and stable, for example (11, 2, 3) becomes
        /// "11.000 2.000 3.000".
        /// </summary>
        private static string Show(T3DVector v) => string.Format("{0:f3} {1:f3} {2:f3}", v.X, v.Y, v.Z);

        /// <summary>
        /// An add or an undo must update both the owner and the entity's layer list, so both are
        /// checked.
        /// </summary>
        private static bool Held(BaseEntityOwner owner, BaseEntity entity) =>
            owner.Contains(entity) && ((BaseLayer)entity.Layer).Entities.Contains(entity);

        #region Undo

        [Fact]
        public void Undo_OfAnAddAMoveAndADelete_EachOneTransaction()
        {
            var owner = new BaseEntityOwner();
            IUndoManager undo = owner.UndoManager;
            ILayer layer = owner.LayerManager.LayerByID(1);

            // Add, as PointTool does.
            undo.BeginTransaction("Add point");
            var point = new PointClass(new T3DVector(1, 2, 3), layer);
            // The entity is added with the second argument false and then marked for add undo by
            // hand inside the transaction.
            owner.AddEntity(point, false);
            undo.MarkForAddUndo(point);
            undo.CommitTransaction();
            Assert.True(owner.IsDirty);

            // Move, as the select tool does.
            undo.BeginTransaction("Move");
            // Moving by (10,0,0) takes (1,2,3) to (11,2,3); -1 is the second argument the select
            // tool passes.
            point.Move(new T3DVector(10, 0, 0), -1);
            undo.CommitTransaction();

            // Delete the selection.
            owner.SelectNone();
            owner.Select(point);
            // Delete(true) makes the third undo step, removing the point from the owner and its
            // layer.
            owner.Delete(true);
            Assert.False(Held(owner, point));

            // The first undo reverses only the delete: the point returns still selected and still
            // at its moved position.
            undo.Undo();
            Assert.True(Held(owner, point));
            Assert.True(point.Selected);
            Assert.Equal("11.000 2.000 3.000", Show(point.Coords));

            undo.Undo();
            Assert.Equal("1.000 2.000 3.000", Show(point.Coords));
            Assert.True(Held(owner, point));
            // The point has no colour of its own, so after the undo it still follows its layer's.
            layer.LayerColor = Color.Red;
            Assert.Equal(Color.Red, point.DrawingColor);

            // The third undo removes the added point, emptying the undo history the test built.
            undo.Undo();
            Assert.False(Held(owner, point));
            // The owner is back to its state before the first transaction.
            Assert.False(owner.IsDirty);
        }

        [Fact]
        public void NestedTransactions_UndoAsOneStep()
        {
            // Deleting a layer opens a transaction around the one that deletes its entities.
            var owner = new BaseEntityOwner();
            var layers = (BaseLayerManager)owner.LayerManager;
            // The new layer gets ID 2, which LayerByID confirms both after the delete and after
            // the undo.
            var layer = (BaseLayer)layers.EnsureLayerExists(1, 2, "Pegs");
            var a = new PointClass(new T3DVector(1, 1, 0), layer);
            var b = new PointClass(new T3DVector(2, 2, 0), layer);
            owner.AddEntity(a);
            owner.AddEntity(b);

            layer.Delete(true);
            Assert.Null(layers.LayerByID(2));
            Assert.False(owner.Contains(a));

            // A single undo brings back the same layer object and both entities, so the inner and
            // outer transactions form one step.
            owner.UndoManager.Undo();
            Assert.Same(layer, layers.LayerByID(2));
            Assert.True(Held(owner, a));
            Assert.True(Held(owner, b));

            // A layer in a group that no manager holds is deleted without undo.
            var loose = new BaseLayer("Loose", 9) { Group = new BaseLayerGroup() };
            // AddToLayer places the point in the loose layer alone, with no owner to record the
            // change.
            new PointClass(new T3DVector(1, 1, 0), loose).AddToLayer();
            Assert.True(loose.Delete(true));
            Assert.Empty(loose.Entities);
        }

        [Fact]
        public void AbortTransaction_RollsBackTheMarkedChanges()
        {
            var owner = new BaseEntityOwner();
            var point = new PointClass(new T3DVector(1, 2, 3), owner.LayerManager.LayerByID(1));
            owner.AddEntity(point);

            owner.UndoManager.BeginTransaction("Edit");
            // Marking before the change records the old coordinates, so the abort can restore
            // (1,2,3).
            owner.UndoManager.MarkForEditUndo(point);
            point.Coords = new T3DVector(5, 5, 5);
            owner.UndoManager.AbortTransaction();

            Assert.Equal("1.000 2.000 3.000", Show(point.Coords));
        }

        [Fact]
        public void MarksOutsideATransaction_AndAnEmptyTransaction_LeaveTheOwnerClean()
        {
            var owner = new BaseEntityOwner();
            var point = new PointClass(new T3DVector(1, 2, 3), owner.LayerManager.LayerByID(1));
            owner.AddEntity(point);

            point.Move(new T3DVector(1, 0, 0), -1);
            owner.UndoManager.BeginTransaction("Nothing");
            owner.UndoManager.CommitTransaction();

            // Neither the add, the move made outside a transaction nor the commit of an empty
            // transaction leaves the owner dirty.
            Assert.False(owner.IsDirty);
        }

        #endregion

        #region XML

        /// <summary>
        /// The owner holds a point, a polygon with a different z at each corner, and a text whose
        /// string contains XML special characters. It also holds a group and a compound group, both
        /// with a stored point, spread over layers 1 and 2; the group is returned for the
        /// missing-reference test.
        /// </summary>
        private static BaseEntityOwner MakeOwner(out BaseGroupEntity group)
        {
            var owner = new BaseEntityOwner();
            var layers = (BaseLayerManager)owner.LayerManager;
            layers.EnsureGroupExists(2, "Design", 40);
            ILayer first = layers.LayerByID(1);
            ILayer second = layers.EnsureLayerExists(2, 20, "Lines", Color.Blue, BaseLayer.LayerLineStyle.Solid,
                BaseLayer.LayerPointStyle.Cross, BaseLayer.LayerBrushStyle.None, true);

            owner.AddEntity(new PointClass(new T3DVector(1, 2, 3), first));
            owner.AddEntity(new PolylineClass(PolylineClassType.Polygon, second,
                new[] { new T3DVector(0, 0, 0), new T3DVector(10, 0, 1), new T3DVector(10, 10, 2) }));
            owner.AddEntity(new TextClass(new T3DVector(4, 5, 6), second) { Text = "Pit <A> & \"B\"" });
            group = new BaseGroupEntity();
            group.Layer = first;
            group.AddEntity(new PointClass(new T3DVector(7, 8, 9), first));
            owner.AddEntity(group);
            var compound = new BaseGroupEntity(true) { Layer = second };
            owner.AddEntity(compound);
            compound.StoreEntity(new PointClass(new T3DVector(3, 3, 3), second));
            return owner;
        }

        /// <summary>
        /// Writes the owner under the given root name with a description, then rewinds the stream
        /// so a reader starts at its beginning.
        /// </summary>
        private static MemoryStream Save(BaseEntityOwner owner, string rootName)
        {
            var stream = new MemoryStream();
            var writer = new XmlExtendedWriter(stream, Encoding.UTF8);
            writer.XmlRootName = rootName;
            writer.Description = "EVLibrary test project";
            writer.BeginDoc();
            writer.WriteValue("Project", owner);
            writer.EndDoc();
            stream.Position = 0;
            return stream;
        }

        /// <summary>Writes root as a document of its own and reads it back.</summary>
        internal static T ReadBack<T>(object root)
        {
            var stream = new MemoryStream();
            new XmlExtendedWriter(stream, Encoding.UTF8).WriteRoot(root);
            stream.Position = 0;
            var reader = new XmlExtendedReader(stream);
            reader.AddDefaultClasses(null);
            return (T)reader.ReadRoot();
        }

        /// <summary>
        /// Type, handle and layer name identify each entity, followed by its coordinates, polygon
        /// type, text or recursive group contents.
        /// </summary>
        private static string Describe(BaseEntity e)
        {
            string text = e.GetType().Name + " #" + e.Handle + " on " + e.Layer.Name + ":";
            switch (e)
            {
                case PointClass p: return text + Show(p.Coords);
                case PolylineClass pl: return text + pl.PolylineType + " " + string.Join(" / ", pl.CoordsList.Select(Show));
                case TextClass t: return text + Show(t.Coords) + " " + t.Text;
                case BaseGroupEntity g: return text + "[" + string.Join(", ", g.SubEntities.Select(Describe)) + "]";
            }
            return text;
        }

        /// <summary>
        /// Ordering by handle makes the comparison independent of enumeration order, as long as
        /// handles survive the round trip.
        /// </summary>
        private static string[] Describe(BaseEntityOwner owner) =>
            owner.Entities().OrderBy(e => e.Handle).Select(Describe).ToArray();

        /// <summary>
        /// Each layer is summarised by ID, name, group, colour and entity count, and the lines are
        /// sorted so layer order does not matter.
        /// </summary>
        private static string[] DescribeLayers(BaseEntityOwner owner) =>
            ((BaseLayerManager)owner.LayerManager).EnumerateLayers()
                .Select(l => l.ID + " " + l.Name + " in " + l.Group.Name + " " + l.LayerColor.ToArgb() + " " + l.Entities.Count)
                .OrderBy(s => s).ToArray();

        [Fact]
        public void WriteXmlThenReadXml_OfAnOwner_GivesEqualEntitiesAndLayersBack()
        {
            BaseEntityOwner owner = MakeOwner(out _);

            var reader = new XmlExtendedReader(Save(owner, "EVProject"));
            // The reader must register classes and expect the same root name the writer used.
            reader.AddDefaultClasses(owner.CheckAssemblyForLoad);
            reader.XmlRootName = "EVProject";
            reader.BeginDoc();
            var back = (BaseEntityOwner)reader.ReadObjectValue("Project");
            reader.EndDoc();

            Assert.Equal("EVLibrary test project", reader.Description);
            // The test expects six entities from MakeOwner's owner after the read.
            Assert.Equal(6, back.Count);
            Assert.Equal(Describe(owner), Describe(back));
            Assert.Equal(DescribeLayers(owner), DescribeLayers(back));
            // Every read entity must point to the new owner, not the one that was written.
            Assert.All(back.Entities(), e => Assert.Same(back, e.Owner));
            Assert.Equal(owner.LayerManager.DefaultLayer.ID, back.LayerManager.DefaultLayer.ID);
        }

        [Fact]
        public void ReadingADocumentOfAnotherRootName_IsRefused()
        {
            var reader = new XmlExtendedReader(Save(MakeOwner(out _), "EVProject"));
            reader.XmlRootName = "EntityClipStream";

            // The document's root name differs from the expected one, so BeginDoc throws.
            Assert.Throws<XmlException>(() => reader.BeginDoc());
        }

        [Fact]
        public void AReferenceToAnObjectNotInTheDocument_IsNullOnlyWhenAllowed()
        {
            // An entity written on its own refers to an owner that is not in the document.
            BaseEntityOwner owner = MakeOwner(out BaseGroupEntity group);
            var writer = new XmlExtendedWriter(new MemoryStream(), Encoding.UTF8);
            writer.BeginDoc();
            // Without NullMissingReferences, writing the group alone throws because its owner is
            // not in the document.
            Assert.Throws<InvalidOperationException>(() => writer.WriteValue("Entity", group));

            var stream = new MemoryStream();
            writer = new XmlExtendedWriter(stream, Encoding.UTF8);
            // With the flag set, the owner reference is written as null, while the group's
            // sub-entity still comes back intact.
            writer.NullMissingReferences = true;
            writer.WriteRoot(group);
            stream.Position = 0;
            var reader = new XmlExtendedReader(stream);
            reader.AddDefaultClasses(owner.CheckAssemblyForLoad);
            var back = (BaseGroupEntity)reader.ReadRoot();

            Assert.Null(back.Owner);
            Assert.Equal("7.000 8.000 9.000", Show(((PointClass)back.SubEntities[0]).Coords));
        }

        [Fact]
        public void ATypeNotRegisteredWithTheReader_IsRefused()
        {
            var stream = new MemoryStream();
            new XmlExtendedWriter(stream, Encoding.UTF8).WriteRoot(new T3DVector(1, 2, 3));
            stream.Position = 0;
            var reader = new XmlExtendedReader(stream);
            // The predicate rejects every assembly, so the T3DVector type is unknown to the reader
            // and ReadRoot throws.
            reader.AddDefaultClasses(asm => false);

            Assert.Throws<XmlException>(() => reader.ReadRoot());
        }

        #endregion
    }
}
