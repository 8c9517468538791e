namespace Common
{
	/// <summary>
	/// Do-nothing operation for callers that need an ILongOperationThread; it never reports abort
	/// or progress.
	/// </summary>
	public class EmptyLongOperation : ILongOperationThread
	{
		public static readonly EmptyLongOperation Instance = new EmptyLongOperation();

		private EmptyLongOperation() { }

		public bool IsAborted
		{
			// ReSharper disable ValueParameterNotUsed
			get { return false; }
			// Setters ignore the value, so the getters always return false and 0.
			set {}
			// ReSharper restore ValueParameterNotUsed
		}

		public int Progress
		{
			// ReSharper disable ValueParameterNotUsed
			get { return 0; }
			set {}
			// ReSharper restore ValueParameterNotUsed
		}

		public void UpdateDescription(string newDescr)
		{
			
		}
	} // EmptyLongOperation
} // Common
