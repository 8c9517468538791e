namespace Communication.Tcp
{
	/// <summary>
	/// What a socket receives: answers to commands on the pooled command ports, or large data on
	/// the large-data port.
	/// </summary>
	public enum ReceiveInfoType
	{
		Answer,
		Large
	}
}
