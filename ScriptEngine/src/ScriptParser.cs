/*
 * Turns a line-oriented script into C# source, checks that source with the Roslyn compiler, and
 * can then rewrite it into Java-style text. ScriptToCScode classifies each trimmed line with the
 * regexes below and builds one output line per script line: facade commands go through
 * ParseCommand, assignments through IdentifyVariable and ParseExpression, and #CS lines are passed
 * through. A declaredVars dictionary, mapping each name to its script type name, is filled and
 * read as the lines are processed in order, so a name's type is known only after its first
 * assignment, apart from #CS declarations and facade fields. ExecuteCsharp then adds explicit byte
 * casts through a Roslyn syntax walk, wraps the code in CS_CODE_CONTAINER, compiles it in memory,
 * and maps the first compiler error back to a script line. Execute feeds that result to CsToJava;
 * per-facade reflection results are cached in static dictionaries.
 */
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.Emit;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Text;

using Common;
using Logger;

using ScriptEngine;
using ScriptEngine.Attributes;
using ScriptEngine.ValidationErrors;

using Syntax = Microsoft.CodeAnalysis.CSharp.Syntax;

using ImmutableExtension = System.Linq.ImmutableArrayExtensions;

namespace ScriptEngine
{
	// This class is a parser for script presentation.
	//
	// Error handling strategy is following:
	//
	// 1) an empty scriptText value throws exception
	// 2) any script text eventually throws exception. It may say that the fault exists in the process of parsing the
	// script or during validation process or when compiling by C# compiler.
	public static class ScriptParser
	{
		#region private
		/// <summary>
		/// Case-insensitive map from script type names to CLR types. StringToType reads it directly
		/// ("long" finds typeof(long)), and TypeToString searches it in reverse, returning the
		/// first key whose type matches (typeof(long) gives "Long").
		/// </summary>
		private static readonly Dictionary<string, Type> __StringToType = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase)
		{
			{ "String", typeof(string) },
			{ "Long", typeof(long) },
			{ "Bool", typeof(bool) },
			{ "Byte", typeof(byte) },
			{ "Result", typeof(ScriptEngine.Result) },
			{ "Block", typeof(Block) },
			{ "Byte[]", typeof(byte[]) },
            { STRING_ARRAY, typeof(string[]) },
			{ BLOCK_ARRAY, typeof(Block[]) }
		};

		/// <summary>
		/// Cache of BuildMethodsList results, keyed by the facade type's FullName; entries are
		/// added once per type and never removed.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<string, MethodInfo>> __MethodsBuffer = new Dictionary<string, Dictionary<string, MethodInfo>>();
		/// <summary>
		/// Cache of BuildFieldsList results, keyed and filled the same way as __MethodsBuffer.
		/// </summary>
		private static readonly Dictionary<string, Dictionary<string, FieldInfo>> __FieldsBuffer = new Dictionary<string, Dictionary<string, FieldInfo>>();
		/// <summary>
		/// Type words looked for on the generated C# line that a compiler error points at, but only
		/// when CreateErrorAndHint produced no error text, so the user is told they used a type
		/// keyword as a name.
		/// </summary>
		private static readonly List<string> __PostCompileLanguageKeywords = new List<string>()
		{
			"bool",
			"Block",
			"byte",
			BYTE_ARRAY,
			"new",
			"long",
			"Result",
			"string",
			"string[]",
			BLOCK_ARRAY,
		};

		/// <summary>
		/// C# and Java keywords that may not appear as a space-delimited word in a converted line;
		/// PreCheckLine tests each output line against this list and throws CommandNameException on
		/// the first hit.
		/// </summary>
		private static readonly List<string> __PreCompileLanguageKeywords = new List<string>()
		{
			"abstract",
			"add",
			"as",
			"ascending",
			"assert",
			"base",
			"boolean",
			"case",
			"catch",
			"char",
			"checked",
			"class",
			"const",
			"decimal",
			"default",
			"delegate",
			"descending",
			"dynamic",
			"enum",
			"equals",
			"event",
			"explicit",
			"extern",
			"extends",
			"final",
			"finally",
			"fixed",
			"float",
			"from",
			"get",
			"global",
			"goto",
			"group",
			"implicit",
			"implements",
			"int",
			"interface",
			"internal",
			"into",
			"is",
			"join",
			"let",
			"lock",
			"native",
			"namespace",
			"null",
			"object",
			"operator",
			"orderby",
			"out",
			"override",
			"package",
			"params",
			"partial",
			"private",
			"protected",
			"public",
			"readonly",
			"ref",
			"remove",
			"return",
			"sbyte",
			"sealed",
			"select",
			"set",
			"short",
			"sizeof",
			"stackalloc",
			"static",
			"strictfp",
			"struct",
			"super",
			"switch",
			"synchronized",
			"this",
			"throw",
			"throws",
			"transient",
			"try",
			"typeof",
			"uint",
			"ulong",
			"unchecked",
			"unsafe",
			"ushort",
			"using",
			"value",
			"var",
			"virtual",
			"void",
			"volatile",
			"where",
			"yield",
		};

		// Synonyms for TRUE values
		private static readonly string[] __TrueBooleanValues = { "yes", "y", "true", "on" };
		// Synonyms for FALSE values
		private static readonly string[] __FalseBooleanValues = { "no", "n", "false", "off" };

		/// <summary>
		/// Upper-cased names of the public instance methods of Result, including inherited ones;
		/// ParseExpression accepts "var.NAME" tokens only when NAME is here or in __BlockMethods.
		/// </summary>
		private static readonly string[] __ResultMethods = typeof(Result).GetMethods(BindingFlags.Public | BindingFlags.Instance).Select(m => (m.Name.ToUpper())).ToArray();
		/// <summary>
		/// Same for Block; GetTypeName also uses it to decide whether to reflect on Block or on
		/// Result.
		/// </summary>
		private static readonly string[] __BlockMethods = typeof(Block).GetMethods(BindingFlags.Public | BindingFlags.Instance).Select(m => (m.Name.ToUpper())).ToArray();

		/// <summary>
		/// Used to split expressions into tokens, to detect expressions, and as stop characters
		/// when scanning identifiers; " in " carries spaces so that identifiers containing "in" are
		/// not split, and the multi-character entries never equal a single character.
		/// </summary>
		private static readonly string[] __ExpressionOperators = { "%", "+", "-", "*", "/", "!", ">", "<", "&", "|", "^", "~", "(", ")", " in ", " IN ", ";", "=" };
		/// <summary>
		/// Operators plus ".", built in the static constructor; only IsExpression uses it, so a
		/// member access such as "blk.Value" counts as an expression.
		/// </summary>
		private static readonly string[] __ExpressionOperatorsWithDot;

