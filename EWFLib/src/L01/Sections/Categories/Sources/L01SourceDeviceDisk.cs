namespace EWFLib.L01.Sections.Categories.Sources;

internal class L01SourceDeviceDisk : L01SourceDevice
{
    public L01SourceDeviceDisk(string name, string model, string serial, string location, long sizeInBytes)
        : base(name, location, sizeInBytes)
    {
        Model = model;
        Serial = serial;
    }

    public string Model { get; }

    public string Serial { get; }
}
