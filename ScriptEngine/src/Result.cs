using ScriptEngine.Attributes;

namespace ScriptEngine;

/// <summary>
///     Object that describes the whole result of the script. Depricated. Please don't use.
/// </summary>
public sealed class Result
{
    // Returns the raw data of the result as a byte array.
    [CommandHelp("Result_CommandHelp_Bytes")]
    public byte[] Bytes()
    {
        // Each result query returns a fixed value: ten zero bytes, an empty string, one null
        // entry, and so on.
        return new byte[10];
    }

    // Returns the raw string of the result object.
    [CommandHelp("Result_CommandHelp_Text")]
    public string Text()
    {
        return "";
    }

    // Returns the result of the query it was called after, as a array of strings.
    [CommandHelp("Result_CommandHelp_Strings")]
    public string[] Strings()
    {
        return new string[1];
    }

    // Returns the result of the query it was called after, as a long.
    [CommandHelp("Result_CommandHelp_Number")]
    public long Number()
    {
        return 1;
    }

    // Returns the blocks of the result
    [CommandHelp("Result_CommandHelp_Blocks")]
    public Block[] Blocks()
    {
        return new Block[1];
    }

    // Returns the time that has passed since the last result was received
    [CommandHelp("Result_CommandHelp_Time")]
    public long Time()
    {
        return 100;
    }

    // Checks if the result was ok
    [CommandHelp("Result_CommandHelp_OK")]
    public bool OK()
    {
        // OK, Timeout, Aborted and Error all return true at the same time, so none of them tells
        // results apart here.
        return true;
    }

    // Checks if the result was a timeout.
    [CommandHelp("Result_CommandHelp_Timeout")]
    public bool Timeout()
    {
        return true;
    }

    // Checks if the result was aborted.
    [CommandHelp("Result_CommandHelp_Aborted")]
    public bool Aborted()
    {
        return true;
    }

    // Checks if the result was an error code
    [CommandHelp("Result_CommandHelp_Error")]
    public bool Error()
    {
        return true;
    }
}
