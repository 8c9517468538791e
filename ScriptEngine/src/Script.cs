using System;

namespace ScriptEngine;

/// <summary>
///     Object that holds a namepair de/serializabl object. all child objects must be marked [Serializable]
/// </summary>
[Serializable]
public class Script // NO ACCESSORS PLEASE
{
    private string __Name;
    private string __SourceCode;
    private string __UserCode;

    /// <summary>
    ///     Default constructor, creates a new empty Script object
    /// </summary>
    public Script()
    {
        // Empty strings rather than null, so readers of the properties never get null from a
        // default instance.
        __Name = "";
        __SourceCode = "";
        __UserCode = "";
    }

    /// <summary>
    ///     Constructor, takes the script's name and creates a new Script object with empty source code
    /// </summary>
    public Script(string name)
    {
        // Only the name is needed here; source and user code start empty.
        __Name = name ?? throw new ArgumentNullException(nameof(name));
        __SourceCode = "";
        __UserCode = "";
    }

    /// <summary>
    ///     Constructor, takes the script's name, source and user code
    /// </summary>
    public Script(string name, string sourceCode, string userCode)
    {
        // All three values must be non-null; null throws before any field is set.
        __Name = name ?? throw new ArgumentNullException(nameof(name));
        __SourceCode = sourceCode ?? throw new ArgumentNullException(nameof(sourceCode));
        __UserCode = userCode ?? throw new ArgumentNullException(nameof(userCode));
    }

    /// <summary>
    ///     Returns the script's name
    /// </summary>
    public string Name
    {
        get => __Name;
    }

    /// <summary>
    ///     Returns the script's source code
    /// </summary>
    public string SourceCode
    {
        get => __SourceCode;
    }

    /// <summary>
    ///     Returns or sets the script's user code
    /// </summary>
    public string UserCode
    {
        get => __UserCode;
        // User code is the only field that can change after construction, and this setter does no
        // null check.
        set => __UserCode = value;
    }
}
