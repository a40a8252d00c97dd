using System.Collections;

namespace Galmevo.Utils.UndoManager
{
    /// <summary>
    /// An object whose changes the undo manager records and reverses: it is snapshotted with
    /// Clone, restored with AssignData, and taken out of / put back into the data with
    /// Unlink/Link and its Collection.
    /// </summary>
    public interface IUndoDataObject
    {
        /// <summary>The list that holds the object, or null when Link/Unlink do all the linking.</summary>
        IList Collection { get; }

        void AssignData(object anObj, AssignDataType assignType);

        object Clone();

        /// <summary>Puts the object (back) into the data.</summary>
        void Link();

        /// <summary>Takes the object out of the data.</summary>
        void Unlink();

        /// <summary>Called when the object is marked for an edit, before it changes.</summary>
        void MarkEdit();

        /// <summary>Called after an undo changed the object; uType is the operation undone.</summary>
        void Invalidate(UndoOperation.UndoOperationType uType);

        /// <summary>The cost of keeping a snapshot of the object.</summary>
        int UndoSize();
    }
}
