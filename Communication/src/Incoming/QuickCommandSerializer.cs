namespace Communication.Incoming
{
	/// <summary>
	/// Serializer of the raw quick commands a socket container may carry. Each container owns one;
	/// nothing here sends quick commands yet, so it has no members of its own.
	/// </summary>
	internal class QuickCommandSerializer
	{
	}
}
