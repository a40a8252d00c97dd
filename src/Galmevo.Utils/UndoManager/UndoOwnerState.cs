namespace Galmevo.Utils.UndoManager
{
    /// <summary>
    /// The owner's own state (e.g. its modified flag) as it was before a transaction;
    /// the owner derives its own class from it.
    /// </summary>
    public class UndoOwnerState
    {
    }

    /// <summary>
    /// The owner of the data an undo manager works on.
    /// </summary>
    public interface IUndoOwnerState
    {
        /// <summary>The owner's state now; kept with each transaction.</summary>
        UndoOwnerState GetSystemState();

        /// <summary>Puts back a state given by GetSystemState, after an undo.</summary>
        void SetSystemState(UndoOwnerState state);

        /// <summary>Called when a transaction ends: wasCommit is true on commit, false on abort.</summary>
        void UpdateUndoState(bool wasCommit);
    }
}
