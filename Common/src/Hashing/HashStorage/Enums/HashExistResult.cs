namespace Common.Hashing.HashStorage.Enums
{
    /// <summary>
    /// Результат проверки наличия информации о хеше в указанном файле
    /// </summary>
    public enum HashExistResult : byte
    {
        /// <summary>
        /// Информация о хеше содержится в указанном файле
        /// </summary>
        Exist,

        /// <summary>
        /// Информация о хеше НЕ содержится в указанном файле
        /// </summary>
        NotExist,

        /// <summary>
        /// Файл, хранящий информацию о хеше, недоступен
        /// </summary>
        NotAccess,
    }
}
