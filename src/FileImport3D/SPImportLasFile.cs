namespace Galmevo.EVLibrary.FileImport3D
{
    /// <summary>
    /// The LAS import: the callbacks LASReader reports through while it reads a file.
    /// </summary>
    public class SPImportLasFile
    {
        public delegate void StatusDelegate(string status);
        public delegate void StatusProgressDelegate(double progress);
        public delegate bool IsCanceledDelegate();
    }
}