		/// <summary>
		/// Matches "name[index] op value", with op taken from OPERATORS_RX: "x += 5" gives var "x"
		/// and value "5"; "data[3] = 7" gives var "data", index "3" and value "7"; "i++" matches
		/// with no value.
		/// </summary>
		private static readonly Regex __IsOperation = new Regex(@"^[\t ]*(?<var>[a-zA-Z_][\w]*)([\[])*(?<index>[\w]*)([\]])*[\t ]*(?:\[[\t ]*\d+[\t ]*\][\t ]*)?(?:" + OPERATORS_RX + @")[\t ]*(?<value>.+)?[\t ]*$", RegexOptions.Compiled);
		/// <summary>
		/// Matches "name = new ..." and captures the rest: "buf = new byte[4]" gives var "buf" and
		/// value "byte[4]".
		/// </summary>
		private static readonly Regex __IsArrayRegex = new Regex(@"^[\t ]*(?<var>[a-zA-Z_]\w*)[\t ]*=[\t ]*new[\t ]+(?<value>.+)[\t ]*$", RegexOptions.Compiled);
		private static readonly Regex __IsLoop = new Regex(@"^[\t ]*(?<loop>(?-i:foreach)|(?-i:for)|(?-i:while))[\t ]*\([\t ]*.*\)[\t ]*", RegexOptions.Compiled);
		/// <summary>
		/// Captures the first two words inside "for (": "for (long i = 0; ...)" gives type "long"
		/// and var "i"; for "for (i = 0; ...)" only type is captured, so no variable is recorded.
		/// </summary>
		private static readonly Regex __IsLoopFor = new Regex(@"^[\t ]*(?<loop>(?-i:for))[\t ]*\([\t ]*(?<type>\w+)[\t ]*(?<var>\w+)?.*\)[\t ]*", RegexOptions.Compiled);
		private static readonly Regex __IsIf = new Regex(@"^[\t ]*(?-i:if)[\t ]*\([\t ]*.*\)[\t ]*", RegexOptions.Compiled);
		/// <summary>
		/// An else line, optionally preceded by "}" and followed by "{".
		/// </summary>
		private static readonly Regex __IsElse = new Regex(@"^[\t ]*}?[\t ]*(?-i:else)[\t ]*{?[\t ]*", RegexOptions.Compiled);
		/// <summary>
		/// A name followed by whitespace-led parameter text: "Send 1 2" gives method "Send" and
		/// parm " 1 2"; "Foo" gives no parm and an empty end; "Foo(1)" gives no parm and end "(1)".
		/// </summary>
		private static readonly Regex __IsMethod = new Regex(@"^[\t ]*(?<method>[a-zA-Z_]\w*)(?<parm>[\t ]+.*)?(?<end>.*)$", RegexOptions.Compiled);
		/// <summary>
		/// A line starting with a brace; ClassifyScriptLine marks it IsBracket and ScriptToCScode
		/// copies it as is.
		/// </summary>
		private static readonly Regex __IsBracket = new Regex(@"^[\t ]*(?<bracket>\{|\})[\t ]*", RegexOptions.Compiled);
		private static readonly Regex __IsComment = new Regex(@"^[\t ]*(?<comment>//.*)$", RegexOptions.Compiled);
		/// <summary>
		/// Splits a #CS line into optional type, variable, assignment operator and code. "#CS
		/// String s = x;" gives type "String ", var "s ", op "= ", code "x;"; the type and var
		/// groups keep trailing blanks, which is why callers Trim them.
		/// </summary>
		private static readonly Regex __IsCScode = new Regex(@"^[\t ]*#CS[\t ]+(?<type>[a-zA-Z_]\w*[\t ]*)?(?<var>[a-zA-Z_]\w*[\t ]*)?(?<op>(?:" + OPERATORS_RX + @")?=[\t ]*)?(?<code>.*)[\t ]*$", RegexOptions.Compiled);
		/// <summary>
		/// Replaced in TransformForLoops to insert the loop variable's type; the inner (?-i:) keeps
		/// the keyword case-sensitive despite the IgnoreCase option.
		/// </summary>
		private static readonly Regex __ForeachRegex = new Regex(@"(?-i:foreach[\t ]*\()", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// As __ForeachRegex for "for (": it needs "for" to be followed by blanks and "(", so it
		/// never matches inside "foreach (".
		/// </summary>
		private static readonly Regex __ForRegex = new Regex(@"(?-i:for[\t ]*\()", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Tokens starting with these keywords are skipped by ParseExpression, so a loop or if
		/// header is not taken for a variable.
		/// </summary>
		private static readonly Regex __WorkflowKeywordsRegex = new Regex("^(?:foreach|for|while|if|else)", RegexOptions.IgnoreCase | RegexOptions.Compiled);
		/// <summary>
		/// Splits a command into whitespace-separated tokens while keeping a double-quoted run,
		/// with quotes not preceded by a backslash, as one token: `Send "a b" 5` gives "Send", "\"a
		/// b\"" and "5"; group 2 holds the text inside the quotes.
		/// </summary>
		private static readonly Regex __MethodParamsRegex = new Regex(@"([^""]\S*|(?<!\\)""(.*?)(?<!\\)"")\s*", RegexOptions.Compiled);
		/// <summary>
		/// An identifier, optionally with a dotted member and up to two parentheses, followed by a
		/// lazily matched [ ... ], such as "arr[i]" or "blk.Data[7]".
		/// </summary>
		private static readonly Regex __ArrayElementRegex = new Regex(@"[a-zA-Z]\w*(?:\.[\.a-zA-Z]+[\(\)]{0,2})?\s*\[.+?\]", RegexOptions.Compiled);
		private static readonly Regex __NewKeywordRegex = new Regex(@"\bnew\b", RegexOptions.Compiled);
		/// <summary>
		/// A right-hand side that is only "new byte[...]" or "new {...}"; used by
		/// CheckByteArrayInit.
		/// </summary>
		private static readonly Regex __ByteArrayInitRegex = new Regex(@"^new\s+(?:byte\s*\[.+\]|{.*})\s*$", RegexOptions.Compiled);
		
		/// <summary>
		/// Longest string literal, in characters between the quotes, that a script assignment may
		/// hold; ScriptToCScode adds 2 to allow for the quotes themselves.
		/// </summary>
		public const int MAX_STRING_LENGHT = 3500;
		private const string BYTE_ARRAY = "byte[]";
		private const string BLOCK_ARRAY = "Block[]";
		private const string STRING_ARRAY = "String[]";
		/// <summary>
		/// When the first script line equals this text, ignoring case, ScriptToCScode returns the
		/// script unchanged as C#.
		/// </summary>
		private const string CLEAN_CSHARP_CODE = "//#def CLEAN_CSHARP_CODE";
		/// <summary>
		/// Used as the parameter name in ArgumentNullException and, in CsToJava, as the text that
		/// replaces every occurrence of the facade type's name.
		/// </summary>
		private const string FACADE_JAVA_OBJECT_NAME = "facade";
		/// <summary>
		/// Wraps usings ({0}) and user code ({1}) in a static method. The placeholders are filled
		/// with string.Replace because the template's literal braces would make string.Format
		/// throw; the user code begins on the second line of the wrapped text.
		/// </summary>
		private const string CS_CODE_CONTAINER = " {0} namespace TestCommandFacade11111111 { public static class TestCommandFacade1111111 { public static void TestCode() {\r\n{1}\r\n} } }\r\n";
		private const int CS_CODE_CONTAINER_ADDITIONAL_LINES = 2;

		/// <summary>
		/// Result of ClassifyScriptLine; the string fields are reused per class. For a #CS line
		/// Value holds the type, Variable the name, Loop the operator and Method the code.
		/// </summary>
		private struct ClassifiedLine
		{
			/// <summary>
			/// Combination of ScriptLineClass flags; see ClassifyScriptLine for which checks OR a
			/// flag in and which replace the whole value.
			/// </summary>
			public ScriptLineClass Class;
			public string Line;
			public string Variable; // variable that is assigned with an expression
			public string Value;	// in fact it's a line from which left expression side was split by operator
			public string Index;	// index of array variable
			public string Loop;		// operator of if/for/foreach/while statements, and an operator of third statement in "for" statement
			public string Method;	// method name if it's present
		}

		/// <summary>
		/// Bit flags so that one line can be, for example, both HasVariable and HasMethod.
		/// ScriptToCScode tests them in a fixed order: IsCScode, then IsArray, then the method,
		/// variable and other cases.
		/// </summary>
		[Flags]
		private enum ScriptLineClass
		{
			HasVariable = 1,
			IsLoop = 2,
			IsIf = 4,
			IsRet = 8,
			IsBracket = 16,
			HasMethod = 32,
			IsMethod = 64,
			IsComment = 128,
			IsElse = 256,
			IsOperation = 512,
			IsCScode = 1024,
			IsArray = 2048,
			/// <summary>
			/// Set for a line that is exactly "break" or "continue", ignoring case; ScriptToCScode
			/// only appends ";".
			/// </summary>
			IsBreakOrContinue = 4096,
			/// <summary>
			/// Set when a method-like name has nothing after it, as in "Foo" or "x = y"; later
			/// steps then require that name to be a declared variable or field.
			/// </summary>
			NoParams = 8192
		}



		/// <summary>
		/// Matches "name [op]= value": "x = 5" and "x += y" both give var and value; the optional
		/// OPERATORS_RX part before "=" covers compound assignments.
		/// </summary>
		public static Regex HasVar { get; } = new Regex(@"^[\t ]*(?<var>[a-zA-Z_]\w*)[\t ]*(?:" + OPERATORS_RX + @")?=[\t ]*(?<value>.+)[\t ]*$", RegexOptions.Compiled);
		/// <summary>
		/// Matches an assignment whose right side starts with a name: "r = Send 1 2" gives method
		/// "Send" and parm " 1 2"; "x = y" gives method "y" with no parm.
		/// </summary>
		public static Regex HasMethod { get; } = new Regex(@"^[\t ]*[a-zA-Z_]\w*[\t ]*(?:" + OPERATORS_RX + @")?=[\t ]*(?<method>[a-zA-Z_]\w*)(?<parm>[\t ]+.*)?(?<end>.*)$", RegexOptions.Compiled);

		static ScriptParser()
		{
			// Static field initializers run before this body, so __ExpressionOperators is already
			// filled when it is copied here.
			List<string> dotWithOperators = new List<string>();
			dotWithOperators.AddRange(__ExpressionOperators);
			dotWithOperators.Add(".");
			__ExpressionOperatorsWithDot = dotWithOperators.ToArray();
		}

		// Before compilation check if user code contains language keywords - throws a CommandNameException
		private static void PreCheckLine(ClassifiedLine line, int lineNumber)
		{
			// Comment lines are never checked for keywords.
			if (line.Class == ScriptLineClass.IsComment)
			{
				return;
			}

			string foundKeyword = FindLanguageKeyword(line.Line, __PreCompileLanguageKeywords);
			if (!string.IsNullOrWhiteSpace(foundKeyword))
			{
				// A keyword after the line's first double quote is taken to be message text and
				// allowed.
				if (IsInStringQuotes(line, foundKeyword))
				{
					// do not check in quotes - code can contain those messages
					return;
				}
				// Column 0 is reported, because only the line is known here.
				throw new CommandNameException(Str.Get("LanguageKeywordUsed", foundKeyword), lineNumber, 0, Str.Get("LanguageKeywordUsed_Hint", foundKeyword), null);
			}
		}

		/// <summary>
		/// Compares only the first double quote with the first occurrence of the keyword: `Log "no
		/// class here"` returns true since the quote comes first; a closing quote is not looked at.
		/// </summary>
		private static bool IsInStringQuotes(ClassifiedLine line, string foundKeyword)
		{
			var quoteOpenIndex = line.Line.IndexOf("\"", StringComparison.Ordinal);
			var keywordIndex= line.Line.IndexOf(foundKeyword, StringComparison.Ordinal);
			return quoteOpenIndex >= 0 && keywordIndex > quoteOpenIndex;
		}

		/// <summary>
		/// Builds the user-facing exception for one compiler diagnostic. When CreateErrorAndHint
		/// returns an empty error, which happens for the cases that set only a hint, the flagged
		/// generated line is searched for a type keyword; if none is found, the compiler's own
		/// message is used and the switch hint is kept. The column is always -1.
		/// </summary>
		private static CSharpCompilerException CreateAdoptedCSharpException(string csCode, Diagnostic compilerError, int lineNumber)
		{
			var fromNumberResult = CreateErrorAndHint(compilerError);
			var primaryError = fromNumberResult.Item1;
			var hint = fromNumberResult.Item2;

			if (string.IsNullOrWhiteSpace(primaryError))
			{
				var foundKeyword = FindPostCompileLanguageKeyword(csCode, lineNumber);
				if (foundKeyword != null)
				{
					primaryError = Str.Get("LanguageKeywordUsed", foundKeyword);
					hint = Str.Get("LanguageKeywordUsed_Hint", foundKeyword);
				}
				else
				{
					primaryError = compilerError.GetMessage();
				}
			}

			return new CSharpCompilerException(primaryError, lineNumber, -1, hint);
		}

		// After compilation analysis found line - possibly check if user code contains language keywords
		private static string FindPostCompileLanguageKeyword(string csCode, int lineNumber)
		{
			string foundLanguageKeyword = null;
			// lineNumber is a 0-based index into these lines of the unwrapped generated code, as
			// computed by ExecuteCsharp.
			var csLines = csCode.Split(new[] { Environment.NewLine }, StringSplitOptions.None);
			if (csLines.Length == 0)
			{
				return null;
			}

			try
			{
				// first rude estimation: check found line
				if (lineNumber >= 0 && lineNumber < csLines.Length)
				{
					foundLanguageKeyword = FindLanguageKeyword(csLines[lineNumber], __PostCompileLanguageKeywords);
				}
			}
			catch (Exception e)
			{
				FileLogger.Write(e);
				foundLanguageKeyword = null;
			}

			return foundLanguageKeyword;
		}

		/// <summary>
        /// Null if not found, keyword if found.
        /// </summary>
        private static string FindLanguageKeyword(string line, List<string> keywords)
		{
			// Returns the first keyword, in list order, that stands as a whole word by spaces: "x
			// = new y" finds "new", while "x=new y" and "subclass" do not, because the word must
			// be surrounded by spaces or sit at the start or end of the line.
			string foundKeyword = null;
			// NOTE: add more cases if want to detect keywords before/in-between brackets, etc.
			// NOTE: we determined that just by checking spaces/starts/ends keyword usages are good enough.
			foreach (string keyword in keywords)
			{
				if (line.Contains(" " + keyword + " ") || line.StartsWith(keyword + " ") || line.EndsWith(" " + keyword))
				{
					foundKeyword = keyword;
					break;
				}
			}

			return foundKeyword;
		}

		/// <summary>
		/// Maps a compiler diagnostic id to a localized (error, hint) pair. Known ids mostly set
		/// only the hint and leave the error empty, which makes the caller look for a misused
		/// keyword; unknown ids set the error to "ID  message" with no hint.
		/// </summary>
		private static Tuple<string, string> CreateErrorAndHint(Diagnostic compilerError)
		{
			const string defaultError = "";
			const string defaultHint = "";

			string primaryError = compilerError.GetMessage();
			string error = defaultError;
			string hint = defaultHint;

			// Ensure to process all magic values, that can occure here: https://msdn.microsoft.com/en-us/library/hh678682.aspx

			switch (compilerError.Id)
			{
				// These two ids share the CS0029 hint text.
				case "CS0031": //    error CS0031: Constant value '18446744073709551613' cannot be converted to a 'decimal'
				case "CS0019": //	error CS0019: Operator '<' cannot be applied to operands of type 'string' and 'long'
					hint = Str.Get("CS_HINT_CS0029");
					break;
				case "CS0266":  //    error CS0266: Cannot implicitly convert type 'long' to 'string'
					hint = Str.Get("CS_HINT_CS0266");
					break;
				case "CS0103":  //	error CS0103: The name 'code2' does not exist in the current context
					hint = Str.Get("CS_HINT_CS0103");
					break;
				case "CS1061":  //	error CS1061: 'Block' does not contain a definition for 'Band' 
					hint = Str.Get("CS_HINT_CS1061");
					break;
				case "CS0136":  //	error CS0136: A local variable named 'blk' cannot be declared in this scope because it would give a different meaning to 'blk'
					hint = Str.Get("CS_HINT_CS0136");
					break;
				case "CS0029":  //  error CS0029: Cannot implicitly convert type 'string' to 'bool'
					hint = Str.Get("CS_HINT_CS0029");
					break;
				case "CS1002":  //  error CS1002: ; expected
					hint = Str.Get("CS_HINT_CS1002");
					break;
				case "CS1026":  //  error CS1026: ) expected
					hint = Str.Get("CS_HINT_CS1026");
					break;
				case "CS1525":  //  error CS1525: Invalid expression term '/'
					// A localized text replaces the compiler's message because the diagnostic's
					// arguments are not extracted here.
					error = Str.Get("CS_ERROR_CS1525");  // NOTE: cannot find a way to get parameters
					hint = Str.Get("CS_HINT_CS1525");
					break;
				case "CS1502": // The best overloaded method match for 'Block.GetWord(byte[], int, int)' has some invalid arguments // error CS1502: The best overloaded method match for 'int.GetMaximum(long, int)' has some invalid arguments
					error = Str.Get("CS_ERROR_CS1502");  // NOTE: cannot find a way to get parameters
					hint = Str.Get("CS_HINT_CS1502");
					break;
				case "CS0128": // error CS0128: A local variable named 'blk' is already defined in this scope
					// Takes the text between the first and last apostrophe of the message: "A
					// local variable named 'blk' is already defined in this scope" gives "blk" for
					// the hint.
					var start = primaryError.IndexOf('\'');
					hint = Str.Get("CS_HINT_CS0128", primaryError.Substring(start + 1, primaryError.LastIndexOf('\'') - start - 1));
					break;

				default:
					// A non-empty error here makes CreateAdoptedCSharpException report it as is,
					// without searching for keywords.
					error = compilerError.Id + "  " + primaryError;
					break;
			}

			return Tuple.Create(error, hint);
		}

		// classifies script line to one of categories. it works in a such way:
		//
		// command_or_methodname(parms) {compare operator, ex. ==} command_or_methodname(parms) // {NOTE: this line contains several markers: variable; method}
		// 
		private static ClassifiedLine ClassifyScriptLine(string scriptLine, Dictionary<string, MethodInfo> methods)
		{
			ClassifiedLine slc = new ClassifiedLine();

			Match res;
			string lowerLine = scriptLine.Trim().ToLower();

			// The returned match is not used; CheckContainsMethod sets Method and the IsMethod,
			// HasMethod and NoParams flags through the ref parameter.
			res = CheckContainsMethod(scriptLine, methods, ref slc);

			// assignment
			res = HasVar.Match(scriptLine);
			if (res.Success && (res.Groups["var"].Success && res.Groups["value"].Success))
			{
				slc.Class |= ScriptLineClass.HasVariable;
				slc.Variable = res.Groups["var"].Value;
				slc.Value = res.Groups["value"].Value;
			}

			// loop
			res = __IsLoop.Match(scriptLine);
			if (res.Success && res.Groups["loop"].Success)
			{
				slc.Class = ScriptLineClass.IsLoop;
				slc.Loop = res.Groups["loop"].Value;
			}

			// For "for (long i = 0; ...)" this records Variable "i" and Value "long", which
			// ScriptToCScode later adds to declaredVars.
			res = __IsLoopFor.Match(scriptLine);
			if (res.Success && res.Groups["loop"].Success)
			{
				slc.Class = ScriptLineClass.IsLoop;
				slc.Loop = res.Groups["loop"].Value;
				if (res.Groups["type"].Success && res.Groups["var"].Success)
				{
					slc.Variable = res.Groups["var"].Value;
					slc.Value = res.Groups["type"].Value;
				}
			}

			// if
			if (__IsIf.IsMatch(scriptLine))
			{
				slc.Class = ScriptLineClass.IsIf;
			}

			// else
			if (__IsElse.IsMatch(scriptLine))
			{
				slc.Class = ScriptLineClass.IsElse;
			}

			// brackets
			if (__IsBracket.IsMatch(scriptLine))
			{
				slc.Class = ScriptLineClass.IsBracket;
			}

			// comment
			if (__IsComment.IsMatch(scriptLine))
			{
				slc.Class = ScriptLineClass.IsComment;
			}

			// operation
			res = __IsOperation.Match(scriptLine);
			if (res.Success)
			{
				slc.Class |= ScriptLineClass.IsOperation;
				if (res.Groups["var"].Success)
				{
					slc.Variable = res.Groups["var"].Value;
				}

				if (res.Groups["value"].Success)
				{
					slc.Value = res.Groups["value"].Value;
				}
				if (res.Groups["index"].Success && !string.IsNullOrWhiteSpace(res.Groups["index"].Value))
				{
					slc.Index = res.Groups["index"].Value;
				}
			}

			//break and continue
			if (lowerLine == "break" || lowerLine == "continue")
			{
				slc.Class |= ScriptLineClass.IsBreakOrContinue;
			}

			// c# code
			res = __IsCScode.Match(scriptLine);
			if (res.Success && res.Groups["code"].Success)
			{
				slc.Class |= ScriptLineClass.IsCScode;
				slc.Value = res.Groups["type"].Value;
				slc.Variable = res.Groups["var"].Value;
				slc.Loop = res.Groups["op"].Value;
				slc.Method = res.Groups["code"].Value;
			}

			// array declaration
			res = __IsArrayRegex.Match(scriptLine);
			if (res.Success && (res.Groups["var"].Success && res.Groups["value"].Success))
			{
				slc.Class |= ScriptLineClass.IsArray;
				slc.Variable = res.Groups["var"].Value;
				slc.Value = res.Groups["value"].Value;
			}

			return slc;
		}

		/// <summary>
		/// Tests the line twice: first as a bare command "Name params", setting IsMethod, then as
		/// "var = Name params", setting HasMethod; when the second matches, its match replaces the
		/// first and is returned. A command with parameters is accepted when the parameter text
		/// contains no OPERATORS_RX operator anywhere or, for the bare form, when the name is a
		/// known method. "x = 5" therefore clears Method, while "Send 1 2" is marked IsMethod even
		/// if Send is unknown, so that ParseCommand reports it.
		/// </summary>
		private static Match CheckContainsMethod(string scriptLine, Dictionary<string, MethodInfo> methods, ref ClassifiedLine res)
		{
			Match match = __IsMethod.Match(scriptLine);
			if (match.Success)
			{
				if (match.Groups["parm"].Success)
				{
					string parm = match.Groups["parm"].Value.TrimStart();
					res.Method = match.Groups["method"].Value;
					// The unanchored pattern finds an operator anywhere in the parameters, so
					// "Send a=b" is a command only if SEND is a known method.
					if (!Regex.IsMatch(parm, "(?:" + OPERATORS_RX + @").*") || methods.ContainsKey(res.Method.ToUpper()))
					{
						res.Class |= ScriptLineClass.IsMethod;
					}
					else
					{
						res.Method = null;
					}
				}
				else
				{
					string last = null;
					if (match.Groups["end"].Success)
					{
						last = match.Groups["end"].Value;
					}
					// A name with nothing after it, such as "Foo", is recorded with NoParams even
					// when no method has that name, so that later steps can check it as a
					// variable.
					if (string.IsNullOrWhiteSpace(last) || last.StartsWith(" "))
					{
						res.Method = match.Groups["method"].Value;
						if (methods.ContainsKey(res.Method.ToUpper()))
						{
							res.Class |= ScriptLineClass.IsMethod;
						}

						res.Class |= ScriptLineClass.NoParams;
					}
				}
			}

			Match hasMethodMatch = HasMethod.Match(scriptLine);
			if (hasMethodMatch.Success)
			{
				match = hasMethodMatch;
				if (match.Groups["parm"].Success)
				{
					string parm = match.Groups["parm"].Value.TrimStart();
					res.Method = match.Groups["method"].Value;
					// The assignment form needs both conditions: no operator in the parameters and
					// a known method, otherwise Method is cleared.
					if (!Regex.IsMatch(parm, "(?:" + OPERATORS_RX + @").*") && methods.ContainsKey(res.Method.ToUpper()))
					{
						res.Class |= ScriptLineClass.HasMethod;
					}
					else
					{
						res.Method = null;
					}
				}
				else
				{
					string last = null;
					if (match.Groups["end"].Success)
					{
						last = match.Groups["end"].Value;
					}
					// For "x = y" this records Method "y" and NoParams; HasMethod is set only if Y
					// is a method, otherwise IdentifyVariable and ScriptToCScode treat y as a
					// variable that must already be declared.
					if (string.IsNullOrWhiteSpace(last) || last.StartsWith(" "))
					{
						res.Method = match.Groups["method"].Value;
						if (methods.ContainsKey(res.Method.ToUpper()))
						{
							res.Class |= ScriptLineClass.HasMethod;
						}

						res.Class |= ScriptLineClass.NoParams;
					}
				}
			}

			return match;
		}

		// Convert user methods to C# methods code

		// Parses a command into a script method with its validated parameter values.
		public static ScriptMethod ParseCommand(string command, Dictionary<string, MethodInfo> methods, List<string> fields, Dictionary<string, string> declaredVars = null)
		{
			if (string.IsNullOrWhiteSpace(command))
			{
				return null;
			}
			if (methods == null)
			{
				throw new ArgumentNullException("methods");
			}
			if (fields == null)
			{
				throw new ArgumentNullException("fields");
			}

			List<string> tokens = new List<string>();
			MatchCollection matches = __MethodParamsRegex.Matches(command.Trim());

			for (int i = 0; i < matches.Count; i++)
			{
				Match m = matches[i];
				if (m.Success)
				{
					tokens.Add(m.Value.Trim());
				}
			}


			// tokens[0] is the command name. Lookup keys are upper-case, matching
			// BuildMethodsList.
			if (!methods.ContainsKey(tokens[0].ToUpper()))
			{
				throw new CommandNameException(string.Format(Str.Get("MethodNotFound_ExceptionMessage"), tokens[0]), 0, 0, Str.Get("MethodNotFound_ExceptionHint"), tokens[0]);
			}

			List<object> ret = new List<object>();
			List<string> names = new List<string>();


			// Find all the _correct_ parameter lists having the same name (for not having to sort).
			int n = 1;
			MethodInfo method = methods[tokens[0].ToUpper()];
			var parameters = method.GetParameters();

			// pc starts at -1 so that the command-name token is not counted: "Send 1 2" gives pc =
			// 2. A run of tokens from one opening with a quote to one closing with a quote counts
			// once, and a "\"\"" token counts as an empty string parameter.
			int pc = -1;
			bool inQuotes = false;
			foreach (string str in from p in tokens select p.Trim())
			{
				if (!inQuotes)
				{
					if ((str == "\"") || (str.StartsWith("\"") && !str.EndsWith("\"")))
					{
						inQuotes = true;
						pc++;
						continue;
					}
				}
				if (inQuotes)
				{
					if ((str == "\"") || (!str.StartsWith("\"") && str.EndsWith("\"")))
					{
						inQuotes = false;
						continue;
					}
				}
				if (!inQuotes && (!string.IsNullOrWhiteSpace(str.Replace('"', ' ')) || (str == "\"\"") || (str.Replace(" ", "") == "\"\"")))
				{
					pc++;
				}
			}


			// Walks the overloads, which are sorted by parameter count, until one takes pc
			// parameters. With Send(long) stored as SEND and Send(long, long) as SEND1, "Send 1 2"
			// moves on to SEND1.
			while (parameters.Length != pc && methods.ContainsKey(tokens[0].ToUpper() + n.ToString()))
			{
				method = methods[tokens[0].ToUpper() + n];
				parameters = method.GetParameters();
				n++;
			}
			// When no overload matched, the last one visited decides whether the error is too many
			// or too few parameters.
			if (parameters.Length < pc)
			{
				throw new ParameterCountException(Str.Get("Parameter_CountMore_ExceptionMessage"), 0, -1, null, tokens[0]); // Too many parameters
			}
			if (parameters.Length > pc)
			{
				throw new ParameterCountException(Str.Get("Parameter_CountLess_ExceptionMessage"), 0, -1, null, tokens[0]); // Not enough parameters
			}

			ScriptCommandAttribute[] attributes = (ScriptCommandAttribute[])System.Attribute.GetCustomAttributes(method, typeof(ScriptCommandAttribute));
			// i walks the tokens and parmNum the parameters; the two differ when a quoted string
			// was split across several tokens.
			for (int i = 1, parmNum = 0; i < tokens.Count; i++)
			{
				object value = null;
				string str = "";

				// Ensure we get the whole string...
				if (tokens[i].StartsWith("\""))
				{
					if (tokens[i].Trim() == "\"")
					{
						str += tokens[i] + " ";
						i++;
					}

					for (; i < tokens.Count && (!tokens[i].EndsWith("\"") || tokens[i].EndsWith("\\\"")); i++)
					{
						str += tokens[i] + " ";
					}
					
					// The tokens ran out before a closing quote, so the value is reported with the
					// last token as marker.
					if (i == tokens.Count)
					{
						throw new ParameterValueException(string.Format(Str.Get("Parameter_ValueWrong_ExceptionMessage"), str), 0, parmNum, string.Format(Str.Get("Parameter_ValueWrong_ExceptionHint"), str), tokens[i - 1]);
					}

					str += tokens[i];
				}
				else if (string.IsNullOrWhiteSpace(tokens[i]))
				{
					str = null;
				}
				else
				{
					str = tokens[i];
				}

				if (str != null)
				{

					// Now check if the value is valid
					try
					{
						// Check for variable names
						string variableName = str;

						// Examples:
						// FuncName( blk.WordValue )  param value will be  -  blk.WordValue
						// Test1( blk.Data[7] )       param value will be  -  blk.Data[7]
						if (variableName.Contains('.'))
						{
							variableName = variableName.Substring(0, variableName.IndexOf('.'));
						}

						// A member access outside quotes, with names of at least two characters on
						// each side, gets "()" appended: "blk.WordValue" becomes
						// "blk.WordValue()".
						if (!str.Contains("\"")
							&& Regex.IsMatch(str, @"[a-zA-Z_]\w+[\t ]*\.[\t ]*[a-zA-Z_]\w+")
							&& !Regex.IsMatch(str, @"[a-zA-Z_]\w+[\t ]*\.[\t ]*[a-zA-Z_]\w+[\t ]*\([\t ]*\)"))
						{
							str += "()";
						}

						// Names of declared variables and fields are passed on as text and are not
						// type-checked here; the compiler checks them later.
						if (declaredVars != null && IsDeclaredVariableOrField(variableName, declaredVars, fields))
						{
							value = str;
						}
						else
						{
							object arg = null;
							try
							{
								// Parameters typed object always receive a quoted string.
								if (parameters[parmNum].ParameterType.FullName == "System.Object" && !str.StartsWith("\""))
								{
									str = $"\"{str}\"";  // Switch answers will go as string value
								}

								// Only constraints naming this parameter are applied;
								// CompareAttribute is handled separately below because it needs
								// two values.
								value = ValidateTypeAndValue(str, parameters[parmNum].ParameterType, attributes.OfType<ScriptCommandAttribute>().Where(a => a is not CompareAttribute).Where(a => a.ParameterName == parameters[parmNum].Name));


								// Check for all compare atributes which have been specified and do not have SecondParameterName field in names list
								foreach (CompareAttribute ca in attributes.OfType<CompareAttribute>().Where(ca => ca.FirstParameterName == parameters[parmNum].Name).Where(ca => names.Contains(ca.SecondParameterName)))
								{
									arg = ret[names.IndexOf(ca.SecondParameterName)];
									ca.Check(value, arg);
								}
								foreach (CompareAttribute ca in attributes.OfType<CompareAttribute>().Where(ca => ca.SecondParameterName == parameters[parmNum].Name).Where(ca => names.Contains(ca.FirstParameterName)))
								{
									arg = ret[names.IndexOf(ca.FirstParameterName)];
									ca.Check(arg, value);
								}
							}
							catch (UnhandledTypeException UTE)
							{
								throw new UnhandledTypeException(UTE.Message, 0, 0, UTE.Hint, str.Trim(new char[] { '(', ')' }));
							}
							catch (ParametersCompareException PCE)
							{
								if (arg != null)
								{
									throw new ParametersCompareException(PCE.Message, 0, 0, PCE.Hint, arg.ToString());
								}
								else
								{
									throw new ParametersCompareException(PCE.Message, 0, 0, PCE.Hint, null);
								}
							}
						}
					}
					catch (ParameterValueException PVE)
					{
						throw new ParameterValueException(PVE.Message, 0, parmNum, PVE.Hint, PVE.Marker);
					}
					catch (ParameterTypeException PTE)
					{
						throw new ParameterTypeException(PTE.Message, 0, parmNum, PTE.Hint, PTE.Marker);
					}

					// A null value is not stored. ValidateTypeAndValue returns null for a Result
					// parameter, so such a parameter passes the count checks below only when it
					// names a declared variable or field.
					if (value != null)
					{
						ret.Add(value);
						names.Add(parameters[parmNum].Name);
					}

					parmNum++;
				}
			}
			// Counts accepted values against the chosen overload once more, after blank tokens and
			// null values were dropped.
			if (ret.Count > parameters.Length)
			{
				throw new ParameterCountException(Str.Get("Parameter_CountMore_ExceptionMessage"), 0, 0, null, tokens[0]); // Too many parameters
			}
			if (ret.Count < parameters.Length)
			{
				throw new ParameterCountException(Str.Get("Parameter_CountLess_ExceptionMessage"), 0, 0, null, tokens[0]); // Not enough parameters
			}

			return new ScriptMethod(method.Name, ret.ToArray(), method.ReturnType.Name);
		}

        /// <summary>
        /// True when the name is a key of declaredVars as written or upper-cased, or when its
        /// upper-case form is in fields. Otherwise, it is true when the name begins with the name
        /// of a declared byte, Block or String array, as in "buf[2]" for a byte[] variable buf.
        /// </summary>
        private static bool IsDeclaredVariableOrField(string varName, Dictionary<string, string> declaredVars, List<string> fields)
        {
            var varUpper = varName.ToUpper();
            if (declaredVars.ContainsKey(varName) 
                || declaredVars.ContainsKey(varUpper)
                || fields.Contains(varName.ToUpperInvariant()))  // user's field
            {
                return true;
            }

            // check if variable is indexer
            foreach (KeyValuePair<string, string> pair in declaredVars)
            {
                var declaredType = pair.Value;
                if (string.Compare(declaredType, BYTE_ARRAY, StringComparison.InvariantCultureIgnoreCase) == 0
                    || string.Compare(declaredType, BLOCK_ARRAY, StringComparison.InvariantCultureIgnoreCase) == 0
                    || string.Compare(declaredType, STRING_ARRAY, StringComparison.InvariantCultureIgnoreCase) == 0
                )
                {
                    if (varName.StartsWith(pair.Key) || varUpper.StartsWith(pair.Key))
                    {
                        return true;
                    }
                }
            }

            return false;
		}

		/// <summary>
		/// Rejects any text containing ',' or '.', then tries a plain number in the current
		/// culture, then "0x" hex, then a trailing L: "0x1F" gives 31, "10L" gives 10, and "1,000"
		/// gives false.
		/// </summary>
		public static bool ParseLong(string originalValue, out long resultValue)
		{
			resultValue = 0;
			if (IsLikeDoubleValue(originalValue)) // NOTE: now don't support parameters like 101,678 or 101.678
			{
				return false;
			}

			string svalue = originalValue;


			// Validate decimal value
			bool sres = long.TryParse(originalValue, NumberStyles.Any, CultureInfo.CurrentCulture, out resultValue);

			if (!sres)
			{
				svalue = originalValue.ToUpperInvariant().Trim();
				// Hex is tried only after the plain parse fails; the text was upper-cased, so "0x"
				// and "0X" both work.
				if (svalue.StartsWith("0X"))
				{
					// only hex string parsing is here
					sres = long.TryParse(svalue.Replace("0X", ""), NumberStyles.HexNumber, CultureInfo.CurrentCulture, out resultValue);
				}
				if (!sres && svalue.EndsWith("L"))
				{
					sres = long.TryParse(svalue.Replace("L", ""), NumberStyles.Any, CultureInfo.CurrentCulture, out resultValue);
				}
			}

			return sres;
		}

		/// <summary>
		/// bool.TryParse handles "true" and "false" in any case; "yes", "y", "on", "no", "n" and
		/// "off" are accepted after lower-casing and trimming, so "Y" gives true.
		/// </summary>
		public static bool ParseBool(string originalValue, out bool resultValue)
		{
			bool res = bool.TryParse(originalValue, out resultValue);
			if (!res)
			{
				var normValue = originalValue.ToLowerInvariant().Trim();
				if (normValue == "yes" || normValue == "y" || normValue == "on")
				{
					res = true;
					resultValue = true;
				}
				else if (normValue == "no" || normValue == "n" || normValue == "off")
				{
					res = true;
					resultValue = false;
				}
			}

			return res;
		}

		/// <summary>
		/// Quotes the value unless it already starts with a quote: abc becomes "abc".
		/// </summary>
		private static string ParseString(string originalValue)
		{
			if (originalValue.StartsWith("\""))
			{
				return originalValue;
			}
			else
			{
				return string.Format("\"{0}\"", originalValue);
			}
		}

		private static bool ValidateObject(string originalValue)
		{
			// Unanchored, so true when the text contains any word character or bracket, or any
			// quoted run: "x" passes, "+" does not.
			return Regex.IsMatch(originalValue, "\\s*[\\w\\[\\]]+\\s*") || Regex.IsMatch(originalValue, "\\s*\"[^\"]*\"\\s*");
		}

		public static bool ValidateByteArray(string originalValue)
		{
			if (originalValue == null)
			{
				return false;
			}

			// True when the text contains an identifier anywhere, such as a variable name; a plain
			// number like "5" fails.
			return Regex.IsMatch(originalValue, @"[a-zA-Z_]\w*");
		}


		/// <summary>
		/// Converts one parameter text for the given CLR type and runs the constraints on it. Int64
		/// gives a long, String a quoted string (possibly transformed by
		/// VerbatimStringLiteralAttribute), Boolean a bool, and object and byte[] the raw text; a
		/// Result parameter is only pattern-checked and gives null. Any other type throws
		/// ParameterTypeException, and so does a value that fails its type's parse.
		/// </summary>
		private static object ValidateTypeAndValue(string originalValue, Type type, IEnumerable<ScriptCommandAttribute> constr)
		{
			object resultValue = null;
			bool result = false;

			switch (type.FullName)
			{
				case "System.Int64":
					long longValue;
					if (ParseLong(originalValue, out longValue))
					{
						result = true;
						foreach (ScriptCommandAttribute constraint in constr)
						{
							constraint.Check<long>(longValue);
						}
						resultValue = longValue;
					}
					break;
				case "System.Object":
					if (ValidateObject(originalValue))
					{
						result = true;
						foreach (ScriptCommandAttribute constraint in constr)
						{
							constraint.Check<string>(originalValue);
						}

						resultValue = originalValue;
					}
					break;
				case "System.String":
					// Any text is accepted as a string, since ParseString only adds quotes.
					result = true;
					var stringValue = ParseString(originalValue);
					foreach (ScriptCommandAttribute constraint in constr)
					{
						constraint.Check<string>(stringValue);
						if (constraint is VerbatimStringLiteralAttribute)
						{
							stringValue = ((VerbatimStringLiteralAttribute)constraint).Transform(stringValue);
						}
					}
					resultValue = stringValue;
					break;
				// Boolean values are not passed to the constraints.
				case "System.Boolean":
					bool boolValue;
					if (ParseBool(originalValue, out boolValue))
					{
						result = true;
						resultValue = boolValue;
					}
					break;
				case "System.Byte[]":
					if (ValidateByteArray(originalValue))
					{
						result = true;
						foreach (ScriptCommandAttribute constraint in constr)
						{
							constraint.Check<string>(originalValue);
						}
						resultValue = originalValue;
					}
					break;
				case "ScriptEngine.Result":
					if (Regex.IsMatch(originalValue, @"[a-zA-Z_]\w*"))
					{
						result = true;
					}
					break;
				default:
					throw new ParameterTypeException(string.Format(Str.Get("Parameter_TypeWrong_ExceptionMessage"), type.FullName), 0, 0, null, originalValue);
			}

			if (!result)
			{
				throw new ParameterTypeException(string.Format(Str.Get("Parameter_ValueWrong_ExceptionMessage"), originalValue), 0, 0, string.Format(Str.Get("Parameter_ValueWrong_ExceptionHint"), originalValue), originalValue);
			}

			return resultValue;
		}

		#endregion

		#region public

		/// <summary>
		/// Returns the facade's public fields keyed by upper-case name, built once per type and
		/// then served from __FieldsBuffer. Fields are sorted by name, and a name that collides
		/// ignoring case gets a numeric suffix, as MODE and MODE1.
		/// </summary>
		public static Dictionary<string, FieldInfo> BuildFieldsList(Type facade)
		{
			Dictionary<string, FieldInfo> fieldsDictionary;
			if (facade == null)
			{
				throw new System.ArgumentNullException(FACADE_JAVA_OBJECT_NAME);
			}
			if (__FieldsBuffer.ContainsKey(facade.FullName))
			{
				fieldsDictionary = __FieldsBuffer[facade.FullName];
			}
			else
			{
				fieldsDictionary = new Dictionary<string, FieldInfo>();
				foreach (FieldInfo fieldInfo in facade.GetFields().OrderBy(m => m.Name).ToList())
				{
					if (!fieldsDictionary.ContainsKey(fieldInfo.Name.ToUpper()))
					{
						fieldsDictionary.Add(fieldInfo.Name.ToUpper(), fieldInfo);
					}
					else
					{
						int i = 1;
						while (fieldsDictionary.ContainsKey(fieldInfo.Name.ToUpper() + i))
						{
							i++;
						}
						fieldsDictionary.Add(fieldInfo.Name.ToUpper() + i, fieldInfo);
					}
				}
				__FieldsBuffer.Add(facade.FullName, fieldsDictionary);
			}
			return fieldsDictionary;
		}

		/// <summary>
		/// Returns the facade's public methods, including inherited and static ones, keyed by
		/// upper-case name. They are sorted by name and then by parameter count, so same-named
		/// overloads are stored from fewest parameters up as NAME, NAME1, NAME2 and so on;
		/// ParseCommand relies on that order to find the overload. Results are cached per type in
		/// __MethodsBuffer.
		/// </summary>
		public static Dictionary<string, MethodInfo> BuildMethodsList(Type facade)
		{
			Dictionary<string, MethodInfo> methodsDictionary;
			if (facade == null)
			{
				throw new ArgumentNullException(FACADE_JAVA_OBJECT_NAME);
			}
			if (__MethodsBuffer.ContainsKey(facade.FullName))
			{
				methodsDictionary = __MethodsBuffer[facade.FullName];
			}
			else
			{
				methodsDictionary = new Dictionary<string, MethodInfo>();
				foreach (MethodInfo methodInfo in facade.GetMethods().OrderBy(m => m.Name).ThenBy(m => m.GetParameters().Length).ToList())
				{
					if (!methodsDictionary.ContainsKey(methodInfo.Name.ToUpper()))
					{
						methodsDictionary.Add(methodInfo.Name.ToUpper(), methodInfo);
					}
					else
					{
						int i = 1;
						while (methodsDictionary.ContainsKey(methodInfo.Name.ToUpper() + i))
						{
							i++;
						}
						methodsDictionary.Add(methodInfo.Name.ToUpper() + i, methodInfo);
					}
				}
				__MethodsBuffer.Add(facade.FullName, methodsDictionary);
			}
			return methodsDictionary;
		}

		/// <summary>
		/// Rewrites the checked C# into Java-style text with ordered regex replacements: type names
		/// become Java ones, foreach becomes for with ':', single-statement bodies get braces, and
		/// == or != against a quoted string becomes an equals call. The facade name is replaced by
		/// plain string replacement, so it also changes inside longer identifiers that contain it.
		/// </summary>
		private static string CsToJava(string csCode, Type facade)
		{
			csCode = csCode.Replace(facade.Name, FACADE_JAVA_OBJECT_NAME);

			string[] replacements = new string[]
				{
					@"(?m:^(?<start>\s*)(?-i:(?:bool)|(?:Boolean))(?<end>\s+))",   "${start}boolean${end}",                 // bool -> boolean (for declaration)
					@"(?m:^(?<start>\s*\(\s*)(?-i:(?:bool)|(?:Boolean))(?<end>\s*\)\s*))",   "${start}boolean${end}",         // (bool) -> (boolean) (for cast)
					@"(?m:^(?<start>\s*)(?-i:object)(?<end>\s+))",                  "${start}Object${end}",                  // object -> Object (for "object" declaration)
					@"(?m:^(?<start>\s*)(?-i:Byte)(?<end>\s+))",                    "${start}byte${end}",                    // Byte -> byte (for declaration)
					@"(?m:^(?<start>\s*)(?-i:Int16)(?<end>\s+))",                   "${start}short${end}",                   // Int16 -> short (for declaration)
					@"(?m:^(?<start>\s*)(?-i:Int32)(?<end>\s+))",                   "${start}int${end}",                     // Int32 -> int (for declaration)
					@"(?m:^(?<start>\s*)(?-i:Int64)(?<end>\s+))",                   "${start}long${end}",                    // Int64 -> long (for declaration)
					@"(?m:^(?<start>\s*)(?-i:string)(?<end>\s+))",                  "${start}String${end}",                  // string -> String (for declaration)
					@"(?m:^(?<start>\s*)(?-i:const)(?<end>\s+))",                   "${start}final${end}",                   // const -> final (for constatnt declaraion)
					@"(?m:^\s*foreach(?<start>\s*\(\s*\w+\s+\w+\s+)(?-i:in)(?<end>\s+[\w\.\(\)]+\s*\)\s*))",   "for${start}:${end}",   // foreach ( xxx x in y ) -> for ( yyy x : yy )
					@"(?m:^(?<start>\s*(?:foreach|if|while|for)\s*\(.*\))(?<end>\s*\w+.*;))", "${start}{${end}}",	// add body brackets
					@"(?m:^(?<start>\s*(?:else))(?<end>\s*\w+.*;))", "${start} {${end}}",	                        // add body brackets
					@"((?m:^(?<start>\s*(?:else\s+if))(?<condition>.*)(?<end>\s*\w+.*;)))", "${start}${condition}{${end}}", // add body brackets
					
					@"\s*\(\s*(?<first>[\""|\w|\.|\(|\)]+)\s*==\s*(?<second>\"".*\"")", "(${first}.equals(${second})",     // expression without body should be replaced using regex
					@"\s*\(\s*(?<first>\"".*\"")\s*==\s*(?<second>[\""|\w|\.|\(|\)]+)", "(${first}.equals(${second})",
					@"\s*\(\s*(?<first>[\""|\w|\.|\(|\)]+)\s*!=\s*(?<second>\"".*\"")", "(!${first}.equals(${second})",
					@"\s*\(\s*(?<first>\"".*\"")\s*!=\s*(?<second>[\""|\w|\.|\(|\)]+)", "(!${first}.equals(${second})"
				};
			// Even entries are patterns and odd entries their replacements; order matters, because
			// for example foreach is turned into for before bodies get their braces.
			for (int i = 0; i < replacements.Length; i += 2)
			{
				csCode = Regex.Replace(csCode, replacements[i], replacements[i + 1]);
			}

			// Element accesses are wrapped last, on the rewritten text.
			return ReplaceArrayElementAccess(csCode);
		}

