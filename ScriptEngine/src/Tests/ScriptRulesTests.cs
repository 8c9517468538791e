using System;
using System.Reflection;
using NUnit.Framework;
using ScriptEngine.Attributes;
using ScriptEngine.ValidationErrors;

namespace ScriptEngine.Tests
{
    /// <summary>
    /// Commands for the rule and help tests: one rule attribute each, and the help attributes on
    /// Repeat; Limit and Armed are facade fields.
    /// </summary>
    public class RuleFacade
    {
        public static long Limit = 8;
        public static bool Armed;

        [MaxValue("count", 10L)]
        [MinValue("count", 1L)]
        [CommandHelp("Repeat_CommandHelp")]
        [ResultHelp("Repeat_ResultHelp")]
        [ExampleHelp("Repeat_ExampleHelp")]
        public static Result Repeat(
            [ParameterHelp("Optional", "Repeat_ParameterHelp")]
            [ParameterAdditionalHelp(ParameterAdditionalHelp.ATA_COMMAND_SET, "Repeat_HyperlinkHelp")]
            long count) => null;

        [MaxLength("text", 4)]
        public static Result Say(string text) => null;

        [NotEmptyString("name")]
        public static Result Label(string name) => null;

        [Compare("start", "end", CompareOperations.Less)]
        public static Result Range(long start, long end) => null;

        [AllowedValues("mode", new[] { "fast", "slow" })]
        public static Result Mode(string mode) => null;

        [HexPattern("hex")]
        public static Result Send(string hex) => null;

        [VerbatimStringLiteral("path")]
        public static Result Open(string path) => null;

        [VerbatimStringLiteral("sector")]
        public static Result Seek(long sector) => null;

        public static Result Flag(bool on) => null;
    }

    [TestFixture]
    class ScriptRulesTests
    {
        private static readonly string[] __Assemblies = { typeof(RuleFacade).Assembly.Location, typeof(ScriptParser).Assembly.Location };

        private static string Parse(string script) => ScriptParser.Execute(script, typeof(RuleFacade), null, __Assemblies);

        [Test]
        public void TranslatesToExecutorText()
        {
            var script = "b = yes\ns = \"abc\"\nif (s == \"abc\")\n  Open \"C:\\dir\"\nr = Repeat 2\nif (r.OK)\n  Flag b\nbytes = new {1, 2}\nbytes = bytes";

            var expect = "boolean b = true;\nString s = \"abc\";\nif(s.equals(\"abc\")){\nfacade.Open(\"C:\\\\dir\");}\nResult r = facade.Repeat(2L);\nif (r.OK()){\nfacade.Flag(b);}\n"
                + "byte[] bytes = new byte[] {(byte)1,(byte) 2};\nbytes =(byte[])( bytes);\n\n";
            Assert.AreEqual(expect, Parse(script).Replace("\r\n", "\n"));
            // Without assembly paths the facade's and ScriptEngine's are referenced.
            Assert.AreEqual(expect, ScriptParser.Execute(script, typeof(RuleFacade), null).Replace("\r\n", "\n"));
        }

        [Test]
        public void CastsEachByteOfAMixedList()
        {
            Assert.AreEqual("byte[] b = new byte[] {(byte)0x10,(byte) 200};", Parse("b = new {0x10, 200}").Trim());
        }

        // Literals and declared variables in an expression: a name of hex letters keeps its
        // declared type, a boolean literal is a bool, and a Result method is typed whatever its case.
        // An array element read into a long or String is not cast to byte, and one written takes
        // the whole value cast to byte; a facade field has its script type (long, bool) and is
        // prefixed only where it stands as a name of its own. A #CS call on a type declares
        // nothing, and a second new array for a byte[] is an assignment.
        [TestCase("face = \"abc\"\nb = face + \"d\"", "String b = face + \"d\";")]
        [TestCase("b = true & false", "boolean b = true & false;")]
        [TestCase("r = Repeat 2\nb = r.OK & r.Error", "boolean b = r.OK() & r.Error();")]
        [TestCase("n = 1\nm = 300\nb = new {1, 2}\nn = m + b[0]", "n = m + ScriptHelper.CastArrayElement(b[(int)0]);")]
        [TestCase("r = Repeat 2\ns = \"a\"\ns = r.Strings[0]", "s = ScriptHelper.CastArrayElement(r.Strings()[(int)0]);")]
        [TestCase("b = new {1, 2}\nn = 1\nb[1] = n + 1", "b[(int)1] = (byte)(n + 1);")]
        [TestCase("n = Limit", "long n = facade.Limit;")]
        [TestCase("b = Armed", "boolean b = facade.Armed;")]
        [TestCase("n = 1\nn = n + Limit", "n = n + facade.Limit;")]
        [TestCase("limits = 2\nlimits += Limit", "limits += facade.Limit;")]
        [TestCase("s = \"no limit\"", "String s = \"no limit\";")]
        [TestCase("s = \"no\"\ns += \" limit\"", "s += \" limit\";")]
        [TestCase("#CS Console.WriteLine(\"done\");", "Console.WriteLine(\"done\");")]
        [TestCase("b = new byte[2]\nb = new {3, 4}", "b = new byte[] {3, 4};")]
        [TestCase("b = new {1, 2}\nb = new byte[4]", "b =(byte[])( new byte[(int)4]);")]
        public void TypesExpressions(string script, string lastLine)
        {
            var lines = Parse(script).Replace("\r\n", "\n").Trim().Split('\n');
            Assert.AreEqual(lastLine, lines[lines.Length - 1].Trim());
        }

