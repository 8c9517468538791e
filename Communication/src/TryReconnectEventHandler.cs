/*
 * Defines the handler signature, a sender plus TryReconnectEventArgs, following the standard .NET
 * event pattern.
 */
namespace Communication
{
    public delegate void TryReconnectEventHandler(object sender, TryReconnectEventArgs e);
}
