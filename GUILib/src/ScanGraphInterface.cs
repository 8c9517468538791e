/*
 * Forwards data and position updates to the native graph handle of one ScanGraph, then requests
 * repaints so the changes show. Instances are made by ScanGraph.CreateInterface, and the handle is
 * read on each call, so a reinitialized graph is used without making a new wrapper.
 */
using System;

namespace GUILib
{
	public class ScanGraphInterface
	{
		ScanGraph __ScanGraph;

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void OnNewData(IntPtr graph, int timeMs, int background);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", EntryPoint = "ChangeLBA", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void OnChangeLBA(IntPtr graph, long lba, bool makeIndent);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", EntryPoint = "StopGraph", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void OnStopGraph(IntPtr graph);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern long GetLastWaitReadyTimeDelta();

		internal ScanGraphInterface(ScanGraph scanGraph)
		{
			__ScanGraph = scanGraph;
		}

		/// <summary>
		/// Passes one sample to the native graph, refreshes the cursor's background value if the
		/// mouse is over the control, and repaints the whole control.
		/// </summary>
		public void NewData(int timeMs, int background)
		{
			OnNewData(__ScanGraph.QuickGraphHandle, timeMs, background);

			if (__ScanGraph.IsToolTipAvaliable)
			{
				__ScanGraph.UpdateBackground();
			}

			__ScanGraph.Invalidate();
		}

		/// <summary>
		/// Repaints only when makeIndent is true; otherwise the change appears at the next repaint
		/// from any other cause.
		/// </summary>
		public void ChangeLBA(long lba, bool makeIndent)
		{
			OnChangeLBA(__ScanGraph.QuickGraphHandle, lba, makeIndent);

			if (makeIndent)
			{
				__ScanGraph.Invalidate();
			}
		}

		public void StopGraph()
		{
			OnStopGraph(__ScanGraph.QuickGraphHandle);
		}

		/// <summary>
		/// Static native call that takes no graph handle.
		/// </summary>
		public long LastWaitingDelta => GetLastWaitReadyTimeDelta();
	}
}
