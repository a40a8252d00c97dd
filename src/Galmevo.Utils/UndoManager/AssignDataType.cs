namespace Galmevo.Utils.UndoManager
{
    /// <summary>
    /// Says why IUndoDataObject.AssignData copies one object's data into another: the undo manager
    /// restores with <see cref="Undo"/>, the Clone methods copy with the copy/clone values.
    /// </summary>
    public enum AssignDataType
    {
        Undo,
        Regular,
        Full,
        AssignNew,
        DEEP_CLONE,
        All,
        SimpleAssign,
        Copy,
        Clone,
        FullCopy,
        Normal,
        CloneData,
        adRestore,
        StandardXml,
        ADT_ALLDATA,
        Basic,
        NewObject,
        AllAndID
    }
}
