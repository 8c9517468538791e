/*
 * Unit tests that feed script text through ScriptParser.Execute with CommandFacade as the command
 * set. Each test either compares the returned C# text with expected code or expects a particular
 * ScriptValidationException subtype. Code is compared after whitespace is collapsed, so only token
 * order and spelling matter. Two tests require only that translation throws nothing.
 */
using System;
using System.Text.RegularExpressions;
using NUnit.Framework;
using ScriptEngine.ValidationErrors;

namespace ScriptEngine.Tests
{
    [TestFixture]
    class TorvirixScriptTests
    {
        /// <summary>
        /// These tests are built into Tests.dll, not into ScriptEngine.dll, so the compile stage is
        /// given both the facade's assembly and ScriptEngine's (the generated code names Result).
        /// </summary>
        private readonly static string[] __Assemblies = { typeof(CommandFacade).Assembly.Location, typeof(ScriptParser).Assembly.Location };

        /// <summary>
        /// Returns the generated C# for the script, resolving commands against CommandFacade with
        /// the current directory and the two assemblies above.
        /// </summary>
        private static string Parse(string script)
        {
            return ScriptParser.Execute(script, typeof(CommandFacade), Environment.CurrentDirectory, __Assemblies);
        }

        private static void CompareCode(string expect, string actual)
        {
            // Each run of whitespace becomes one space and the ends are trimmed. Line breaks and
            // indentation are therefore ignored, but "100 *2" and "100*2" still differ.
            var expectRegularExpression = Regex.Replace(expect, @"\s+", " ").Trim();
            var actualRegularExpression = Regex.Replace(actual, @"\s+", " ").Trim();

            Assert.AreEqual(expectRegularExpression, actualRegularExpression);
        }

        [Test]
        public void CommandNameAndParamsTest()
        {
            // Command names match without regard to case, so READSECTORs and ReAdSECtORs both
            // become facade.ReadSectors. Integer literals gain an L suffix, and property reads
            // such as fff.Number become calls.
            var torvirixScript1 =
                @"
ReadSectors 1 333
 
fff =   ReadNativeMaxAddress

 ReadSectors 44 225
 READSECTORs 0 642
  ReAdSECtORs fff.Number 557 

  ReAdSECtORs  fff.Number 55  
"
;
            // A command line with no assignment becomes a bare facade call, while an assigned one
            // declares a Result variable.
            var csCode1 =
                @"
                facade.ReadSectors(1L, 333L);
 
                Result fff = facade.ReadNativeMaxAddress();

                facade.ReadSectors(44L, 225L);
                facade.ReadSectors(0L, 642L);
                facade.ReadSectors(fff.Number(), 557L);

                facade.ReadSectors(fff.Number(), 55L);
"
;
            // Assigning a number declares a long, and later assignments reuse that variable
            // without a new declaration.
            var torvirixScript2 =
            @"
            res = ReadNativeMaxAddress
            L = 100
            L = res.Number
            L += res.Blocks[2].First
            "
;

            // Indexing a result array casts the index to int and wraps the element with
            // ScriptHelper.CastArrayElement; the long target takes the value uncast.
            var csCode2 =
            @"
                Result res = facade.ReadNativeMaxAddress();
                long L = 100L;
                L = res.Number();
                L += ScriptHelper.CastArrayElement(res.Blocks()[(int)2]).First();"
;

            // Every entry must fail on the command name: names with spaces or underscores, a
            // non-Latin word, a bare number and single punctuation marks.
            var wrongScript =
                new[]
                {
                    @"Read Sector 1",
                    @"ReadS ector 1",
                    @"Read_Sector 3",
                    @"Козаченька 4",
                    @"123123",
                    @"*",
                    @"?",
                    @"/",
                    @"-",
                    @"#",
                    @"$",
                    @"@",
                    @"!"

                };

            // The two scripts are joined into one so that both translate in a single pass, and
            // their expected code is joined the same way.
            var scripts =
                new[]
                {
                    torvirixScript1 + torvirixScript2
                };

            var expectedCode =
                new[]
                {
                    csCode1 + csCode2
                };

            var resultCode = new string[scripts.Length];

            for (int i = 0; i < scripts.Length; i++)
            {
                resultCode[i] = Parse(scripts[i]);
                CompareCode(expectedCode[i], resultCode[i]);
            }

            // If Parse does not throw, Assert.Fail runs and the case fails.
            foreach (var script in wrongScript)
            {
                try
                {
                    Parse(script);
                    Assert.Fail("Expected exception was not thrown.");
                }
                catch(Exception ex) when (ex is not AssertionException)
                {
                    // The catch filter lets Assert.Fail's AssertionException escape, so only
                    // exceptions from Parse are checked for their type.
                    Assert.IsInstanceOf(typeof(CommandNameException), ex);
                }
            }
        }

