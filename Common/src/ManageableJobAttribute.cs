using System;

namespace Common
{
    /// <summary>
    /// This attribute indicates that the manageable job can be paused
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ManageableJobPausableAttribute : Attribute
    {
    }

    /// <summary>
    /// This attribute indicates that the manageable job can be stopped.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = true)]
    public class ManageableJobStopableAttribute : Attribute
    {
    }
}
