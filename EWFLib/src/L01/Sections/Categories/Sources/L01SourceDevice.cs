namespace EWFLib.L01.Sections.Categories.Sources;

/// <summary>
/// A source of a logical image, as the sources category records it.
/// </summary>
internal abstract class L01SourceDevice
{
    protected L01SourceDevice(string name, string location, long sizeInBytes)
    {
        Name = name;
        Location = location;
        SizeInBytes = sizeInBytes;
    }

    public string Name { get; }

    public string Location { get; }

    public long SizeInBytes { get; }
}
