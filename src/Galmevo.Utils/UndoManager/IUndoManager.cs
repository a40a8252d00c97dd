namespace Galmevo.Utils.UndoManager
{
    /// <summary>
    /// Records changes as transactions and undoes them. Transactions nest: only the
    /// outermost commit ends one.
    /// </summary>
    public interface IUndoManager
    {
        void BeginTransaction(string description);

        void CommitTransaction();

        void AbortTransaction();

        /// <summary>Records an object just added to the data.</summary>
        void MarkForAddUndo(IUndoDataObject obj);

        /// <summary>Records an object about to be deleted, before it is unlinked.</summary>
        void MarkForDeleteUndo(IUndoDataObject obj);

        /// <summary>Records an object about to be changed, before the change.</summary>
        void MarkForEditUndo(IUndoDataObject obj);

        void Undo();
    }
}
