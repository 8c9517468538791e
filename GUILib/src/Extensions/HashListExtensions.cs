/*
 * Converts HashList values to localised display strings and back again. The reverse lookup
 * compares the text against the string of every enum value and throws ArgumentException with that
 * text when none matches.
 */
using System;
using Common;
using Common.Hashing.HashStorage.Enums;

namespace GUILib.Extensions;

public static class HashListExtensions
{
    public static string GetString(this HashList type) => type switch
    {
        HashList.Black => Str.Get("HashSetType_Black"),
        HashList.White => Str.Get("HashSetType_White"),
        _ => Str.Get("HashSetType_Unknown")
    };

    public static HashList GetTypeByString(this string text)
    {
        foreach (HashList type in Enum.GetValues(typeof(HashList)))
            if (text == type.GetString())
                return type;
        throw new ArgumentException(text);
    }
}
