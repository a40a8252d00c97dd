namespace Galmevo.EVLibrary
{
    /// <summary>Stands for a view object handed out by a GetViewObjectsDelegate.</summary>
    public interface IObjectProxy
    {
    }
}