		// it's required for JavaCompiler C# code. if not to make it simple - compile errors occure - generated C# code do not compile (Can't perform indexing on the result of an invocation)
		private static string ReplaceArrayElementAccess(string javaCode)
		{
			if (!__ArrayElementRegex.IsMatch(javaCode))
			{
				return javaCode;
			}

			var builder = new StringBuilder();
			foreach (string expression in javaCode.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (__ArrayElementRegex.IsMatch(expression))
				{
					var lines = expression.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);
					for (var i = 0; i < lines.Length; i++)
					{
						var line = lines[i];
						var newLine = TryInsertCastElements(line);
						if (i == lines.Length - 1)
						{
							builder.Append(newLine);
						}
						else
						{
							builder.AppendLine(newLine);
						}
					}
				}
				else
				{
					builder.Append(expression);
				}

				if (!string.IsNullOrWhiteSpace(expression))
				{
					builder.Append(';');
				}
			}

			return builder.ToString();
		}

		/// <summary>
		/// Wraps each element access in ScriptHelper.CastArrayElement(...) unless it lies in a
		/// string, contains "new", or starts the line as an assignment target: "x = arr[2];"
		/// becomes "x = ScriptHelper.CastArrayElement(arr[2]);". String.Replace changes every
		/// occurrence of the same text on the line at once.
		/// </summary>
		private static string TryInsertCastElements(string line)
		{
			var result = line;
			if (!string.IsNullOrWhiteSpace(line) && !line.Trim().StartsWith("//"))
			{
				var matches = __ArrayElementRegex.Matches(line);
				for (var index = 0; index < matches.Count; index++)
				{
					var match = matches[index];
					var expr = match.Value;

					if (index > 0 && expr == matches[index - 1].Value)
					{
						// do not update the same element, since it is possible to match regex twice - do not update twice!
						// i.e. "Result.GetWord(1).Band"  -  in the begining there will be only 1 match - "Result.GetWord(1)" and in the end "1)" (1 + closing brace)
						continue;
					}

					if (!IsMatchInString(match, line) && !__NewKeywordRegex.IsMatch(expr) && !line.Trim().StartsWith(expr))
					{
						result = result.Replace(expr, "ScriptHelper.CastArrayElement(" + expr + ")");
					}
				}
			}

			return result;
		}

		/// <summary>
		/// Scans from the start of the line, toggling string mode at each unescaped quote, and
		/// returns the mode at the match's start; a quote at position 0 never starts a string here,
		/// because UpdateStringMode skips index 0.
		/// </summary>
		private static bool IsMatchInString(Match match, string line)
		{
			var isString = false;
			for (int i = 0; i < line.Length; ++i)
			{
				isString = UpdateStringMode(line, i, isString);

				if (i == match.Index)
				{
					return isString;
				}
			}

			return false;
		}

		/// <summary>
		/// Compiles the wrapped code in memory only to collect diagnostics; the emitted bytes are
		/// discarded with the stream. References are System.Runtime, which is looked up beside the
		/// core library or in its Facades folder, the core library itself, the Linq assembly, and
		/// every given assembly.
		/// </summary>
		private static Microsoft.CodeAnalysis.Emit.EmitResult CompileCsCode(string source, string usings, string[] assemblies)
		{
			var syntaxTree = Microsoft.CodeAnalysis.CSharp.CSharpSyntaxTree.ParseText(GetSurroundedCode(source, usings));

			var dotnetLocation = Path.GetDirectoryName(typeof(object).Assembly.Location);
			var systemRuntime = Path.Combine(dotnetLocation, "System.Runtime.dll");
			if (!File.Exists(systemRuntime))
			{
				// Mono keeps it in the Facades folder beside the core library
				systemRuntime = Path.Combine(dotnetLocation, "Facades", "System.Runtime.dll");
			}
			var metadataReferences = new List<MetadataReference>
			{
				// 7.0+ does not provide System.Runtime anymore, but C# scrips require it
				MetadataReference.CreateFromFile(systemRuntime),
				// just to avoid error fast without parsing errors from diagnostics
				MetadataReference.CreateFromFile(typeof(object).Assembly.Location),
				// Needed for Linq usage
				MetadataReference.CreateFromFile(typeof(System.Linq.Enumerable).Assembly.Location)
			};
			foreach (var asmLoc in assemblies)
			{
				metadataReferences.Add(MetadataReference.CreateFromFile(asmLoc));
			}

			var compilation = CSharpCompilation.Create("ScriptingCompilation")
				.WithOptions(
					new CSharpCompilationOptions(OutputKind.DynamicallyLinkedLibrary)
				)
				.AddReferences(metadataReferences.ToArray())
				.AddSyntaxTrees(syntaxTree);

			using (var ms = new MemoryStream())
			{
				return compilation.Emit(ms);
			}
		}

        /// <summary>
        /// Usings placed in the {0} slot of CS_CODE_CONTAINER, including the facade's namespace so
        /// that its type can be named without qualification.
        /// </summary>
        private static string GetDefaultFacadeUsings(Type facade) => "using System; using ScriptEngine; using ScriptEngine.Attributes; using " + facade.Namespace + "; ";

        /// <summary>
        /// Placeholders are replaced in order: {1} with the code first, then {0} with the usings.
        /// </summary>
        private static string GetSurroundedCode(string source, string usings) => CS_CODE_CONTAINER.Replace("{1}", source).Replace("{0}", usings);

		/// <summary>
		/// Compound assignments, shifts, increment and decrement, and plain "="; patterns use it as
		/// "(?:OPERATORS_RX)?=" so that both "=" and "+=" match.
		/// </summary>
		private const string OPERATORS_RX = @"(?:\+=)|(?:-=)|(?:\*=)|(?:/=)|(?:%=)|(?:&=)|(?:\|=)|(?:\^=)|(?:<<)|(?:>>)|(?:\+\+)|(?:\-\-)|(?:=)";

		/// <summary>
		/// Walks the Roslyn syntax tree of the wrapped code. Byte-array declarations are recorded, and
		/// later assignments to them are rewritten with explicit (byte[]) or (byte) casts on the
		/// raw source lines. The AST line numbers are shifted by CS_CODE_CONTAINER_ADDITIONAL_LINES
		/// to index csCodeLines.
		/// </summary>
		private static void AddExplicitCasting(SyntaxNode node, string[] csCodeLines, Dictionary<string, string> declarations = null)
		{
			// One dictionary is shared through the whole recursion, so a byte array declared in an
			// outer block is still known inside nested blocks.
			if (declarations == null)
			{
				declarations = new Dictionary<string, string>();
			}

			foreach (var nodeChild in node.ChildNodes())
			{
				if (nodeChild is Syntax.StatementSyntax)
				{
					// The statement's text on one line, with each run of whitespace as one space,
					// and its 1-based line in the wrapped code.
					var text = Regex.Replace(nodeChild.ToString(), @"\s+", " ");
					var line = nodeChild.GetLocation().GetLineSpan().StartLinePosition.Line + 1;
					if (nodeChild is Syntax.LocalDeclarationStatementSyntax)
					{
						// A declaration like "byte[] buf = new byte[4];" only records buf as a
						// byte array.
						var srchByteArray = Regex.Match(text, @"(?n:^byte\[\] (?<var>\w+) = new byte\[\d+\];)");
						if (srchByteArray.Success && !declarations.ContainsKey(srchByteArray.Groups["var"].Value))
						{
							declarations.Add(srchByteArray.Groups["var"].Value, "byte");
						}
						var srchStaticByteArray = Regex.Match(text, @"(?n:^byte\[\] (?<var>\w+) = new byte\[\] \{(?<digits>[\dxA-Fa-f\t, ]*)\};)");
						if (srchStaticByteArray.Success && !declarations.ContainsKey(srchStaticByteArray.Groups["var"].Value))
						{
							declarations.Add(srchStaticByteArray.Groups["var"].Value, "byte");

							if (srchStaticByteArray.Groups["digits"].Success)
							{
								var digits = srchStaticByteArray.Groups["digits"].Value;
								if (!string.IsNullOrWhiteSpace(digits))
								{
									// "1, 2" becomes "(byte)1,(byte) 2", so int literals in the
									// initializer compile as bytes.
									digits = "(byte)" + digits.Replace(",", ",(byte)");
								}

								// The whole user line is rebuilt from the match; line - 2 turns
								// the wrapped code's 1-based line into an index into csCodeLines.
								csCodeLines[line - CS_CODE_CONTAINER_ADDITIONAL_LINES] = "byte[] " + srchStaticByteArray.Groups["var"].Value + " = new byte[] {" + digits + "};";
							}
						}
					}
					if (nodeChild is Syntax.ExpressionStatementSyntax)
					{
						// Assignments to a recorded byte array get a cast: "buf = other;" gets
						// (byte[]) and "buf[1] = x;" gets (byte).
						var srchAssignment = Regex.Match(text, @"(?n:^(?<var>\w+) (?<item>\[\d+\] )?= (?<expr>.+);)");
						if (srchAssignment.Success && declarations.ContainsKey(srchAssignment.Groups["var"].Value))
						{
							var typeName = declarations[srchAssignment.Groups["var"].Value];

							var lineIndex = line - CS_CODE_CONTAINER_ADDITIONAL_LINES;
							var csLine = csCodeLines[lineIndex];

							// An element assignment casts to the element type byte; a whole-array
							// assignment casts to byte[].
							var arrayIndex = srchAssignment.Groups["item"].Success ? "" : "[]";

							// Both inserts use positions in the unchanged csLine; the ")" lies
							// after the '=', so that position stays valid. "buf[1] = x + 1;"
							// becomes "buf[1] =(byte)( x + 1);".
							csCodeLines[lineIndex] = csLine.Insert(csLine.LastIndexOf(';'), ")").Insert(csLine.IndexOf('=') + 1, "(" + typeName + arrayIndex + ")(");
						}
					}
				}
				// Recursing into every child reaches statements nested in blocks, loops and ifs.
				AddExplicitCasting(nodeChild, csCodeLines, declarations);
			}
		}

		/// <summary>
		/// Parses the wrapped code, lets AddExplicitCasting rewrite the user lines in place, and
		/// rejoins them; every line, including the last, then ends with Environment.NewLine.
		/// </summary>
		private static string GetFixedCsharpCode(string csCode, Type facade)
		{
			var source = GetSurroundedCode(csCode, GetDefaultFacadeUsings(facade));
			
			var sTree = CSharpSyntaxTree.ParseText(source);
			// Split the same way as ScriptToCScode's output so that indexes line up with the
			// syntax tree's lines after subtracting CS_CODE_CONTAINER_ADDITIONAL_LINES.
			var csCodeLines = csCode.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);

			foreach (var node in sTree.GetRoot().ChildNodes())
			{
				AddExplicitCasting(node, csCodeLines);
			}

			var result = new StringBuilder();
			for (var i = 0; i < csCodeLines.Length; i++)
			{
				result.AppendLine(csCodeLines[i]);
			}

			return result.ToString();
		}

		// Converts script text to C# code.
		private static string ScriptToCScode(string scriptText, Type facade)
		{
			if (string.IsNullOrWhiteSpace(scriptText))
			{
				throw new ArgumentException("scriptText");
			}
			if (facade == null)
			{
				throw new ArgumentNullException("facade");
			}

			// Build lookup dictionary
			var methods = ScriptParser.BuildMethodsList(facade);

			// Split the scriptText into lines
			var scriptLines = scriptText.Split(new[] { Environment.NewLine, "\n" }, StringSplitOptions.None);

			if (scriptLines[0].Equals(CLEAN_CSHARP_CODE, StringComparison.InvariantCultureIgnoreCase))
			{
				return scriptText;
			}

			// Maps variable names to script type names. It is filled as lines are read, and
			// ParseExpression adds upper-case keys for loop variables, so a name is known only
			// from its first assignment on.
			var declaredVars = new Dictionary<string, string>();
			var fields = new List<string>();

			// Public static facade fields are known variables from the start, with their script type
			// names (Long, Bool), or the CLR name of a type the script has no name for.
			List<FieldInfo> facadeFields = facade.GetFields().Where(x => x.IsPublic && x.IsStatic).ToList();
			foreach (FieldInfo field in facadeFields)
			{
				fields.Add(field.Name);
				// TypeToString(typeof(long)) gives "Long"; a type with no script name keeps its
				// CLR name.
				declaredVars.Add(field.Name, TypeToString(field.FieldType) ?? field.FieldType.Name);
			}
			// Collected before any line is converted, so a #CS variable of these types is known on
			// every line. Declaring the same name twice this way makes Add throw.
			MatchCollection matches = Regex.Matches(scriptText, @"(?m:^[\t ]*#CS[\t ]+(?<type>(?i:Result|long|double|String|byte\[\]|bool|boolean))[\t ]+(?<var>[a-zA-Z_]\w*))"); // all #CS user asignments in the script, i.e. #CS String fullCode = Var3.WordValue;
			foreach (Match m in matches)
			{
				if (m.Groups["type"].Success && m.Groups["var"].Success)
				{
					declaredVars.Add(m.Groups["var"].Value, m.Groups["type"].Value);
				}
			}

			// Interpret each line
			var res = new StringBuilder();

			for (int n = 0; n < scriptLines.Length; n++)
			{
				// Snapshot of the output so far, used to cut out this line's generated text
				// further down.
				string last = res.ToString();
				// Replace parms
				string l = scriptLines[n];

				// Blank lines are kept so that output lines stay aligned with script lines.
				if (string.IsNullOrWhiteSpace(l))
				{
					res.AppendLine(l);
					continue;
				}

				l = l.Trim();

				ClassifiedLine slc = ClassifyScriptLine(l, methods);

				// Prepare the C# Source
				string cl = PreReplace(l);
				// The line is rebuilt from its #CS parts: "#CS String s = x;" becomes "String s =
				// x;" and records s as String.
				if (slc.Class.HasFlag(ScriptLineClass.IsCScode))
				{
					// A name followed by '.' is a member access, such as a static call on a type,
					// and declares nothing.
					if (!string.IsNullOrWhiteSpace(slc.Value) && slc.Value != facade.Name && !slc.Method.StartsWith("."))
					{
						// With no separate name, the first word is the name: "#CS total = 5;" has
						// type group "total", so it becomes "Result total = 5;" and total is
						// recorded as Result.
						if (string.IsNullOrWhiteSpace(slc.Variable) && !declaredVars.ContainsKey(slc.Value.Trim()))
						{
							slc.Variable = slc.Value;
							slc.Value = "Result ";
						}
						if (!declaredVars.ContainsKey(slc.Variable.Trim()))
						{
							// Control words are not declared; Value is cleared instead, so "#CS if
							// (a) ..." is emitted as "if (a) ...".
							if (!Regex.IsMatch(slc.Variable.Trim(), @"^(?:foreach|for|while|if|else)$"))
							{
								declaredVars.Add(slc.Variable.Trim(), slc.Value.Trim());
							}
							else
							{
								slc.Value = "";
							}
						}
					}
					cl = string.Format("{0}{1}{2}{3}", slc.Value, slc.Variable, slc.Loop, slc.Method);
				}
				else if (slc.Class.HasFlag(ScriptLineClass.IsArray))
				{
					var lineTemplate = "";
					if (Regex.IsMatch(slc.Value, @"byte[\t ]*\[[\t ]*.+[\t ]*\][\t ]*$"))
					{
						lineTemplate = "byte[] {0} = new {1};";
					}
					else if (Regex.IsMatch(slc.Value, @"[\t ]*\{(?:[\t ]*(?:\d+|0x[\da-fA-F]+)[\t ]*,)*(?:[\t ]*(?:\d+|0x[\da-fA-F]+))?[\t ]*\}[\t ]*$"))
					{
						lineTemplate = "byte[] {0} = new byte[] {1};";
					}

					if (!string.IsNullOrEmpty(lineTemplate))
					{
						// A variable declared before is assigned, without the template's "byte[] ".
						cl = string.Format(declaredVars.ContainsKey(slc.Variable) ? lineTemplate.Substring(BYTE_ARRAY.Length + 1) : lineTemplate, slc.Variable, slc.Value);
						if (!declaredVars.ContainsKey(slc.Variable))
						{
							declaredVars.Add(slc.Variable, BYTE_ARRAY);
						}
					}
				}
				else if (!slc.Class.HasFlag(ScriptLineClass.IsBracket) && !slc.Class.HasFlag(ScriptLineClass.IsComment))
				{
					// Every member name after a '.' gets "()" so that facade properties are called
					// as methods.
					cl = InsertRoundBrackets(cl);
					if (slc.Class.HasFlag(ScriptLineClass.IsMethod) || (slc.Class.HasFlag(ScriptLineClass.HasMethod)))
					{
						try
						{
							bool hasVar = false;
							if (slc.Class.HasFlag(ScriptLineClass.HasMethod))
							{
								// For "r = Send 1 2" the "r =" part is removed before
								// ParseCommand; a new variable is recorded as Result and hasVar
								// tells Code to declare it.
								cl = cl.Remove(0, cl.IndexOf('=') + 1);
								if (!declaredVars.ContainsKey(slc.Variable))
								{
									declaredVars.Add(slc.Variable, "Result");
									hasVar = true;
								}
							}
							// The text returned by the ScriptMethod's Code method replaces the
							// line; names are prefixed with the facade type name.
							cl = ParseCommand(cl, methods, fields, declaredVars).Code(facade.Name + ".", fields, hasVar, slc.Variable);
						}
						catch (CommandNameException CNE)
						{
							// Each rethrow adds the script line n and the marker's column in the
							// trimmed line.
							throw new CommandNameException(CNE.Message, n, GetPosition(l, CNE.Marker), CNE.Hint);
						}
						catch (ParameterValueException PVE)
						{
							int pos = GetPosition(l, PVE.Marker);
							// A quoted marker is shifted by one column. If it was not found,
							// GetPosition gives -1, pos becomes 0, and the text without its quotes
							// is searched instead.
							if ((PVE.Marker.StartsWith("\"") && PVE.Marker.EndsWith("\"")))
							{
								pos++;
								if (pos == 0)
								{
									pos = GetPosition(l, PVE.Marker.Substring(1, PVE.Marker.Length - 2));
								}
							}
							throw new ParameterValueException(PVE.Message, n, pos, PVE.Hint);
						}
						catch (ParameterTypeException PTE)
						{
							throw new ParameterTypeException(PTE.Message, n, GetPosition(l, PTE.Marker), PTE.Hint);
						}
						catch (ParameterCountException PCE)
						{
							throw new ParameterCountException(PCE.Message, n, GetPosition(l, PCE.Marker), PCE.Hint);
						}
						catch (UnhandledTypeException UTE)
						{
							throw new UnhandledTypeException(UTE.Message, n, GetPosition(l, UTE.Marker), UTE.Hint);
						}
						catch (ParametersCompareException PCE)
						{
							if (PCE.Marker != null)
							{
								throw new ParametersCompareException(PCE.Message, n, GetPosition(l, PCE.Marker), PCE.Hint);
							}
							else
							{
								throw new ParametersCompareException(PCE.Message, n, -1, PCE.Hint);
							}
						}
					}
					else if (slc.Class.HasFlag(ScriptLineClass.HasVariable))
					{
						string type = "";

						string initializer = cl;
						// IdentifyVariable returns the initializer text and sets type; an
						// expression with undeclared names throws from ParseExpression.
						initializer = IdentifyVariable(facade, slc.Value, initializer, slc, declaredVars, n, scriptLines, fields, ref type);

						if (string.IsNullOrEmpty(type))
						{
							throw new ParameterTypeException(string.Format(Str.Get("Parameter_TypeWrong_ExceptionMessage"), slc.Variable), n, -1, Str.Get("CS_HINT_CS0266") + ":  " + slc.Value, slc.Value);
						}
						// Value still includes its two quotes, so the limit is MAX_STRING_LENGHT +
						// 2.
						if ((type == "String") && (slc.Value.Length > (MAX_STRING_LENGHT + (2 * "\"".Length))))  // "-2" - because string value contain quotes " "
						{
							throw new ParameterValueException(Str.Get("StringDeclartionTooLong_ExceptionMessage", MAX_STRING_LENGHT), n, slc.Variable.Length, "", null);
						}

						// The first assignment declares: "x = 5" becomes "long x = 5L;". A later
						// "x = 7" becomes " x = 7L;".
						if (!declaredVars.ContainsKey(slc.Variable))
						{
							declaredVars.Add(slc.Variable, type);
							cl = type + " " + initializer.Trim() + ";";
						}
						else
						{
							cl = initializer + ";";
						}
					}
					else
					{
						if (slc.Class.HasFlag(ScriptLineClass.IsLoop) && cl.ToUpper().StartsWith("FOR"))
						{
							// TransformForLoops types the loop variable; it may add it to
							// declaredVars.
							cl = TransformForLoops(declaredVars, n, cl);
						}

						foreach (string filed in fields)
						{
							// The field name, in any case, is prefixed with the facade name where it
							// stands as a whole name: not inside another identifier, after a '.' or
							// in a string.
							cl = Regex.Replace(cl, @"(?<![\w.])(?i:" + filed + @")(?!\w)", m => IsMatchInString(m, cl) ? m.Value : facade.Name + "." + filed); // handled 'case insensitive' for user's fields
						}

						if (!slc.Class.HasFlag(ScriptLineClass.IsIf) && !slc.Class.HasFlag(ScriptLineClass.IsElse)) // if condition or else case (they are checked in CS compiler)
						{
							// Loop variables found by __IsLoopFor are recorded with their type
							// word.
							if (slc.Class.HasFlag(ScriptLineClass.IsLoop)) // method without parameters or variable
							{
								if (!string.IsNullOrWhiteSpace(slc.Variable) && !declaredVars.ContainsKey(slc.Variable))
								{
									declaredVars.Add(slc.Variable, slc.Value);
								}
							}
							else if (slc.Class.HasFlag(ScriptLineClass.IsRet))
							{
								cl = cl + ";";
							}
							else if (slc.Class.HasFlag(ScriptLineClass.IsOperation))
							{
								// A lone right-hand name must be declared: for "x += y", y is
								// taken from HasMethod with NoParams, and an undeclared y, looked
								// up with exact case, is reported as a missing method.
								if (slc.Class.HasFlag(ScriptLineClass.NoParams) && Regex.IsMatch(slc.Method, @"^[a-zA-Z_]\w*") && !declaredVars.ContainsKey(slc.Method))
								{
									throw new CommandNameException(string.Format(Str.Get("MethodNotFound_ExceptionMessage"), l), n, l.IndexOf(slc.Method, StringComparison.Ordinal), Str.Get("MethodNotFound_ExceptionHint"));
								}
								cl = cl + ";";
							}
							else if (slc.Class.HasFlag(ScriptLineClass.IsBreakOrContinue))
							{
								cl = cl.Trim() + ";";
							}
							else
							{
								// Anything else is an unknown command; the column is one before
								// the method name, or -1 when there is none.
								var slcMethodIndex = string.IsNullOrWhiteSpace(slc.Method) ? -1 : (l.IndexOf(slc.Method, StringComparison.Ordinal) - 1);
								var hint = DetermineCommandNameExceptionHint(l);
								throw new CommandNameException(string.Format(Str.Get("MethodNotFound_ExceptionMessage"), l), n, slcMethodIndex, hint);
							}
						}
					}
				}

				// Byte casts and int index casts are added to the generated text, whichever branch
				// produced it.
				cl = PostReplace(cl);

				// Append parsed Line
				res.AppendLine(cl);
				// The generated text of this line alone, with its newline, found by removing the
				// earlier output.
				slc.Line = (string.IsNullOrEmpty(last) ? res.ToString() : res.ToString().Replace(last, ""));

				// pre check line for compiler key words
				PreCheckLine(slc, n);
			}

			// Return result
			return res.ToString();
		}

		/// <summary>
		/// True for a space, a bracket, or a single-character operator; the multi-character entries
		/// of __ExpressionOperators never equal one character.
		/// </summary>
		private static bool IsSpaceOrOperatorCharacter(char character)
		{
			if ((character == ' ') || (character == '[') || (character == ']'))
			{
				return true;
			}

			return __ExpressionOperators.Contains(character.ToString());
		}

		/// <summary>
		/// After each '.' outside a string, copies the name up to the next space, bracket or
		/// operator and then appends "()": "x = blk.WordValue + 1" becomes "x = blk.WordValue() +
		/// 1".
		/// </summary>
		private static string InsertRoundBrackets(string line)
		{
			StringBuilder builder = new StringBuilder();

			bool isString = false;
			for (int i = 0; i < line.Length; ++i)
			{
				builder.Append(line[i]);

				isString = UpdateStringMode(line, i, isString);
				if ((line[i] == '.') && (!isString))
				{
					++i;
					for (; (i < line.Length) && !IsSpaceOrOperatorCharacter(line[i]); ++i)
					{
						builder.Append(line[i]);
					}

					builder.Append("()");

					if (i < line.Length)
					{
						builder.Append(line[i]);
					}
				}
			}
			return builder.ToString();
		}

		/// <summary>
		/// Toggles string mode at a double quote unless the previous character is a backslash;
		/// index 0 is never examined, so a quote at the very start of a line does not open a
		/// string.
		/// </summary>
		private static bool UpdateStringMode(string line, int index, bool isString)
		{
		  if ((index > 0) && (line[index - 1] != '\\')) // check previouis char is '\'
		  {
			if (isString && (line[index] == '\u0022'))
			{
			  isString = false;
			}
			else if (!isString && (line[index] == '\u0022'))
			{
			  isString = true;
			}
		  }

		  return isString;
		}

		private static int GetPosition(string scriptLine, string marker)
		{
			var index = scriptLine.IndexOf(marker, StringComparison.Ordinal);
			// -1 when the marker is missing and also when it starts at column 0.
			return index > 0 ? index : -1;
		}

		private static string PostReplace(string line)
		{
			// Byte casting runs before index casting, so the (byte)( ) wrapper is inserted first
			// and then processed for brackets like the rest of the line.
			line = SpecifyByteArrayValues(line);
			line = SpecifyIntArrayIndexes(line);

			return line;
		}

		/// <summary>
		/// The right operand of a shift gets an (int) cast, since C# shift counts must be int and
		/// script numbers are long: "x = y &lt;&lt; 2" becomes "x = y &lt;&lt;(int)  2". Lines
		/// containing a quote are left alone.
		/// </summary>
		private static string PreReplace(string scriptLine)
		{
			var result = scriptLine;
			// NOTE: fixed to support '<<'  or 'var1 = var2 << 2' to be applied only for out of string
			if (!scriptLine.Contains("\""))
			{
				result = scriptLine.Replace(">>", ">>(int) ").Replace("<<", "<<(int) ");
			}
			return result;
		}

		private static string TransformForLoops(Dictionary<string, string> declaredVars, int currentLine, string line)
		{
			// parse a var type from a 'for' line - 'for ( ... )' - ex. long, string, string[]
			var varType = ParseExpression(line, declaredVars, currentLine, true);
			if (string.IsNullOrEmpty(varType))
			{
				return line;
			}

			// we cannot declare array variables the same way here - but we can to take an item type - wich is in each array.. see ParseExpression()
			varType = varType.Replace("[", "").Replace("]", "");

			string result = __ForeachRegex.Replace(line, "foreach (" + varType + " ");
			result = __ForRegex.Replace(result, "for (" + varType + " ");

			return result;
		}

		/// <summary>
		/// When the assignment target contains '[', the whole value is cast to byte: "buf[1] = x +
		/// 1;" becomes "buf[1] = (byte)(x + 1);", with the ';' kept after the cast.
		/// </summary>
		private static string SpecifyByteArrayValues(string line)
		{
			var result = line;

			var match = __IsOperation.Match(line);
			if (match.Success && match.Groups["value"].Success)
			{
				var valueGroup = match.Groups["value"];
				string value = valueGroup.Value.Trim();

				// A value of just ";", as in "i++;", needs no cast.
				if (value == ";")
				{
					return result;
				}

				// A line whose target contains '[' has its whole assigned value cast to byte. This
				// targets assignments to byte-array elements.
				if (line.Substring(0, valueGroup.Index).Contains("["))
				{
					// byte[] band149 = new byte[] { 0x80, 0x3A, 0x30, 0xD8, 0xF3 };
					string expression = value.TrimEnd(';');
					result = line.Substring(0, valueGroup.Index) + "(byte)(" + expression + ")" + value.Substring(expression.Length) + line.Substring(valueGroup.Index + valueGroup.Length);
				}
			}

			return result;
		}

		/// <summary>
		/// Inside each [ ... ] outside a string, drops whitespace and puts (int) before every
		/// operand: "a[i + 1]" becomes "a[(int)i+(int)1]". Only the first character of a
		/// multi-character name triggers the cast.
		/// </summary>
		private static string SpecifyIntArrayIndexes(string line)
		{
			StringBuilder newLine = new StringBuilder();
			bool isString = false;

			for (int i = 0; i < line.Length; ++i)
			{
				newLine.Append(line[i]);

				isString = UpdateStringMode(line, i, isString);
				if ((line[i] == '[') && (!isString))
				{
					// NOTE: here we enter when open bracket is found.
					bool fNeedsTypeSpecification = true;
					// i advances with j, so after the inner loop the outer ++i lands on ']' and
					// copies it.
					for (int j = i + 1; (j < line.Length) && (line[j] != ']'); ++j, ++i)
					{
						string str = line[j].ToString();

						if (!string.IsNullOrWhiteSpace(str))
						{
							if (__ExpressionOperators.Contains(str))
							{
								fNeedsTypeSpecification = true;
							}
							else
							{
								if (fNeedsTypeSpecification)
								{
									newLine.Append("(int)");
								}

								fNeedsTypeSpecification = false;
							}

							newLine.Append(str);
						}
					}
				}
			}

			return newLine.ToString();
		}

		/// <summary>
		/// Works out the initializer and type of "var = value". The type comes from ParseExpression
		/// for expressions; otherwise from a string literal, a boolean synonym, an integer (which
		/// gets an L suffix), an element of a declared array, or a lone declared name. Facade
		/// fields are then prefixed, and string initializers are escaped. The type is returned
		/// through type, and an empty type means the value was not understood.
		/// </summary>
		private static string IdentifyVariable(Type facade, string value, string expr, ClassifiedLine slc, Dictionary<string, string> declaredVars, int currentLine, string[] scriptLines, List<string> fields, ref string type)
		{
			// A trailing comment after ';' is removed: "5; // note" becomes "5".
			if (value.Contains(";"))
			{
				value = value.TrimEnd(';');
				if (value.Contains(";"))
				{
					var strings = value.Split(';');

					if (strings[1].Contains("//")) // check next part is a comment
					{
						value = strings[0];
					}
				}
			}
			
			value = value.TrimEnd();

			// Upper-case copy of declaredVars, for lookups that ignore case.
			var fieldTypes = new Dictionary<string, string>();
			foreach (KeyValuePair<string, string> fvp in declaredVars)
			{
				fieldTypes[fvp.Key.ToUpper()] = fvp.Value.ToUpper();
			}

			if (IsExpression(value))
			{
				type = ParseExpression(value, declaredVars, currentLine);
			}
			if (string.IsNullOrEmpty(type))
			{
				if (IsStringValue(value))
				{
					expr = string.Format(" {0} = {1}", slc.Variable, value);
					type = "String";
				}
				else if (__FalseBooleanValues.Contains(value))
				{
					expr = string.Format(" {0} = false", slc.Variable);
					type = "bool";
				}
				else if (__TrueBooleanValues.Contains(value))
				{
					expr = string.Format(" {0} = true", slc.Variable);
					type = "bool";
				}
				else if (Regex.IsMatch(value, @"^(?:-)?\d+(?:L|l)?") && !IsLikeDoubleValue(value))
				{
					bool needsTypeSpecification = !value.ToUpper().EndsWith("L");
					expr = string.Format(" {0} = {1}{2}", slc.Variable, value, needsTypeSpecification ? "L" : "");
					type = "long";
				}
				else if (value.Contains("["))
				{
					// "b = buf[2]" with buf a byte[] gives BUF, and GetArrayElementTypeName turns
					// byte[] indexed into long.
					string arrayName =
						value.Substring(0, value.IndexOf("[", StringComparison.Ordinal)).ToUpperInvariant();
					if (fieldTypes.ContainsKey(arrayName))
					{
						type = GetArrayElementTypeName(GetCsharpTypeName(fieldTypes[arrayName]), true);							//NOTE: FieldFacadeSlot
					}
				}
				else if (slc.Class.HasFlag(ScriptLineClass.NoParams))
				{
					// "y = count" must name a declared variable or field, matched as written or
					// upper-cased; its recorded type, such as LONG, becomes long.
					bool fieldFound = fieldTypes.ContainsKey(slc.Method.ToUpperInvariant());
					if (Regex.IsMatch(slc.Method, @"^[a-zA-Z_]\w*") && !fieldTypes.ContainsKey(slc.Method) && !fieldFound)
					{
						throw new CommandNameException(string.Format(Str.Get("MethodNotFound_ExceptionMessage"), slc.Method),
							currentLine,
							scriptLines[currentLine].IndexOf(slc.Method, StringComparison.Ordinal),
							Str.Get("MethodNotFound_ExceptionHint"));
					}

					if (fieldFound)
					{
						type = GetCsharpTypeName(fieldTypes[slc.Method.ToUpperInvariant()]);
					}
				}
			}
			foreach (string filed in fields)
			{
				expr = Regex.Replace(expr, @"(?<![\w.])(?i:" + filed + @")(?!\w)", m => IsMatchInString(m, expr) ? m.Value : facade.Name + "." + filed); // replace user's fields
			}

			if (type == "String")
			{
				// Applied to the whole initializer text, such as " s = \"C:\temp\"".
				expr = ToStringLiteral(expr);
			}

			return expr;
		}

		private static bool IsLikeDoubleValue(string value)
		{
			// Any comma or dot counts, so "1.5" and "a.b" both return true.
			return value.Contains(",") || value.Contains(".");
		}

		private static bool IsExpression(string value)
		{
			// More than one piece after splitting on operators and '.' marks an expression: "a +
			// b" and "blk.Value" do, while "-5" splits into just "5" and is not one.
			if (value.Split(__ExpressionOperatorsWithDot, StringSplitOptions.RemoveEmptyEntries).Length > 1)
			{
				return true;
			}

			if (value.StartsWith("~") || value.StartsWith("!") || value.StartsWith("++") || value.StartsWith("--") || value.EndsWith("++") || value.EndsWith("--"))
			{
				return true;
			}

			return false;
		}

		private static bool IsStringValue(string value)
		{
			// A quote at either end is enough.
			return (value.StartsWith("\"") || value.EndsWith("\""));
		}

		public static string FirstCharToUpper(string input)
		{
			if (string.IsNullOrEmpty(input))
			{
				throw new ArgumentException("input");
			}
			// Only the first character changes: "string[]" becomes "String[]". Empty or null input
			// throws.
			return input.First().ToString().ToUpper() + input.Substring(1);
		}

		// NOTE it also recognises expressions
		private static string ParseExpression(string value, Dictionary<string, string> declaredVars, int currentLine, bool ignoreFirstUnknownVariable = false)
		{
			// A single literal with exactly two unescaped quotes is a String; "\"a\" + \"b\"" has
			// four and is split into tokens instead.
			if (value.StartsWith("\"") && value.EndsWith("\""))
			{
				String str = value.Replace("\\\"", "");
				Regex regex = new Regex("\\\"");
				if (regex.Matches(str).Count == 2)
				{
					return "String";
				}
			}

			bool firstUnknown = ignoreFirstUnknownVariable;

			string type = "";
			string[] tokens = value.Split(__ExpressionOperators, StringSplitOptions.RemoveEmptyEntries);

			string newVarName = "";
			Dictionary<string, string> fieldTypes = new Dictionary<string, string>();
			foreach (var fvp in declaredVars)
			{
				fieldTypes[fvp.Key.ToUpper()] = fvp.Value.ToUpper();
			}

			foreach (var token in tokens)
			{
				string parsedType = "";
				string sToken = token.Trim().ToUpper();
				if (!string.IsNullOrEmpty(sToken) && !__WorkflowKeywordsRegex.IsMatch(sToken))
				{
					// arrray index starts with "["
					int index = sToken.IndexOf("[", StringComparison.Ordinal);
					if (index > 0)
					{
						sToken = sToken.Substring(0, index);
					}
					else if (sToken.Contains("]"))
					{
						continue;
					}

					// number
					string numValue = sToken.StartsWith("0X") ? sToken.Substring(2) : sToken;

					long number;
					// Hex tokens are parsed without their 0X prefix; decimal tokens must be plain
					// digits, because NumberStyles.None allows no sign or separators.
					if (!IsLikeDoubleValue(numValue) && long.TryParse(numValue, sToken.StartsWith("0X") ? System.Globalization.NumberStyles.AllowHexSpecifier : System.Globalization.NumberStyles.None, null, out number))
					{
						parsedType = "LONG";
					}

					// string
					else if (IsStringValue(sToken))
					{
						parsedType = "STRING";
					}

					// boolean; a declared variable such as n or on keeps its own type
					else if (!fieldTypes.ContainsKey(sToken) && (__FalseBooleanValues.Contains(sToken.ToLower()) || __TrueBooleanValues.Contains(sToken.ToLower())))
					{
						parsedType = "BOOL";
					}

					// field
					else if (fieldTypes.ContainsKey(sToken))
					{
						parsedType = fieldTypes[sToken];
						if (parsedType.Contains("[]"))
						{
							//NOTE: FieldFacadeSlot
							parsedType = GetArrayElementTypeName(FirstCharToUpper(parsedType.ToLower()), (index > 0)).ToUpper();
						}
					}
					else if (token.Contains("."))
					{
						// block declared variable
						var querry = sToken.Split('.');
						if (querry.Length == 2)
						{
							string varName = querry[0].Trim();
							string methodName = querry[1].Trim();
							if (fieldTypes.ContainsKey(varName) && (__ResultMethods.Contains(methodName) || __BlockMethods.Contains(methodName)))
							{
								//NOTE: FieldFacadeSlot
								parsedType = GetTypeName(FirstCharToUpper(methodName.ToLower()), (index > 0)).ToUpper();
							}
						}
					}

					// ignore if it's the 'first' unknown variable
					if (string.IsNullOrEmpty(parsedType))
					{
						// The first unknown name is remembered and typed later, when the first
						// known token appears.
						if (firstUnknown)
						{
							firstUnknown = false;
							newVarName = sToken;
						}
						else
						{
							var position = value.IndexOf(token, StringComparison.Ordinal);

							var tokenTrimmedStart = token.TrimStart();
							if (tokenTrimmedStart.Length != token.Length)
							{
								position += token.Length - tokenTrimmedStart.Length;
							}
							
							// The column skips the token's leading blanks so that it points at the
							// name itself.
							throw new UnknownVariableException(Str.Get("UnknownVariable_ExceptionMessage", token), currentLine, position, Str.Get("UnknownVariable_Hint", token));
						}
					}
					else if (string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(parsedType))
					{
						// first recognized token's type
						type = parsedType;

						// type this unknown variable
						if (!string.IsNullOrEmpty(newVarName))
						{
							// The remembered new variable gets the first recognized type, both in
							// the local copy and in the caller's declaredVars.
							fieldTypes.Add(newVarName, type);
							declaredVars.Add(newVarName, type);
							newVarName = "";
						}

					}
					// all token's type must match
					else if (!string.IsNullOrEmpty(type) && !string.IsNullOrEmpty(parsedType) && parsedType != type)
					{
						// While the allowance for an unknown name is still unused, one type
						// mismatch is tolerated and uses it up.
						if (firstUnknown)
						{
							firstUnknown = false;
						}
						else
						{
							var position = value.IndexOf(token, StringComparison.Ordinal) + token.Length - token.TrimStart().Length;
							throw new UnknownVariableException(Str.Get("VariableTypeMismatch_ExceptionMessage", token, GetCsharpTypeName(parsedType), GetCsharpTypeName(type)), currentLine, position, Str.Get("VariableTypeMismatch_Hint"));
						}
					}
				}
			}

			// "LONG" gives "long", "STRING" gives "String", and "" stays "".
			return GetCsharpTypeName(type);
		}

		/// <summary>
		/// Lower-cases the name, then restores the capitals of Result, Block and String: "BLOCK[]"
		/// gives "Block[]", "BYTE[]" gives "byte[]" and "BOOL" gives "bool".
		/// </summary>
		private static string GetCsharpTypeName(string result) => result.ToLower().Replace("result", "Result").Replace("block", "Block").Replace("string", "String"); //NOTE: this is static type check (compile time) FieldFacadeSlot


		/// <summary>
		/// Returns the array type itself when it is not indexed and its element type when it is;
		/// byte elements are typed long. Non-array names give "".
		/// </summary>
		private static string GetArrayElementTypeName(string typeName, bool isIndexerUsed)
		{
			if (typeName == "Byte[]" || typeName == BYTE_ARRAY)
			{
				if (!isIndexerUsed)
				{
					return BYTE_ARRAY;
				}
				return "long";  // since variable expression types can't be used - any index in java code are long constants
			}

			if (typeName == STRING_ARRAY || typeName == "string[]")
			{
				if (!isIndexerUsed)
				{
					return STRING_ARRAY;
				}
				return "String";  // since variable expression types can't 
			}

			if (typeName == BLOCK_ARRAY)
			{
				if (!isIndexerUsed)
				{
					return BLOCK_ARRAY;
				}
				return "Block";  // since variable expression types can't be used - any index in java code are long constants
			}

			return "";
		}

		/// <summary>
		/// Reflects on Block when the upper-cased name is a Block method, otherwise on Result, and
		/// maps the return type: long, bool and string map directly, byte[] gives byte[] or long
		/// when indexed, and any other return type gives "", leaving the token unknown for
		/// ParseExpression.
		/// </summary>
		private static string GetTypeName(string methodName, bool isIndexerUsed)
		{
			Type propType = (__BlockMethods.Contains(methodName.ToUpperInvariant()) ? typeof(Block) : typeof(Result)).GetMethod(methodName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase)?.ReturnType;

			if (propType == typeof(long))
			{
				return "long";
			}

			if (propType == typeof(bool))
			{
				return "bool";
			}

			if (propType == typeof(string))
			{
				return "String";
			}

			// The caller's checks make sure the name is a method of Result or Block; it is looked up
			// whatever its case (OK, Number).
			var arrayType = GetArrayElementTypeName(GetCsharpTypeName(propType.Name.ToLower()), isIndexerUsed);

			if (!string.IsNullOrEmpty(arrayType))
			{
				return arrayType;
			}

			return "";
		}

		private static string DetermineCommandNameExceptionHint(string line)
		{
			string hintMessage = "";
			// A line starting with a digit gets a hint about command names not starting with a
			// number.
			if (Regex.IsMatch(line, @"^\d"))
			{
				hintMessage = "MethodNameStartWithNumber_ExceptionHint";
			}
			else // main case
			{
				hintMessage = "MethodNotFound_ExceptionHint";
			}

			return Str.Get(hintMessage);
		}


		/// <summary>
		/// Runs the whole C# pipeline: convert the script, add explicit casts, then compile with
		/// the default usings. With no assemblies given, the facade's assembly and this one are
		/// referenced. Returns the cast-added C# text on success.
		/// </summary>
		public static string ExecuteCsharp(string scriptText, Type facade, string templateFolderPath, params string[] assemblies)
		{
			if (string.IsNullOrWhiteSpace(scriptText))
			{
				throw new ArgumentException("scriptText");
			}
			if (facade == null)
			{
				throw new ArgumentNullException(FACADE_JAVA_OBJECT_NAME);
			}

			string csCode = ScriptToCScode(scriptText, facade);
			string fixedCsCode = GetFixedCsharpCode(csCode, facade); // assigns explicit types to variables

			// compile C# script with roslyn
			assemblies = assemblies?.Length > 0 ? assemblies : new string[] { facade.Assembly.Location, typeof(ScriptParser).Assembly.Location };
			var emitResult = CompileCsCode(fixedCsCode, GetDefaultFacadeUsings(facade), assemblies);

			if (!emitResult.Success)
			{
				var failures = ImmutableExtension.Where(emitResult.Diagnostics, diagnostic => diagnostic.IsWarningAsError || diagnostic.Severity == DiagnosticSeverity.Error);
				foreach (Diagnostic diagnostic in failures)
				{
					var lineSpan = diagnostic.Location.GetLineSpan(); // consists of startLine, startCharacter, endLine, endCharacter
					var startLinePosition = lineSpan.StartLinePosition;
					var errorLine = startLinePosition.Line + 1;
					var errorLineInUserCode = errorLine - CS_CODE_CONTAINER_ADDITIONAL_LINES;
					// Throwing inside the loop means only the first error diagnostic is reported.
					throw CreateAdoptedCSharpException(csCode, diagnostic, errorLineInUserCode);
				}
			}

			return fixedCsCode;
		}

		/// <summary>
		/// Same pipeline as ExecuteCsharp, with its C# result passed through CsToJava.
		/// </summary>
		public static string Execute(string scriptText, Type facade, string templateFolderPath, params string[] assemblies)
		{
			return  CsToJava(
				ExecuteCsharp(scriptText, facade, templateFolderPath, assemblies),
				facade
			);
		}


		/// <summary>
		/// Parses one value for a parameter type outside of a command: a long, a bool, a quoted
		/// string, or the raw text for object and byte[]. Null means the value did not parse or the
		/// type is not one of these.
		/// </summary>
		public static object ParseParameterValue(string value, Type parameterType)
		{
			if (parameterType == typeof(long))
			{
				long val;
				if (ParseLong(value, out val))
				{
					return val;
				}
			}
			else if (parameterType == typeof(object))
			{
				if (ValidateObject(value))
				{
					return value;
				}
				}
			else if (parameterType == typeof(string))
			{
				return ParseString(value);
			}
			else if (parameterType == typeof(bool))
			{
				bool val;
				if (ParseBool(value, out val))
				{
					return val;
				}
			}
			else if (parameterType == typeof(byte[]))
			{
				if (ValidateByteArray(value))
				{
					return value;
				}
			}

			return null;
		}

		/// <summary>
		/// Returns the method name followed by its parameters, with quoted ones given without their
		/// quotes: `Send 5 "a b"` gives ["Send", "5", "a b"]. Returns an empty array when the line
		/// is neither a command nor an assignment from a command.
		/// </summary>
		public static string[] ContainsMethod(string scriptLine, Dictionary<string, MethodInfo> methods)
		{
			ClassifiedLine slc = new ClassifiedLine();
			Match match = CheckContainsMethod(scriptLine, methods, ref slc);
			if (!match.Success)
			{
				return Array.Empty<string>();
			}
			if (!slc.Class.HasFlag(ScriptLineClass.IsMethod) && !slc.Class.HasFlag(ScriptLineClass.HasMethod))
			{
				return Array.Empty<string>();
			}
			var resultArray = new List<string>();

			resultArray.Add(slc.Method);
			if (match.Groups["parm"].Success)
			{
				string parms = match.Groups["parm"].Value.Trim();

				MatchCollection paramMatches = __MethodParamsRegex.Matches(parms);

				for (int i = 0; i < paramMatches.Count; i++)
				{
					if (paramMatches[i].Groups[2].Success)
					{
						resultArray.Add(paramMatches[i].Groups[2].Value);
					}
					else
					{
						resultArray.Add(paramMatches[i].Groups[1].Value);
					}
				}
			}

			return resultArray.ToArray();
		}

		/// <summary>
		/// Doubles every backslash except one directly before a double quote, which stays single:
		/// C:\temp becomes C:\\temp, while \" is kept as \".
		/// </summary>
		public static string ToStringLiteral(string value)
		{
			return value.Aggregate(new StringBuilder(), (builder, c) =>
			{
				if ((c == '\u0022') && (builder.Length > 0) &&
					(builder[builder.Length - 1] == '\\')) // handle \" string values
				{
					builder.Remove(builder.Length - 1, 1).Append('\u0022');
				}
				else if (c == '\\')
				{
					builder.Append("\\\\");
				}
				else
				{
					builder.Append(c);
				}

				return builder;
			}).ToString();
		}

		/// <summary>
		/// Null for a type with no script name, which ScriptToCScode replaces by the CLR name.
		/// </summary>
		public static string TypeToString(Type type)
		{
			return
			(
				from pair in __StringToType
				where (pair.Value == type)
				select pair.Key
			).FirstOrDefault();
		}

		private static Type StringToType(string strType)
		{
			Type result;
			// Case-insensitive, so "long" and "byte[]" find their types; unknown names give null.
			return __StringToType.TryGetValue(strType, out result) ? result : null;
		}

		// Checks if the expression declared is valid. If so - returns the type of the expression, otherwise null.
		public static Type CheckExpression(string value, Dictionary<string, string> declaredVars)
		{
			try
			{
				if (IsExpression(value))
				{
					var type = ParseExpression(value, declaredVars, 0);
					if (string.IsNullOrEmpty(type))
					{
						return null;
					}
					return StringToType(type);
				}
			}
			catch (Exception)
			{
			}

			return null;
		}

		public static bool CheckByteArrayInit(string value)
		{
			// True only for a whole "new byte[...]" or "new {...}" value, surrounding blanks
			// aside.
			return __ByteArrayInitRegex.IsMatch(value);
		}

		#endregion
	}
}
