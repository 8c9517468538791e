/*
 * Tests that pin down how WildcardMatcher.WildCompare matches a whole text against a pattern. In
 * the pattern, '*' stands for any run of characters, including none, and '?' stands for exactly
 * one character. Every other character must match itself. The match covers the whole text, so "a*"
 * rejects "ba" and "ab" rejects "abc". Each TestCase attribute sends one pattern and text pair
 * through the test method and the Match helper, and NUnit compares the returned bool with
 * ExpectedResult.
 */
using Common.Logical;
using NUnit.Framework;

namespace Common.Tests.Logical
{
  /// <summary>
  /// Holds no state, so each case runs on its own and the order of cases does not matter.
  /// </summary>
  [TestFixture]
  public class WildCompareTests
  {
    /// <summary>
    /// Every case goes through this helper, which passes the pattern first and the text second;
    /// swapping the two would change results such as ("", "*") from false to true.
    /// </summary>
    bool Match(string pattern, string text)
    {
      // A '*' inside the text is an ordinary character; only characters in the pattern act as
      // wildcards.
      return WildcardMatcher.WildCompare(pattern, text);
    }

    // Basic cases

    [TestCase("", "", ExpectedResult = true, TestName = "Empty pattern and empty string")]
    [TestCase("", "abc", ExpectedResult = false, TestName = "Empty pattern, non-empty string")]
    [TestCase("*", "", ExpectedResult = true, TestName = "Pattern '*', empty string")]
    [TestCase("", "*", ExpectedResult = false, TestName = "Empty pattern, string is '*' (literal)")]
    [TestCase("?", "", ExpectedResult = false, TestName = "Pattern '?', empty string")]
    [TestCase("?", "a", ExpectedResult = true, TestName = "Pattern '?', single character")]
    [TestCase("abc", "abc", ExpectedResult = true, TestName = "Exact match")]
    [TestCase("abc", "abd", ExpectedResult = false, TestName = "Same length, different last character")]
    [TestCase("abc", "ab", ExpectedResult = false, TestName = "Pattern longer than string")]
    [TestCase("ab", "abc", ExpectedResult = false, TestName = "Pattern shorter than string without '*'")]

    // Cases with '?'

    [TestCase("a?c", "abc", ExpectedResult = true, TestName = "One '?' in the middle, matches")]
    [TestCase("a?c", "adc", ExpectedResult = true, TestName = "One '?' in the middle, different character")]
    [TestCase("a?c", "ac", ExpectedResult = false, TestName = "One '?' in the middle, string too short")]
    [TestCase("?*", "a", ExpectedResult = true, TestName = "'?*' and single character")]
    [TestCase("?*", "", ExpectedResult = false, TestName = "'?*' and empty string")]
    [TestCase("*?", "a", ExpectedResult = true, TestName = "'*?' and single character")]
    [TestCase("*?", "", ExpectedResult = false, TestName = "'*?' and empty string")]

    // Cases with '*'

    [TestCase("a*", "a", ExpectedResult = true, TestName = "Pattern 'a*', string 'a'")]
    [TestCase("a*", "abcd", ExpectedResult = true, TestName = "Pattern 'a*', string starts with 'a'")]
    [TestCase("a*", "ba", ExpectedResult = false, TestName = "Pattern 'a*', string does not start with 'a'")]
    [TestCase("*a", "a", ExpectedResult = true, TestName = "Pattern '*a', string 'a'")]
    [TestCase("*a", "ba", ExpectedResult = true, TestName = "Pattern '*a', string ends with 'a'")]
    [TestCase("*a", "ab", ExpectedResult = false, TestName = "Pattern '*a', string does not end with 'a'")]
    [TestCase("*", "anything", ExpectedResult = true, TestName = "Pattern '*', any non-empty string")]
    [TestCase("*", "", ExpectedResult = true, TestName = "Pattern '*', empty string (repeat)")]
    [TestCase("a*b", "ab", ExpectedResult = true, TestName = "Pattern 'a*b', string 'ab'")]
    [TestCase("a*b", "axxb", ExpectedResult = true, TestName = "Pattern 'a*b', string with insertion")]
    [TestCase("a*b", "abx", ExpectedResult = false, TestName = "Pattern 'a*b', extra character at end")]

    // Mixed cases with '*' and '?'

    [TestCase("*a*b*", "xxaxxbxx", ExpectedResult = true, TestName = "Pattern '*a*b*', complex case")]
    [TestCase("a*?c", "abc", ExpectedResult = true, TestName = "Pattern 'a*?c', '*'=empty, '?'='b'")]
    [TestCase("a*?c", "axxc", ExpectedResult = true, TestName = "Pattern 'a*?c', '*'='x', '?'='x'")]
    [TestCase("a*?c", "ac", ExpectedResult = false, TestName = "Pattern 'a*?c', string too short")]

    // Edge cases

    [TestCase("**a**b", "axxb", ExpectedResult = true, TestName = "Multiple '*' in a row, equivalent to '*a*b'")]
    [TestCase("**", "abc", ExpectedResult = true, TestName = "Only '*' in a row, always matches")]
    [TestCase("**", "", ExpectedResult = true, TestName = "Only '*' in a row, empty string")]
    [TestCase("?*?", "ab", ExpectedResult = true, TestName = "Pattern '?*?', string length 2")]
    [TestCase("?*?", "a", ExpectedResult = false, TestName = "Pattern '?*?', string length 1")]
    [TestCase("*?*?*", "ab", ExpectedResult = true, TestName = "Pattern '*?*?*', string length 2")]
    [TestCase("*?*?*", "a", ExpectedResult = false, TestName = "Pattern '*?*?*', string length 1")]

    // Tests

    public bool WildCompare_VariousCases_ReturnsExpected(string pattern, string text)
    {
      // The attributes above supply the arguments. For example, in "a*?c" against "axxc", 'a'
      // matches 'a', '*' takes one "x", '?' takes the other "x" and 'c' matches 'c', so the result
      // is true.
      return Match(pattern, text);
    }
  }
}
