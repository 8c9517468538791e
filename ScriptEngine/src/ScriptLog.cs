using System;

namespace ScriptEngine;

/// <summary>
///     It is a serializable object that holds the result of script execution in SpellCaster3
/// </summary>
[Serializable]
public sealed class ScriptLog // NO ACCESSORS PLEASE
{
    private TorvirixStringList __ResultLog;
    private ScriptResult __Result;
    private string __CurrentExecutedCommand;
    private long __Progress;

    /// <summary>
    ///     Serialization method
    /// </summary>
    public ScriptLog()
    {
        // Starts with an empty list so ResultLog gives an empty array and no null reference on a
        // bare instance.
        __ResultLog = new TorvirixStringList(Array.Empty<string>());
    }

    /// <summary>
    ///     How far along the script executions
    /// </summary>
    public long Progress
    {
        get => __Progress;
    }

    /// <summary>
    ///     An array of strings from the script's execution
    /// </summary>
    public string[] ResultLog
    {
        // Unlike Lines, this does not check __ResultLog for null.
        get => __ResultLog.Values;
    }

    /// <summary>
    ///     The result of the script's execution
    /// </summary>
    public ScriptResult Result
    {
        get => __Result;
    }

    /// <summary>
    ///     Returns the currenly executed command (for debugging)
    /// </summary>
    public string CurrentExecutedCommand
    {
        get => __CurrentExecutedCommand;
    }

    /// <summary>
    ///     Depricated. don't use
    /// </summary>
    public string[] Lines
    {
        get
        {
            if (__ResultLog != null)
                return __ResultLog.Values;

            return Array.Empty<string>();
        }
    }

    /// <summary>
    ///     Convenience function for creating an instance
    /// </summary>
    public static ScriptLog Create(int result, long progress, string[] logLines, string currentCommand)
    {
        // The int is cast to ScriptResult without a range check, so a value outside the enum is
        // kept as it is.
        return new ScriptLog
        {
            __Result = (ScriptResult)result,
            __Progress = progress,
            __ResultLog = new TorvirixStringList(logLines),
            __CurrentExecutedCommand = currentCommand
        };
    }
}