        // Line and position count from 0 in the trimmed script line; -1 is a name at the line's
        // start. A quoted value's position is its first character inside the quotes.
        [TestCase("Repeat 3\n  Repeat 11", typeof(ParameterValueException), 1, 7)] // MaxValue
        [TestCase("Repeat 0", typeof(ParameterValueException), 0, 7)] // MinValue
        [TestCase("Say \"abcdef\"", typeof(ParameterValueException), 0, 5)] // MaxLength
        [TestCase("Range 5 2", typeof(ParametersCompareException), 0, 6)] // Compare
        [TestCase("Mode medium", typeof(ParameterValueException), 0, 5)] // AllowedValues
        [TestCase("Send \"0xzz\"", typeof(ParameterValueException), 0, 6)] // HexPattern
        [TestCase("Label \"\"", typeof(ParameterValueException), 0, 7)] // NotEmptyString
        [TestCase("Seek 5", typeof(UnhandledTypeException), 0, 5)] // VerbatimStringLiteral on a long
        [TestCase("Repeat 1\nFrob 1", typeof(CommandNameException), 1, -1)]
        [TestCase("Range 1", typeof(ParameterCountException), 0, -1)]
        [TestCase("Repeat yes", typeof(ParameterTypeException), 0, 7)]
        [TestCase("for (i = 0; i < q; i++)\n{\n}", typeof(UnknownVariableException), 0, 16)]
        [TestCase("#CS long x = 1;\nRepeat 2\nFlag x", typeof(CSharpCompilerException), 2, -1)] // compiler error after a #CS line
        [TestCase("n = 5\non = yes\nm = n + on", typeof(UnknownVariableException), 2, 4)] // type mismatch: the word in "n + on"
        public void RefusesWithLineAndPosition(string script, Type exceptionType, int line, int position)
        {
            var ex = Assert.Catch<ScriptValidationException>(() => Parse(script));

            Assert.AreEqual(exceptionType, ex.GetType());
            Assert.AreEqual(line, ex.Line);
            Assert.AreEqual(position, ex.Position);
        }

        /// <summary>
        /// Without WPF (Mono) there is no string table, so each key resolves to itself.
        /// </summary>
        [Test]
        public void HelpAttributesResolveTexts()
        {
            var method = typeof(RuleFacade).GetMethod("Repeat");
            var parameter = method.GetParameters()[0];
            var parameterHelp = parameter.GetCustomAttribute<ParameterHelpAttribute>();
            var additionalHelp = parameter.GetCustomAttribute<ParameterAdditionalHelp>();

            Assert.AreEqual("Repeat_CommandHelp", method.GetCustomAttribute<CommandHelpAttribute>().ToolTip);
            Assert.AreEqual("Repeat_ResultHelp", method.GetCustomAttribute<ResultHelpAttribute>().Help);
            Assert.AreEqual("Repeat_ExampleHelp", method.GetCustomAttribute<ExampleHelpAttribute>().Help);
            Assert.AreEqual("Repeat_ParameterHelp", parameterHelp.Help);
            Assert.IsTrue(parameterHelp.Optional);
            Assert.AreEqual("Repeat_HyperlinkHelp", additionalHelp.HelpDocumentHyperlinkString);
            Assert.IsTrue(additionalHelp.IsAtaCommandSet);
        }
    }
}
