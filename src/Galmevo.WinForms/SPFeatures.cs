namespace Galmevo.WinForms
{
    /// <summary>
    /// The edition of the program the library runs in; some features show only in some editions.
    /// </summary>
    public static class SPFeatures
    {
        public enum SPVariant
        {
            Perception,
            Galmevo
        }

        public static SPVariant Variant { get; set; } = SPVariant.Galmevo;
    }
}
