/*
 * Declares the handler signature for events that deliver a CommandReceivedEventArgs.
 */
namespace Communication {
	public delegate void CommandReceivedEventHandler(object sender, CommandReceivedEventArgs e);
}
