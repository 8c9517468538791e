using System;


namespace ATADevices
{
    /// <summary>
    ///  Класс описывает параметры события, содержимого в регистрах GPIO
    /// </summary>
    public class GPIOEvents : System.EventArgs
    {
        /// <summary>
        /// Была нажата кнопка
        /// </summary>
        public bool evt_btn;
        /// <summary>
        /// Смена карт-ридера
        /// </summary>
        public bool evt_sc;
        /// <summary>
        /// Подключение/отключение CF-карты
        /// </summary>
        public bool evt_idecon;
    }

    /// <summary>
    /// Исключение GPIO DriveMate
    /// </summary>
    public class DriveMateGPIOException : Exception
    {
        public DriveMateGPIOException(string Message)
            : base(Message)
        {
        }
    }

    /// <summary>
    /// Состояния драйвера GPIO
    /// </summary>
    public enum DriveMateGPIOStatus
    {
        gsOK,
        gsBusy,
        gsFail,
        gsBadParam,
        gsBadCmd
    }
}
