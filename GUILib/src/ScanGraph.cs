/*
 * Hosts a native graph in a WinForms control: a handle from LLHelpers owns the pixels, which are
 * wrapped in a Bitmap without copying and drawn on each paint. Mouse movement over the plot area
 * draws a small triangle marker at the cursor column, and clicks report the LBA and time found
 * under it. InitOrReinitGraph must run before the mouse handlers do anything; it creates the
 * handle, reads the plot rectangle and builds the bitmap. Resizing asks the native side to resize,
 * then rebuilds the bitmap and the rectangle. ScanGraphInterface feeds data to the same handle and
 * repaints the control.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Forms;

namespace GUILib
{
	public class ScanGraph : Control, INotifyPropertyChanged
	{
		/// <summary>
		/// Raised by a click inside the plot area when the native lookup at the stored cursor
		/// column returns usable data; carries the button, LBA and time.
		/// </summary>
		public event EventHandler<GraphRecordArgs> MouseDataClick;
		/// <summary>
		/// Raised each time MousePointerBackground is set, even when the value is unchanged.
		/// </summary>
		public event EventHandler<EventArgs> MousePointerBackgroundUpdated;

		internal IntPtr QuickGraphHandle { get => __QuickGraphHandle; }
		/// <summary>
		/// Value read from the native graph at the cursor column, refreshed on mouse move and on
		/// new data while the mouse is over the control.
		/// </summary>
		public long MousePointerBackground
		{
			get => __MousePointerBackground;
			set
			{
				__MousePointerBackground = value;
				OnMousePointerBackgroundUpdated();
			}
		}
		internal int MousePointerX { get => __MousePointerX; }
		internal bool IsToolTipAvaliable { get => __IsToolTipAvaliable; }
		/// <summary>
		/// Turning this off stops the marker from drawing and clicks from raising MouseDataClick,
		/// while cursor tracking and background lookups keep running.
		/// </summary>
		public bool ShowMousePointer { 
			get => __ShowMousePointer; 
			set
			{
				__ShowMousePointer = value; 
				OnPropertyChanged(nameof(ShowMousePointer));
			}
		}

		/// <summary>
		/// Each call returns a new wrapper that reads this control's current handle.
		/// </summary>
		public ScanGraphInterface CreateInterface()
		{
			return new ScanGraphInterface(this);
		}

		/// <summary>
		/// Set by the first InitOrReinitGraph; until then mouse moves and clicks are ignored.
		/// </summary>
		bool __Initialized = false;
		/// <summary>
		/// Wraps native pixel memory owned by the graph handle rather than a managed copy, so it is
		/// rebuilt from GetBitmapPointer whenever the graph is created or resized.
		/// </summary>
		Bitmap? __GraphBitmap = default;
		bool __MousePointerVisible = false;
		int __MousePointerX = 0;
		long __MousePointerBackground = 0;
		/// <summary>
		/// Plot area as reported by the native side; the marker and clicks accept only X strictly
		/// between its left and right edges.
		/// </summary>
		Rectangle __DrawingRegion = new();
		bool __IsToolTipAvaliable = false;
		bool __ShowMousePointer = true;
		IContainer? components = null;

		/// <summary>
		/// Grey with alpha 192, so the marker is partly transparent over the graph.
		/// </summary>
		readonly SolidBrush __PointerBrush = new(Color.FromArgb(192, 170, 170, 170));

		#region Graph dll import
		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern IntPtr CreateQuickGraph(int width, int height, int blocksIntBar);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern void DeleteQuickGraph(IntPtr graph, bool dropCriticalSection = false);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern void SetNumberGroupSeparator(IntPtr graph, string separator);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern IntPtr GetBitmapPointer(IntPtr graph, out int width, out int height);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern void ResizeQuickGraph(IntPtr graph, int newWidth, int newHeight, out int finalWidth, out int finalHeight);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void GetDataFromX(IntPtr graph, int x, out long lba, out int timeoutMs);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		static extern void GetGraphDrawingRect(IntPtr graph, out int x, out int y, out int width, out int height);

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern void DoAllJobs();

		[System.Runtime.InteropServices.DllImport("LLHelpers.dll", SetLastError = true, CallingConvention = System.Runtime.InteropServices.CallingConvention.Cdecl)]
		internal static extern long GetHeadColourFromCoords(IntPtr graph, int x);
		#endregion

		IntPtr __QuickGraphHandle = IntPtr.Zero;

		public ScanGraph()
		{
			InitializeComponent();
			// Together with the empty OnPaintBackground, painting is done off-screen and the
			// background is never erased separately before OnPaint draws.
			DoubleBuffered = true;
		}

		/// <summary>
		/// Deletes any previous handle before creating a new one, so calling this again, for
		/// example with a different blocksAtOnce, replaces the native graph instead of leaving the
		/// old one allocated.
		/// </summary>
		public void InitOrReinitGraph(int blocksAtOnce)
		{
			if (__Initialized)
			{
				if (__QuickGraphHandle != IntPtr.Zero)
				{
					DeleteQuickGraph(__QuickGraphHandle);
				}
			}

			InitializeGraph(blocksAtOnce);
			__Initialized = true;
		}

		void InitializeGraph(int blocksAtOnce)
		{
			__QuickGraphHandle = CreateQuickGraph(Width, Height, blocksAtOnce);
			// Hands the current culture's currency group separator to the native side for its
			// number formatting.
			SetNumberGroupSeparator(__QuickGraphHandle, Thread.CurrentThread.CurrentCulture.NumberFormat.CurrencyGroupSeparator);
			// Both the plot rectangle and the bitmap are read from the freshly created handle at
			// the control's current size.
			UpdateDrawingRegion();
			ReinitBitmap();
		}

		/// <summary>
		/// Backstop for when Dispose never ran; Dispose zeroes the handle, so this does not delete
		/// it a second time.
		/// </summary>
		~ScanGraph()
		{
			if (__QuickGraphHandle != IntPtr.Zero)
			{
				DeleteQuickGraph(__QuickGraphHandle);
				__QuickGraphHandle = IntPtr.Zero;
			}
		}

		/// <summary>
		/// Drops the old wrapper first, then wraps the native buffer at its current size with a
		/// stride of width*4 for 32-bit ARGB, e.g. 800 pixels wide gives 3200 bytes per row. If the
		/// pointer is zero or a size is not positive, the bitmap stays null and OnPaint fills black
		/// instead.
		/// </summary>
		public void ReinitBitmap()
		{
			if (__GraphBitmap != null)
			{
				__GraphBitmap.Dispose();
				__GraphBitmap = null;
			}

			var ptr = GetBitmapPointer(__QuickGraphHandle, out var bitmapWidth, out var bitmapHeight);
			if ((ptr != IntPtr.Zero) && (__GraphBitmap == null) && (bitmapWidth > 0) && (bitmapHeight > 0))
			{
				__GraphBitmap = new Bitmap(bitmapWidth, bitmapHeight, bitmapWidth * 4, System.Drawing.Imaging.PixelFormat.Format32bppArgb, ptr);
				Invalidate();
			}
		}

		void UpdateDrawingRegion()
		{
			if (__QuickGraphHandle == IntPtr.Zero)
			{
				return;
			}

			GetGraphDrawingRect(__QuickGraphHandle, out var x, out var y, out var width, out var height);

			__DrawingRegion.X = x;
			__DrawingRegion.Y = y;
			__DrawingRegion.Width = width;
			__DrawingRegion.Height = height;
		}
		
		protected override void OnSizeChanged(EventArgs e)
		{
			base.OnSizeChanged(e);
			RedrawGraph();
		}

		public void RedrawGraph()
		{
			if ((Width == 0) || (Height == 0))
			{
				return;
			}

			if (__QuickGraphHandle == IntPtr.Zero)
			{
				return;
			}

			// The final sizes are not used; the bitmap takes its size from GetBitmapPointer
			// instead.
			ResizeQuickGraph(__QuickGraphHandle, Width, Height, out var _FinalWidth, out var _FinalHeight);

			// The bitmap and plot rectangle are re-read after the resize, since both come from the
			// resized native graph.
			ReinitBitmap();
			UpdateDrawingRegion();

			Invalidate();
		}

		protected override void OnPaintBackground(PaintEventArgs pevent)
		{
		}

		protected override void OnPaint(PaintEventArgs pe)
		{
			// Runs on every paint, before the native pixels are drawn.
			DoAllJobs();
			if (__GraphBitmap != null)
			{
				pe.Graphics.DrawImage(__GraphBitmap, 0, 0);
			}
			else
			{
				pe.Graphics.FillRectangle(Brushes.Black, 0, 0, Width, Height);
			}

			// The marker needs all of these: enabled, mouse inside, a handle, and the cursor
			// strictly inside the plot area horizontally, e.g. X 40 with width 700 accepts 41 to
			// 739.
			if (ShowMousePointer == false)
			{
				return;
			}

			if (__MousePointerVisible && (__QuickGraphHandle != IntPtr.Zero)
				&& (__MousePointerX > __DrawingRegion.X) && (__MousePointerX < __DrawingRegion.Width + __DrawingRegion.X))
			{
				GetDataFromX(__QuickGraphHandle, __MousePointerX, out var _LBA, out var _Time);

				// Either sentinel from the lookup means there is nothing to mark at this column,
				// so no marker is drawn.
				if ((_LBA == -1) || (_Time == -90))
				{
					return;
				}

				// Small downward triangle just above the plot area's top edge, spanning Y-5 to
				// Y-1, with its tip at the cursor column.
				pe.Graphics.FillPath(__PointerBrush, new GraphicsPath(new Point[] {
					new Point(__MousePointerX - 3, __DrawingRegion.Y - 5),
						new Point(__MousePointerX + 4, __DrawingRegion.Y - 5),
						new Point(__MousePointerX, __DrawingRegion.Y - 1),
						new Point(__MousePointerX - 3, __DrawingRegion.Y - 5)
					}, new byte[] {
						(byte)PathPointType.Start,
						(byte)PathPointType.Line,
						(byte)PathPointType.Line,
						(byte)(PathPointType.Line | PathPointType.CloseSubpath)
					}));
			}
		}

		/// <summary>
		/// Uses the cursor X stored by the last mouse move rather than e.X, and applies the same
		/// checks as the marker in OnPaint.
		/// </summary>
		protected override void OnMouseClick(MouseEventArgs e)
		{
			if (!__Initialized)
			{
				return;
			}

			if (ShowMousePointer == false)
			{
				return;
			}

			if (__MousePointerVisible && (__QuickGraphHandle != IntPtr.Zero) 
				&& (__MousePointerX > __DrawingRegion.X) && (__MousePointerX < __DrawingRegion.Width + __DrawingRegion.X))
			{
				GetDataFromX(__QuickGraphHandle, __MousePointerX, out var _LBA, out var _Time);

				if ((_LBA == -1) || (_Time == -90))
				{
					return;
				}

				GraphRecordArgs _EventArgs = new GraphRecordArgs(e.Button, _LBA, _Time);
				MouseDataClick?.Invoke(this, _EventArgs);
			}
		}

		protected override void OnMouseEnter(EventArgs e)
		{
			// Enables background lookups in OnMouseMove and in ScanGraphInterface.NewData while
			// the mouse is inside.
			__IsToolTipAvaliable = true;
			base.OnMouseEnter(e);
		}

		protected override void OnMouseMove(MouseEventArgs e)
		{
			if (!__Initialized)
			{
				return;
			}

			// OnPaint, OnMouseClick and UpdateBackground all work from this stored column.
			__MousePointerX = e.X;

			if (IsToolTipAvaliable)
			{
				UpdateBackground();
			}

			base.OnMouseMove(e);

			if (ShowMousePointer == false)
			{
				return;
			}

			if (!__MousePointerVisible)
			{
				__MousePointerVisible = true;
			}
			// Only the 5-pixel strip at the top of the control is invalidated, not the whole
			// graph.
			Invalidate(new Rectangle(0, 0, Width, 5));
		}

		protected override void OnMouseLeave(EventArgs e)
		{
			// Hides the marker and stops background lookups; no repaint is requested here, so the
			// marker stays on screen until the next paint.
			__MousePointerVisible = false;

			__IsToolTipAvaliable = false;

			base.OnMouseLeave(e);
		}

		/// <summary>
		/// Queries the native graph at the last cursor column; assigning through the property
		/// raises MousePointerBackgroundUpdated.
		/// </summary>
		internal void UpdateBackground()
		{
			MousePointerBackground = GetHeadColourFromCoords(QuickGraphHandle, MousePointerX);
		}

		void OnMousePointerBackgroundUpdated()
		{
			MousePointerBackgroundUpdated?.Invoke(this, EventArgs.Empty);
		}

		#region INotifyPropertyChanged implementation
		public event PropertyChangedEventHandler? PropertyChanged;

		private void OnPropertyChanged([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
		#endregion

		/// <summary>
		/// Managed objects are released only when disposing is true; the native handle is deleted
		/// in both cases and zeroed so the finalizer skips it.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			if (disposing && (__GraphBitmap != null))
			{
				__GraphBitmap.Dispose();
				__GraphBitmap = null;
			}
			if (__QuickGraphHandle != IntPtr.Zero)
			{
				DeleteQuickGraph(__QuickGraphHandle);
				__QuickGraphHandle = IntPtr.Zero;
			}
			base.Dispose(disposing);
		}

		void InitializeComponent()
		{
			components = new Container();
		}
	}
}
