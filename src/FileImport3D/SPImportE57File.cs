namespace Galmevo.EVLibrary.FileImport3D
{
    /// <summary>
    /// The E57 import: the callbacks E57Reader reports through while it reads a file.
    /// </summary>
    public class SPImportE57File
    {
        public delegate void StatusDelegate(string status);
        public delegate void StatusProgressDelegate(double progress);
        public delegate bool IsCanceledDelegate();
    }
}