        [Test]
        public void VarsAndConstraintsTest()
        {
            // Covers yes as true, array creation with the size cast to int, loose spacing around
            // '=', and calls with no arguments, both with and without assignment.
            var torvirixScript1 =
               @"SwitchSmart yes
                bytes = new byte[512]
                WriteDCO bytes
                a1   =    ReAdSecTors 10    1024
                PowerOff
                a2= PowerOn 
                a3 =ReadNativeMaxAddress"
;
            var csCode1 =
                @"
                facade.SwitchSmart(true);
                byte[] bytes = new byte[(int)512];
                facade.WriteDCO(bytes);
                Result a1 = facade.ReadSectors(10L, 1024L);
                facade.PowerOff();
                Result a2 = facade.PowerOn();
                Result a3 = facade.ReadNativeMaxAddress();
                "
;
            // a1 is assigned twice but declared only at its first assignment. An expression such
            // as 100 *2 is copied as written without L suffixes, and variables pass to commands
            // unchanged.
            var torvirixScript2 = @"a1 = ReAdSecTors 10 1023
                bytes = new byte[1512]
                a1 =WriteSectors 1 2  bytes 
                a2=ReadNativeMaxAddress
                ReaDSecTors         a1.Number   a2.Number
                a3=10000
                a4 = 100 *2 
                a5= readsectors a3 a4";

            var csCode2 =
                @"
                Result a1 = facade.ReadSectors(10L, 1023L);
                byte[] bytes = new byte[(int)1512];
                a1 = facade.WriteSectors(1L, 2L, bytes);
                Result a2 = facade.ReadNativeMaxAddress();
                facade.ReadSectors(a1.Number(), a2.Number());
                long a3 = 10000L;
                long a4 = 100 *2;
                Result a5 = facade.ReadSectors(a3, a4);
                "
            ;

            var scripts =
                new[]
                {
                    torvirixScript1,
                    torvirixScript2
                };

            var expectedCode =
                new[]
                {
                    csCode1,
                    csCode2
                };

            var resultCode = new string[scripts.Length];

            for (int i = 0; i < scripts.Length; i++)
            {
                resultCode[i] = Parse(scripts[i]);
                CompareCode(expectedCode[i], resultCode[i]);
            }
        }

        [Test]
        public void LoopsAndConditionsTest()
        {
            // An else with no braces gains them in the output, and a condition in parentheses is
            // copied as written.
            var torvirixScript1 =
                @"a = 1000
                    b = 100
                  
                    if(a>=b)
                    {
                        PowerOff
                        PowerOn
                        ReadNativeMaxAddress

                    }
    
                    else
                        PowerOn"
;
            var csCode1 =
                @"
                long a = 1000L;
                long b = 100L;

                if(a>=b)
                {
                    facade.PowerOff();
                    facade.PowerOn();
                    facade.ReadNativeMaxAddress();

                }
    
                else {
                    facade.PowerOn();}
                "
;

            // Loop headers and // comments pass through, and the loop variable j is declared long.
            // A #CS line is copied as C# with CommandFacade. turned into facade. Every statement
            // line gets a semicolon, even one that already has it, so max --; becomes max --;;.
            var torvirixScript2 = @"while(true)
                    {
                        poweroff
                        poweron
                    //kill HDD ))
                    }

                    max = 1000
                    sum = 0L
                    for (j = 0; j<max;j++)
                    {
                        max --;
                    #CS long tempsum = CommandFacade.ReadNativeMaxAddress().Number();
                        sum += tempsum + 5
                    }
                    ReadSectors sum  4096";

            var csCode2 =
            @"
                while(true)
                {
                    facade.PowerOff();
                    facade.PowerOn();
                    //kill HDD ))
                }

                long max = 1000L;
                long sum = 0L;
                for (long j = 0; j<max;j++)
                {
                    max --;;
                    long tempsum = facade.ReadNativeMaxAddress().Number();
                    sum += tempsum + 5;
                }
                facade.ReadSectors(sum, 4096L);
                "
;

            var scripts =
                new[]
                {
                    torvirixScript1,
                    torvirixScript2
                };

            var expectedCode =
                new[]
                {
                    csCode1,
                    csCode2
                };

            var resultCode = new string[scripts.Length];

            for (int i = 0; i < scripts.Length; i++)
            {
                resultCode[i] = Parse(scripts[i]);
                CompareCode(expectedCode[i], resultCode[i]);
            }
        }

