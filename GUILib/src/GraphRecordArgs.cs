using System;
using System.Windows.Forms;

namespace GUILib
{
	/// <summary>
	/// ScanGraph's MouseDataClick: the button clicked and the record under the pointer.
	/// </summary>
	public class GraphRecordArgs : EventArgs
	{
		public GraphRecordArgs(MouseButtons button, long lba, int time)
		{
			Button = button;
			LBA = lba;
			Time = time;
		}

		public MouseButtons Button { get; }

		public long LBA { get; }

		/// <summary>
		/// The record's time in milliseconds.
		/// </summary>
		public int Time { get; }
	}
}
