/*
 * Stub command set that the script tests translate against. Each method is a script command whose
 * parameter types and constraint attributes drive parsing. Every body returns null except
 * ReadNativeMaxAddress, which returns a new Result.
 */
using ScriptEngine.Attributes;

namespace ScriptEngine.Tests
{
    public class CommandFacade
    {
        /// <summary>
        /// MaxValue caps start at 100000000L, and Compare requires start &lt;= end with no
        /// difference limit. The tests expect end = -1 to raise ParameterValueException and start
        /// 1000 with end 10 to raise ParametersCompareException.
        /// </summary>
        [MaxValue("start", 100000000L)]
        [MinValue("end", 0L)]
        [Compare("start", "end", CompareOperations.LessOrEqual)]
        public static Result ReadSectors(long start, long end)
        {
            return null;
        }

        [MaxValue("start", 100000000L)]
        [MinValue("end", 0L)]
        [Compare("start", "end", CompareOperations.LessOrEqual)]
        public static Result WriteSectors(long start, long end, byte[] bytes)
        {
            return null;
        }

        public static Result PowerCycle()
        {
            return null;
        }

        public static Result SwitchSmart(bool on)
        {
            return null;
        }

        public static Result PowerOff()
        {
            return null;
        }

        public static Result PowerOn()
        {
            return null;
        }

        [MaxLength("dco", 512)]
        public static Result WriteDCO(byte[] dco)
        {
            return null;
        }

        public static Result ReadNativeMaxAddress()
        {
            return new Result();
        }

        public static Result Print(object param)
        {
            return null;
        }

        public static Result Dump(object param)
        {
            return null;
        }

        public static Result SetMaxAddress(long lba)
        {
            return null;
        }
   }
}