        [Test]
        public void ExceptionsTest()
        {
            // Scripts are ordered by expected exception type; the loops below take counts 2, 2, 2,
            // 1, 1, 2 in order, so adding or moving a case means changing those counts.
            var scripts = new[]
                {
                    @"// CommandNameException
                    d = 1000
                    Read HPA", // 0 CommandNameException
                    @"// CommandNameException
                    max = 1000
                    fore(int j = 0; j<max;j++){
                        max --;
                        #CS long tempsum = CommandFacade.ReadNativeMaxAddress().Number();
                        sum += tempsum + 5
                    }
                    ReadSectors sum 234234", // 1 CommandNameException
                    @"// CSharpCompilerException
                    d = 1000
                    d += Read HPA", // 2 CSharpCompilerException
                    @"// CSharpCompilerException
                    d = 1000
                    s = false
                    d += SetMaxAddress s", // 3 CSharpCompilerException (Invalid type convertation, bool to long)
                    @"// ParameterCountException
                    d = 1000
                    PowerOn 1
                    WriteSectors 1 d", // 4 ParameterCountException (Too much parameters)
                    @"// ParameterCountException
                    d = 1000
                    WriteSectors 1 d", // 5 ParameterCountException (Too less parameters)
                    @"// ParameterValueException MinValue
                    d = false
                    res =WriteSectors 1 -1 ""0ffAED""", // 6 ParameterValueException MinValue
                    @"// ParametersCompareException
                    d = false
                    bytes = new byte[1024]
                    SwitchSmart d
                    d2 =WriteSectors 1000 10 bytes ", // 7 ParametersCompareException
                    @"// ParameterTypeException IsNot Bool
                    d = 1000
                    SwitchSmart 10", // 8 ParameterTypeException IsNot Bool
                    @"// ParameterTypeException 257 is not byte[]
                    d = 1000
                    WriteDCO 257" // 9 ParameterTypeException 257 is not byte[]
                };

            // c indexes scripts across all six loops and is never reset, so each loop starts where
            // the previous one stopped.
            var c = 0;

            // Cases 0 and 1 are an unknown command and the misspelled loop keyword fore, and both
            // are expected to fail on the name.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Parse(scripts[c]);
                    Assert.Fail("Expected exception was not thrown.");
                }
                catch(Exception ex) when (ex is not AssertionException)
                {
                    Assert.IsInstanceOf(typeof(CommandNameException), ex);
                }

                c++;
            }

            // Cases 2 and 3 are expected to fail only when the generated C# is compiled: one has a
            // command name inside an expression, the other passes a bool where SetMaxAddress takes
            // a long.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Parse(scripts[c]);
                    Assert.Fail("Expected exception was not thrown.");
                }
                catch(Exception ex) when (ex is not AssertionException)
                {
                    Assert.IsInstanceOf(typeof(CSharpCompilerException), ex);
                }

                c++;
            }

            // Cases 4 and 5 pass one argument too many and one too few.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Parse(scripts[c]);
                    Assert.Fail("Expected exception was not thrown.");
                }
                catch(Exception ex) when (ex is not AssertionException)
                {
                    Assert.IsInstanceOf(typeof(ParameterCountException), ex);
                }

                c++;
            }

            // Case 6 passes -1 as end, and case 7 in the next loop passes start 1000 above end 10.
            for (int i = 0; i < 1; i++)
            {
                try
                {
                    Parse(scripts[c]);
                    Assert.Fail("Expected exception was not thrown.");
                }
                catch(Exception ex) when (ex is not AssertionException)
                {
                    Assert.IsInstanceOf(typeof(ParameterValueException), ex);
                }

                c++;

            }

            for (int i = 0; i < 1; i++)
            {
                try
                {
                    Parse(scripts[c]);
                    Assert.Fail("Expected exception was not thrown.");
                }
                catch(Exception ex) when (ex is not AssertionException)
                {
                    Assert.IsInstanceOf(typeof(ParametersCompareException), ex);
                }

                c++;
            }

            // Cases 8 and 9 pass a number where a bool is expected and where a byte array is
            // expected.
            for (int i = 0; i < 2; i++)
            {
                try
                {
                    Parse(scripts[c]);
                    Assert.Fail("Expected exception was not thrown.");
                }
                catch(Exception ex) when (ex is not AssertionException)
                {
                    Assert.IsInstanceOf(typeof(ParameterTypeException), ex);
                }

                c++;
            }
        }

        [Test]
        public void ExpressionsTest()
        {
            // Passes if translation throws nothing; the generated code is not compared.
            var torvirixScript = @"
                a=0
                b=0
                c=0
                a = (3 * 2) - 3
                b = ((3 / 2) - 3)
                c = (a + b) % 100
            ";

            Parse(torvirixScript);

        }

        [Test]
        public void ByteArrayTest()
        {
            // Covers a brace list with a hex literal, indexed reads and writes inside loops, and
            // passing a whole array or one element to Print and Dump, which take object. Only the
            // absence of an exception is checked.
            var torvirixScript = @"
                b = new { 54 , 0xAc , 234}
                for (i = 0; i < 3; i++)
                {
                    b[2] = 0
                }

                bytes = new byte[5]
                otherBytes = new byte[5]
                bytes[5] = 234
                for (i = 0; i < 5; i++)
                {
                    bytes[i] = i
                    otherBytes[i] = bytes[i]
                }
  
                Print bytes[0]
                Print bytes
                Dump bytes
            ";

            Parse(torvirixScript);
        }
    }
}
