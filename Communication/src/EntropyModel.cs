namespace Communication;


public class EntropyModel
{
    public EntropyModel(int intervalNumber, int entropyValue, long sectorsCount, int errors)
    {
        IntervalNumber = intervalNumber;
        Entropy = entropyValue;
        SectorsCount = sectorsCount;
        Errors = errors;
    }

    public int IntervalNumber { get; set; }
    public int Entropy { get; set; }
    public long SectorsCount { get; set; }
    public int Errors { get; set; }
}
