namespace Galmevo.EVLibrary
{
    /// <summary>
    /// The report data an entity may build for itself (BaseEntity.ReportData); entity types that
    /// report derive from it.
    /// </summary>
    public class BaseReportItem
    {
    }
}
