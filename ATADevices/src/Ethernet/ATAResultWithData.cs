/*
 * Holds an ATA result together with the LBA where the device was found and a time value, all fixed
 * once by the constructor and exposed through read-only properties.
 */
namespace ATADevices.Ethernet
{
    public class ATAResultWithData
    {
        /// <summary>
        /// Values are stored as given, with no checks; the parameter LBA hides the property of that
        /// name here, so the field gets the argument.
        /// </summary>
        public ATAResultWithData(ATAResult result, long LBA, int time)
        {
            __Result = result;
            __Time = time;
            __LBA = LBA;
        }

        private readonly ATAResult __Result;
        private readonly int __Time;
        private readonly long __LBA;

        /// <summary>
        /// Результат идентификации. Перечисление <see cref="ATAResult"/>
        /// </summary>
        public ATAResult Result
        {
            get
            {
                return __Result;
            }
        }

        /// <summary>
        /// Its unit is not set by this class.
        /// </summary>
        public int Time
        {
            get
            {
                return __Time;
            }
        }

        /// <summary>
        /// Адрес в области LBA, на котором обнаружено устройство
        /// </summary>
        public long LBA
        {
            get
            {
                return __LBA;
            }
        }
    }
}
