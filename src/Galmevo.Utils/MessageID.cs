namespace Galmevo.Utils
{
    /// <summary>Help topic ids (the numeric value is the topic id passed to Help.ShowHelp).</summary>
    public enum MessageID
    {
        MID_Edit_Grade_Line = 1
    }
}
