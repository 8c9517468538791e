namespace EWFLib.L01.Sections.Categories.Sources;

/// <summary>
/// An image file as a source; its path is its location.
/// </summary>
internal class L01SourceDeviceImageFile : L01SourceDevice
{
    public L01SourceDeviceImageFile(string name, string path, long sizeInBytes)
        : base(name, path, sizeInBytes)
    {
    }
}
