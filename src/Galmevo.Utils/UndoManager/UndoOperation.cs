using System.Collections;

namespace Galmevo.Utils.UndoManager
{
    /// <summary>
    /// One recorded change of one object inside a transaction. Edits and deletes keep a snapshot
    /// (Clone) of the object as it was when marked.
    /// </summary>
    public class UndoOperation
    {
        public enum UndoOperationType
        {
            Add,
            Delete,
            Edit,
            New
        }

        private readonly IUndoDataObject _Object;
        private readonly UndoOperationType _Type;
        private object _Before;

        internal UndoOperation(IUndoDataObject obj, UndoOperationType type)
        {
            _Object = obj;
            _Type = type;
            if (type == UndoOperationType.Delete || type == UndoOperationType.Edit)
                _Before = obj.Clone();
        }

        public IUndoDataObject Object => _Object;

        public UndoOperationType OperationType => _Type;

        internal void Undo()
        {
            switch (_Type)
            {
                case UndoOperationType.Add:
                    Remove();
                    break;
                case UndoOperationType.Delete:
                    Restore(_Before);
                    break;
                case UndoOperationType.Edit:
                    Assign(_Before);
                    break;
            }
            // Invalidate is told the operation undone: an entity put back comes back selected,
            // one taken out is deselected.
            _Object.Invalidate(_Type);
        }

        // Takes the object out of the data.
        private void Remove()
        {
            _Object.Unlink();
            IList collection = _Object.Collection;
            if (collection != null && collection.Contains(_Object))
                collection.Remove(_Object);
        }

        // Gives the object the state it had in the data, then puts it back.
        private void Restore(object state)
        {
            _Object.AssignData(state, AssignDataType.Undo);
            IList collection = _Object.Collection;
            if (collection != null && !collection.Contains(_Object))
                collection.Add(_Object);
            _Object.Link();
        }

        // Unlinked around the assignment, since the state may put the object in another place
        // (e.g. an entity on another layer).
        private void Assign(object state)
        {
            _Object.Unlink();
            _Object.AssignData(state, AssignDataType.Undo);
            _Object.Link();
        }
    }
}
