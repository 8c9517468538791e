namespace ScriptEngine
{
    /// <summary>
    /// Serializable so results can be stored or passed across boundaries; renaming or reordering
    /// members changes stored values.
    /// </summary>
    [System.Serializable]
    public enum ScriptResult
    {
        /// <summary>
        /// The first member and so the default value, so an unset result reads as unfinished.
        /// </summary>
        Unfinished,

        DiskIsNotReady,

        /// <summary>
        ///     Aborted means that script was interrupted by user
        /// </summary>
        Stopped,

        /// <summary>
        ///     AbortedDueToError means that script was aborted while
        ///     execution due to error
        /// </summary>
        AbortedDueToError,

        ParametersError,

        BadDisk,

        /// <summary>
        ///     OK means that script executed successfully
        /// </summary>
        OK
    }
}
