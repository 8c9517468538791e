/*
 * Defines the handler signature, a sender plus CommandReceivedEventArgs, following the standard
 * .NET event pattern.
 */
namespace Communication
{
    public delegate void CommandReceivedEventHandler(object sender, CommandReceivedEventArgs e);
}
