using ScriptEngine.Attributes;

namespace ScriptEngine;

/// <summary>
///     Script object describing a list of blocks
/// </summary>
public class Block
{
    /// <summary>
    ///     Returns the number of the earliest block in the list
    /// </summary>
    [CommandHelp("Block_CommandHelp_First")]
    public long First()
    {
        // Script authors see these through their help tags; here they always return zero.
        return 0;
    }

    /// <summary>
    ///     Returns the number of the latest block in the list
    /// </summary>
    [CommandHelp("Block_CommandHelp_Last")]
    public long Last()
    {
        return 0;
    }

    /// <summary>
    ///     Returns the amount of blocks returned
    /// </summary>
    [CommandHelp("Block_CommandHelp_Count")]
    public long Count()
    {
        return 0;
    }
}
