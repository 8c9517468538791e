namespace Common
{
    /// <summary>
    /// A call without arguments or result, such as FSFileAbortToken.Abort.
    /// </summary>
    public delegate void NotifyDelegate();
}
