namespace Galmevo.EVLibrary.FileImport3D
{
    /// <summary>
    /// The kind of value an E57 prototype field holds (the element name of the field in the XML section).
    /// </summary>
    internal enum PrototypeType
    {
        Integer,
        ScaledInteger,
        Float,
        String
    }
}
