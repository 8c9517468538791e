namespace Communication;

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;

internal static class Crypter
{
    private static readonly int __PreKey;
    private static readonly ConcurrentDictionary<string, string> __Cache;

    static Crypter()
    {
        __Cache = new ConcurrentDictionary<string, string>();
        __PreKey = 5;
    }

    internal static string Encode(string text)
    {
        if (text == null) throw new ArgumentNullException(nameof(text));
        if (__Cache.TryGetValue(text, out var encrypted)) return encrypted;

        var length = text.Length;
        var buffer = new StringBuilder(text);
        for (var i = 0; i < length; i++)
        {
            buffer[length - i - 1] = (char)(text[i] ^ __PreKey);
        }

        encrypted = buffer.ToString();
        __Cache.TryAdd(text, encrypted);
        return encrypted;
    }

    internal static string Decode(string text)
    {
        return Encode(text);
    }
}
