using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Galmevo.WinForms;

namespace Galmevo.Utils.UndoManager
{
    /// <summary>
    /// Undo for the data of one owner. Changes are recorded between BeginTransaction and
    /// CommitTransaction: MarkForAddUndo after an object is added, MarkForDeleteUndo and
    /// MarkForEditUndo before it is deleted or changed. Transactions nest, and only the outermost
    /// commit puts a transaction on the undo stack. Undo reverses a transaction's operations from
    /// the last to the first and puts back the owner state it had before.
    /// Marks made outside a transaction are not recorded. Each change of the stacks posts a
    /// NotificationUndoStateChanged.
    /// </summary>
    public class UndoManager : IUndoManager
    {
        /// <summary>
        /// When the kept transactions add up (UndoSize) to more than this, the oldest are dropped
        /// (the last one is always kept).
        /// </summary>
        private const int MaxUndoSize = 100000;

        private class Transaction
        {
            public string Description;
            public UndoOwnerState StateBefore;
            public readonly List<UndoOperation> Operations = new List<UndoOperation>();
            public readonly HashSet<(object, UndoOperation.UndoOperationType)> Marked = new HashSet<(object, UndoOperation.UndoOperationType)>(new MarkComparer());
            public int Size;
        }

        // Marks are told apart by object identity, whatever Equals the objects define.
        private class MarkComparer : IEqualityComparer<(object, UndoOperation.UndoOperationType)>
        {
            public bool Equals((object, UndoOperation.UndoOperationType) x, (object, UndoOperation.UndoOperationType) y)
            {
                return ReferenceEquals(x.Item1, y.Item1) && x.Item2 == y.Item2;
            }

            public int GetHashCode((object, UndoOperation.UndoOperationType) obj)
            {
                return RuntimeHelpers.GetHashCode(obj.Item1) * 31 + (int)obj.Item2;
            }
        }

        private readonly IUndoOwnerState _Owner;
        private readonly LinkedList<Transaction> _UndoStack = new LinkedList<Transaction>();
        private Transaction _Current;
        // Operation count at the start of each open nesting level, so that an inner abort rolls
        // back only its own part.
        private readonly Stack<int> _Levels = new Stack<int>();
        private int _UndoSize;

        public UndoManager(IUndoOwnerState owner)
        {
            _Owner = owner;
        }

        public void BeginTransaction(string description)
        {
            if (_Current == null)
            {
                _Current = new Transaction();
                _Current.Description = description;
                _Current.StateBefore = _Owner.GetSystemState();
            }
            _Levels.Push(_Current.Operations.Count);
        }

        public void CommitTransaction()
        {
            if (_Current == null)
                return;
            _Levels.Pop();
            if (_Levels.Count > 0)
                return;

            Transaction done = _Current;
            _Current = null;
            if (done.Operations.Count == 0)
                return;

            _Owner.UpdateUndoState(true);
            _UndoStack.AddLast(done);
            _UndoSize += done.Size;
            while (_UndoSize > MaxUndoSize && _UndoStack.Count > 1)
            {
                _UndoSize -= _UndoStack.First.Value.Size;
                _UndoStack.RemoveFirst();
            }
            StateChanged();
        }

        /// <summary>
        /// Rolls back the operations marked since the matching BeginTransaction. Aborting the
        /// outermost level discards the transaction and puts back the owner state.
        /// </summary>
        public void AbortTransaction()
        {
            if (_Current == null)
                return;
            int start = _Levels.Pop();
            List<UndoOperation> ops = _Current.Operations;
            for (int i = ops.Count - 1; i >= start; i--)
            {
                ops[i].Undo();
                _Current.Marked.Remove((ops[i].Object, ops[i].OperationType));
                _Current.Size -= ops[i].Object.UndoSize();
                ops.RemoveAt(i);
            }
            if (_Levels.Count > 0)
                return;

            Transaction aborted = _Current;
            _Current = null;
            _Owner.SetSystemState(aborted.StateBefore);
            _Owner.UpdateUndoState(false);
        }

        public void MarkForAddUndo(IUndoDataObject obj)
        {
            Mark(obj, UndoOperation.UndoOperationType.Add);
        }

        public void MarkForDeleteUndo(IUndoDataObject obj)
        {
            Mark(obj, UndoOperation.UndoOperationType.Delete);
        }

        public void MarkForEditUndo(IUndoDataObject obj)
        {
            // Only the first mark of an object in a transaction keeps its state before the change.
            if (Mark(obj, UndoOperation.UndoOperationType.Edit))
                obj.MarkEdit();
        }

        private bool Mark(IUndoDataObject obj, UndoOperation.UndoOperationType type)
        {
            if (_Current == null || obj == null)
                return false;
            if (!_Current.Marked.Add((obj, type)))
                return false;
            _Current.Operations.Add(new UndoOperation(obj, type));
            _Current.Size += obj.UndoSize();
            return true;
        }

        public void Undo()
        {
            CloseOpenTransaction();
            if (_UndoStack.Count == 0)
                return;
            Transaction t = _UndoStack.Last.Value;
            _UndoStack.RemoveLast();
            _UndoSize -= t.Size;

            for (int i = t.Operations.Count - 1; i >= 0; i--)
                t.Operations[i].Undo();
            _Owner.SetSystemState(t.StateBefore);
            StateChanged();
        }

        /// <summary>Forgets all transactions, including an open one (its changes stay).</summary>
        public void Clear()
        {
            _Current = null;
            _Levels.Clear();
            _UndoStack.Clear();
            _UndoSize = 0;
            StateChanged();
        }

        /// <summary>
        /// Checks that every recorded operation still has its object and that the stacks are
        /// consistent; adds a message for each fault and returns false if there is one.
        /// </summary>
        public bool Verify(List<string> messages)
        {
            bool ok = true;
            int size = 0;
            foreach (Transaction t in _UndoStack)
            {
                ok &= VerifyTransaction(t, messages);
                size += t.Size;
            }
            if (size != _UndoSize)
            {
                messages.Add(string.Format("Undo size {0} does not match the kept transactions ({1})", _UndoSize, size));
                ok = false;
            }
            return ok;
        }

        private static bool VerifyTransaction(Transaction t, List<string> messages)
        {
            bool ok = true;
            foreach (UndoOperation op in t.Operations)
            {
                if (op.Object == null)
                {
                    messages.Add(string.Format("Undo transaction '{0}' holds an operation without object", t.Description));
                    ok = false;
                }
            }
            return ok;
        }

        // A transaction left open is committed before an undo, which works on
        // committed transactions only.
        private void CloseOpenTransaction()
        {
            while (_Current != null)
                CommitTransaction();
        }

        private void StateChanged()
        {
            NotificationMgr.PostNotification(new global::Galmevo.EVLibrary.NotificationUndoStateChanged());
        }
    }
}
