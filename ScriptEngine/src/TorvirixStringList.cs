using System;

namespace ScriptEngine;

/// <summary>
///     serialization class
/// </summary>
public class TorvirixStringList // NO ACCESSORS PLEASE
{
    /// <summary>
    /// __Size holds the length taken in the constructor; the Values getter trims or pads the array
    /// back to it.
    /// </summary>
    private int __Size;
    private int __SymbolCount;
    private string[] __Values;

    /// <summary>
    ///     Takes a new array of strings, and stores it in an internal array
    /// </summary>
    public TorvirixStringList(string[] values)
    {
        if (values == null)
            throw new ArgumentNullException(nameof(values));

        // The caller's array is stored as it is, so later writes to it show up here.
        __Values = values;
        __Size = __Values.Length;
    }

    /// <summary>
    ///     Returns an array of strings contained in the internal array
    /// </summary>
    public string[] Values
    {
        get
        {
            if (__Values == null)
                __Values = Array.Empty<string>();

            // A setter can swap in an array of another length; resize keeps the length fixed at
            // construction.
            if (__Size != __Values.Length)
                Array.Resize(ref __Values, __Size);

            return __Values;
        }
        set => __Values = value;
    }
}
