// TEMPORARY, to be deleted when Common's ManagableThreadJob is on main: only the event Program hooks.
namespace Common
{
    public abstract class ManagableThreadJob
    {
        public static event System.Action<ManagableThreadJob, System.Exception> OnUnhandledException;
    }
}
