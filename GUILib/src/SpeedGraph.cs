using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace GUILib;
/// <summary>
/// Представляет элемент графика.
/// </summary>
public sealed class SpeedGraph : Control
{	
	/// <summary>
	/// Определяет максимальное число записей в <see cref="__GraphData"/>, которые
	/// могут храниться в кэше при накоплении значений.
	/// </summary>
	/// <remarks>
	/// Задание слишком больших значений приводит к сильному расходу памяти.
	/// </remarks>
	public const int MAX_GRAPH_DATA = 100000;

	#region Variables
			
	/// <summary>
	/// Специальное значение, которым помечается то, что данные есть быть не могут.
	/// </summary>
	private const int UNKNOWN_VALUE = -1;

	/// <summary>
	/// Специальное значение, которым помечается то, что данные временно
	/// отсутствуют.
	/// </summary>
	private const int SKIPPED_VALUE = -2;

	/// <summary>
	/// Размер "стопки" для выделения памяти под хранение значений графика.
	/// </summary>
	private const int MAX_GRAPH_VERTEX = 5000;

	/// <summary>
	/// Максимально возможное число горизонтальных линий сетки.
	/// </summary>
	private const int MAX_HORIZONTAL_GUIDES = 10;

	/// <summary>
	/// Максимально возможное число вертикальных линий сетки.
	/// </summary>
	private const int MAX_VERTICAL_GUIDES = 5;

	/// <summary>
	/// Нижний отступ на графике.
	/// </summary>
	public const float BOTTOM_MARGIN = 1.5f;

	/// <summary>
	/// Левый отступ на графике.
	/// </summary>
	public const int LEFT_MARGIN = 7;

	/// <summary>
	/// Верхний отступ на графике.
	/// </summary>
	public const int TOP_MARGIN = 1;

	/// <summary>
	/// Правый отступ на графике.
	/// </summary>
	public int RightMargin = 7;

	/// <summary>
	/// Имя шрифта, который используется для рисования надписей.
	/// </summary>
	private const string FONT_FAMILY = "Tahoma";

	/// <summary>
	/// Размер шрифта, который используется для рисования надписей вблизи осей
	/// координат.
	/// </summary>
	private const int FONT_SIZE = 8;

	/// <summary>
	/// Высота одного символа.
	/// </summary>
	private readonly float __FontChrHeight;

	/// <summary>
	/// Ширина одного символа.
	/// </summary>
	private readonly float __FontChrWidth;
		/// <summary>
		/// Подсказка для вывода номера сектора при наведении мыши на график.
		/// </summary>
		private ToolTip __SectorNumberToolTip = new();
		/// <summary>
		/// Текущая цветовая схема, которая используется для отображения графика.
		/// </summary>
		private ISpeedGraphColorScheme __ColorScheme =
		new BlackColorScheme(); // по умолчанию - черная тема

	/// <summary>
	/// Данные для отображения на графике.
	/// </summary>
	private DataPoint[] __GraphData;

		/// <summary>
		/// Содержит подписи оси OY.
		/// </summary>
		private long[] __HGuideCaptions;

		/// <summary>
		/// Координаты горизонтальных линий сетки.
		/// </summary>
		private readonly int[] __HGuides;

		/// <summary>
		/// Координаты вертикальных линий сетки.
		/// </summary>
		private readonly int[] __VGuides;

	/// <summary>
	/// Счетчик величин, добавленных через <see cref="AddValue(DataPoint, CursorDirection)" />.
	/// </summary>
	private int __AddValueCounter;

	/// <summary>
	/// Размер блока данных, по которым рассчитывается график.
	/// </summary>
	private uint __BlockSize;

	/// <summary>
	/// Текущий масштаб сокращения элементов по горизонтали.
	/// </summary>
	private float __CurrentHScale;

	/// <summary>
	/// Текущий масштаб изменения величин по вертикали.
	/// </summary>
	private float __CurrentVScale;

	/// <summary>
	/// X-координата линии текущей позиции.
	/// </summary>
	private int __CurrentPointerX = -1;

	/// <summary>
	/// Текущий делитель для перевода в необходимые единицы измерения.
	/// </summary>
	private int __Divider = 1;

	/// <summary>
	/// Координаты области, в пределах которой будет расчерчиваться график.
	/// </summary>
	private Rectangle __DrawingRect;

	/// <summary>
	/// Координаты границы области графика.
	/// </summary>
	private Rectangle __GraphBorder;

		/// <summary>
		/// Левая полоска графика.
		/// </summary>
		private PointF[] __GraphVertexLeft;

		/// <summary>
		/// Правая полоска графика.
		/// </summary>
		private PointF[] __GraphVertexRight;

		/// <summary>
		/// Число значимых линий сетки с учетом рассчетного масштаба.
		/// </summary>
		private int __HGuidesCount;

	/// <summary>
	/// Последняя большая величина на графике, по которой рассчитан масштаб.
	/// Если новое значение ее превышает, масштаб пересчитывается.
	/// </summary>
	private long __LastMaxBlockValue;

	/// <summary>
	/// Последнее рассчитанное значние масштаба, которое не было
	/// скорректировано.
	/// </summary>
	private float __LastNotCorrectedValue;

	/// <summary>
	/// Индекс элемента, где <see cref="__LastNotCorrectedValue"/> соответсвует началу.
	/// </summary>
	private long __LastNotCorrectedX;

	/// <summary>
	/// Максимальное значение по оси X.
	/// </summary>
	private long __MaxX;

	/// <summary>
	/// Последняя максимальная Y-координата, рассчитанная по графику.
	/// </summary>
	private long __MaxY;

	/// <summary>
	/// Хранит положение мыши, когда срабатывает событие события
	/// <see cref="SpeedGraph_MouseMove" />.
	/// </summary>
	private int __MouseToolTipX;

	/// <summary>
	/// Хранит положение мыши, когда срабатывает событие события
	/// <see cref="SpeedGraph_MouseMove" />.
	/// </summary>
	private int __MouseToolTipY;

	/// <summary>
	/// Подпись по горизонтали.
	/// </summary>
	private string __HorizontalMeasure = "";

	/// <summary>
	/// Подпись единиц измерения по оси Y.
	/// </summary>
	private string __Measure = "";

	/// <summary>
	/// Флаг, указывающий, следует ли отображать линии сетки на графике
	/// минимально.
	/// </summary>
	private bool __MinimalView;

	/// <summary>
	/// Если не равно -1, то выводится в качестве максимального для Y на графике,
	/// а не максимально возможное на данный момент значение.
	/// </summary>
	private long __MinMaxY = -1;

	/// <summary>
	/// Задает флаг, который управляет методом перерисовки графика. Если флаг
	/// выставлен, то для каждого пиксела выводятся максимум и минимум значений
	/// из соответствующих ему элементов кэша, а не усредненные значения.
	/// </summary>
	private bool __ShowMaximums;

	/// <summary>
	/// Флаг, определяющий, отображается ли линия текущей позиции.
	/// </summary>
	private bool __ShowCurrentPosition;

	/// <summary>
	/// Флаг, указывающий, что подпись единиц измерения задана снаружи
	/// и не подбирается автоматически.
	/// </summary>
	private bool __UseCustomMeasure;

	/// <summary>
	/// Число значимых линий сетки с учетом рассчетного масштаба.
	/// </summary>
	private int __VGuidesCount;

	/// <summary>
	/// Число, на которое нужно разделить значения по оси OX для
	/// получения подписей.
	/// </summary>
	private double __VGuideCaptionDivider = 1;


		/// <summary>
		/// Свойство, задающее режим лаконичного отображения графика.
		/// </summary>
		/// <remarks>
		/// В этом случае график занимает всю область элемента без отступов
		/// и подписей осей.
		/// </remarks>
		public bool MinimalView
		{
			get => __MinimalView;
			set
			{
				__MinimalView = value;
				// Recomputes the drawing rect for the new margins.
				OnSizeChanged(EventArgs.Empty);
				// Forced, because CheckScale rebuilds vertices only when a scale changes, while
				// vertex X positions depend on the rect.
				ReScaleGraph();
				Invalidate();
			}
		}

		/// <summary>
		/// Подпись по горизонтали для <see cref="__MaxX" />.
		/// </summary>
		public string HorizontalMeasure
		{
			get => __HorizontalMeasure;
			set => __HorizontalMeasure = value;
		}

		/// <summary>
		/// Устанавливает величину, на которую нужно разделить
		/// значения по оси X для применения в подписях.
		/// </summary>
		public double VGuideCaptionDivider
		{
			get => __VGuideCaptionDivider;
			set => __VGuideCaptionDivider = value;
		}

		/// <summary>
		/// -1 disables the bound; any other value is a minimum for the axis top.
		/// </summary>
		public long MinMaxY
		{
			get => __MinMaxY;
			set => __MinMaxY = value;
		}

	/// <summary>
	/// Задает подпись единиц измерения по оси Y и отключает ее
	/// автоматический подбор.
	/// </summary>
	public string CustomMeasure
	{
		set
		{
			// With a custom measure GetCurrentVScale keeps the divider at 1, so captions show raw
			// values.
			__Measure = value;
			__UseCustomMeasure = true;
		}
	}

	/// <summary>
	/// Размер блока данных, которые хранятся в одном элементе кэша
	/// <see cref="__GraphData" />.
	/// </summary>
	/// <exception cref="ArgumentException">
	/// В качестве размера задано 0, поэтому график не может быть отображен.
	/// </exception>
	public uint BlockSize
	{
		get => __BlockSize;
		set
		{
			// Zero would divide cache indexes and scale calculations.
			if(value == 0)
				throw new ArgumentException("BlockSize cannot be zero");
			__BlockSize = value;
		}
	}

	/// <summary>
	/// Максимальное значение по оси X.
	/// </summary>
	public long MaxX
	{
		get => __MaxX;
		set => __MaxX = value;
	}

	/// <summary>
	/// Показать ли отметку текущей позиции. При установке отметка
	/// сбрасывается.
	/// </summary>
	public bool ShowCurrentPosition
	{
		get => __ShowCurrentPosition;
		set
		{
			// Reset to -1, so no line is drawn until the next AddValue sets a column.
			__CurrentPointerX = -1;
			__ShowCurrentPosition = value;
			Invalidate();
		}
	}

	/// <summary>
	/// Показывать ли на графике максимум и минимум значений, которые
	/// приходятся на один пиксел. Это свойство позволяет менять поведение
	/// по умолчанию, при котором отображается среднее.
	/// </summary>
	public bool ShowMaximums
	{
		get => __ShowMaximums;
		set
		{
			__ShowMaximums = value;
			// GetRoundData branches on this flag, so the vertices must be rebuilt.
			ReScaleGraph();
			Invalidate();
		}
	}

	/// <summary>
	/// Цветовая схема, которая используется для отображения графика.
	/// </summary>
	public ISpeedGraphColorScheme ColorScheme
	{
		get => __ColorScheme;
		set => __ColorScheme = value;
	}

	#endregion


	#region Methods

	/// <summary>
	/// Сброс координат линий на графике и их значений.
	/// </summary>
	public void ClearValues()
	{
		// Every cache cell becomes skipped and every column unknown. Nothing is invalidated here.
		for(var i = 0; i < MAX_GRAPH_DATA; i++)
			__GraphData[i].Value = SKIPPED_VALUE;

		__GraphVertexLeft = new PointF[MAX_GRAPH_VERTEX];
		__GraphVertexRight = new PointF[MAX_GRAPH_VERTEX];
		for(var i = 0; i < MAX_GRAPH_VERTEX; i++)
		{
			__GraphVertexLeft[i].Y = UNKNOWN_VALUE;
			__GraphVertexRight[i].Y = UNKNOWN_VALUE;
		}
	}

	/// <summary>
	/// Добавляет новое значение для отображения.
	/// </summary>
	/// <param name="newValue">
	/// Значение, задающее позицию и количество переданных данных.
	/// </param>
	/// <param name="cursorDirection">
	/// Задает направление движения курсора при добавлении значений.
	/// </param>
	public void AddValue(DataPoint newValue, CursorDirection cursorDirection)
	{
		__AddValueCounter++;

		// Pixel columns at the start and end of the new block, using integer division. For X 5000,
		// width 500, MaxX 100000 and BlockSize 1000 these are 25 and 30.
		var lastPixelOfGraph = (newValue.X * __DrawingRect.Width) / __MaxX;
		var lastPixelOfGraphWithNewValue =
			((newValue.X + __BlockSize) * __DrawingRect.Width) / __MaxX;

		// The cache index is the block number, e.g. X 5000 with BlockSize 1000 gives 5. Blocks
		// beyond the cache are dropped without drawing.
		var newArrayIndex = newValue.X / __BlockSize;
		if(newArrayIndex >= MAX_GRAPH_DATA)
			return;
		__GraphData[newArrayIndex] = newValue;

		// Marking the neighbour ahead of the cursor as unknown makes GetRoundData stop there, so
		// the line never joins stale data. Backward clamps at index 0; None leaves the neighbours
		// untouched.
		switch(cursorDirection)
		{
			case CursorDirection.Forward:
				if(newArrayIndex + 1 < MAX_GRAPH_DATA)
					__GraphData[newArrayIndex + 1].Value = UNKNOWN_VALUE;
				break;
			case CursorDirection.Backward:
				__GraphData[Math.Max(newArrayIndex - 1, 0)].Value = UNKNOWN_VALUE;
				break;
		}

		// Проверяем границы изменения данных по сравнению с прошлыми данными.
		// Если не превышают предыдущее значение, то ни на что не влияют.
		if(__GraphData[newArrayIndex].Value <= __LastMaxBlockValue
			&& __AddValueCounter % 50 != 0)
		{
			// Reached only when the value does not exceed the last maximum and this is not every
			// 50th call. Every 50th call goes through CheckScale, so a falling maximum can still
			// shrink the vertical scale.
			if(lastPixelOfGraph != lastPixelOfGraphWithNewValue && lastPixelOfGraph > 0
				&& cursorDirection == CursorDirection.Forward)
			{
				--lastPixelOfGraph; // на случай перехода к границе, не вывести лишний раз
			}

			for(var i = lastPixelOfGraph; i <= lastPixelOfGraphWithNewValue; i++)
			{
				__GraphVertexLeft[i].X = (int)i + __DrawingRect.X;
				__GraphVertexRight[i].X = (int)i + __DrawingRect.X;

				GetRoundData((long)(i * __CurrentHScale),
					(long)((i + 1) * __CurrentHScale), out var progress1, out var progress2);

				var progressesEqual = progress1 == progress2;
				// Negative results are markers (-1 unknown, -2 skipped). They are stored as Y
				// unchanged so OnPaint can recognise them after truncation to int.
				if(progress1 < 0)
				{
					__GraphVertexLeft[i].Y = progress1;
					__GraphVertexRight[i].Y = progress1;
				}
				else
				{
					// Y grows downwards, so 0 maps to the bottom row. For rect Y 10, Height 100,
					// VScale 0.5 and value 100, this gives 10 + 100 - 50 - 1 = 59.
					__GraphVertexLeft[i].Y = __DrawingRect.Y
						+ __DrawingRect.Height - (progress1 * __CurrentVScale) - 1;

					// When this column's start is exactly one pixel off the previous column's end,
					// within one pixel of the last uncorrected end and at most 3 columns after it,
					// it snaps to the previous end. This removes one-pixel steps. The same rule
					// appears in ReScaleGraph, and both must stay in step.
					if(i > 0 && Math.Abs((int)__GraphVertexLeft[i].Y
						- (int)__GraphVertexRight[i - 1].Y) == 1
						&& Math.Abs(
							__GraphVertexLeft[i].Y - __LastNotCorrectedValue) < 1
						&& __LastNotCorrectedX >= i - 3)
					{
						__GraphVertexLeft[i].Y = __GraphVertexRight[i - 1].Y;
						if(progressesEqual)
						{
							__GraphVertexRight[i].Y = __GraphVertexLeft[i].Y;
						}
						else
						{
							__GraphVertexRight[i].Y = __DrawingRect.Y
								+ __DrawingRect.Height - (progress2 * __CurrentVScale) - 1;

							__LastNotCorrectedX = i;
							__LastNotCorrectedValue = __GraphVertexRight[i].Y;
						}
					}
					else
					{
						__GraphVertexRight[i].Y = __DrawingRect.Y
							+ __DrawingRect.Height - (progress2 * __CurrentVScale) - 1;

						__LastNotCorrectedX = i;
						__LastNotCorrectedValue = __GraphVertexRight[i].Y;
					}
				}

				// Сбрасываем данные для следующей позиции, чтобы не допустить
				// несоответствия раций скачка курсора
				switch(cursorDirection)
				{
					case CursorDirection.Forward:
						__GraphVertexLeft[i + 1].Y = UNKNOWN_VALUE;
						__GraphVertexRight[i + 1].Y = UNKNOWN_VALUE;
						break;
					case CursorDirection.Backward:
					{
						if(i - 1 > 0)
						{
							__GraphVertexLeft[i - 1].Y = UNKNOWN_VALUE;
							__GraphVertexRight[i - 1].Y = UNKNOWN_VALUE;
						}

						break;
					}
				}

				// The position line follows the last column processed.
				__CurrentPointerX = (int)i + __DrawingRect.X;
			}

			// Расчерчиваем изменения заново
			var changeAreaWidth = (int)(lastPixelOfGraphWithNewValue - lastPixelOfGraph);
			switch(cursorDirection)
			{
				case CursorDirection.Forward:
					// The repaint starts one column to the left because the segment from the
					// previous column's end into this column crosses the pixel boundary.
					Invalidate(new Rectangle((int)(lastPixelOfGraph - 1) + __DrawingRect.X,
						__DrawingRect.Y, 2 + changeAreaWidth, __DrawingRect.Height));
					break;
				case CursorDirection.Backward:
					// Если выходит за границу пиксела, то нужно полностью перерисовать
					// график, включая рассчет масштаба.
					if(lastPixelOfGraph != lastPixelOfGraphWithNewValue)
					{
						// A backward move across a pixel boundary can leave earlier columns
						// cleared, so the whole graph is rebuilt.
						ReScaleGraph();
						Invalidate();
					}
					else
						Invalidate(new Rectangle((int)lastPixelOfGraph + __DrawingRect.X,
							__DrawingRect.Y, 2 + changeAreaWidth, __DrawingRect.Height));
					break;
				case CursorDirection.None:
					Invalidate(new Rectangle((int)(lastPixelOfGraph - 1) + __DrawingRect.X,
						__DrawingRect.Y, 3 + changeAreaWidth, __DrawingRect.Height));
					break;
			}

			return;
		}

		// CheckScale rebuilds and invalidates only when one of the scales actually changed;
		// otherwise nothing is redrawn here.
		CheckScale(); // рассчитает новый масштаб и перерисует граф
	}

	/// <summary>
	/// Вычисляет значения для одного столбца графика по элементам кэша
	/// в диапазоне от <paramref name="x1"/> до <paramref name="x2"/>.
	/// </summary>
	/// <param name="x1">
	/// Начало диапазона.
	/// </param>
	/// <param name="x2">
	/// Конец диапазона. Элемент с номером
	/// <paramref name="x2"/> не будет включен в расчет, потому что
	/// расчетная область кода определяется как:
	/// <code>for(long i = x1 / BlockSize; i &lt; x2 / BlockSize; i++)</code>
	/// </param>
	/// <param name="ny1">
	/// Значение в начале столбца.
	/// </param>
	/// <param name="ny2">
	/// Значение в конце столбца.
	/// </param>
	private void GetRoundData(
		long x1,
		long x2,
		out long ny1,
		out long ny2)
	{
		// Cells past the cache hold no data, as AddValue drops blocks beyond it.
		if(x1 / __BlockSize >= MAX_GRAPH_DATA)
		{
			ny1 = ny2 = UNKNOWN_VALUE;
			return;
		}

		x2 = Math.Min(x2, MAX_GRAPH_DATA * __BlockSize);
		long average = 0, count = 0;
		long[] excH = new long[3], excC = new long[3];
		int excCount = 0;
		excH[excCount] = 0;
		excC[excCount] = 0;
		// Tolerance is 1% of the axis top, e.g. MaxY 2,000,000 gives 20,000.
		long deviation = (long)(__MaxY * 0.01);
		var cutOff = false;
		// Raw path, used when maximums are requested or there are fewer cache cells than pixel
		// columns. ny1 collects the largest value and ny2 the smallest. If the range holds no
		// cell, the first cell's value is returned as is, marker included.
		if(__ShowMaximums || __DrawingRect.Width > (__MaxX / __BlockSize))
		{
			ny1 = __GraphData[x1 / __BlockSize].Value;
			ny2 = __GraphData[x1 / __BlockSize].Value;
			for(var i = x1 / __BlockSize; i < x2 / __BlockSize; i++)
			{
				if(__GraphData[i].Value == UNKNOWN_VALUE)
				{
					ny1 = ny2 = UNKNOWN_VALUE;
					return;
				}

				if(__GraphData[i].Value == SKIPPED_VALUE)
					continue;

				// The ny1 < 0 test lets a real value replace a marker taken from the first cell.
				if(__GraphData[i].Value > ny1 || ny1 < 0)
					ny1 = __GraphData[i].Value;
				if(__GraphData[i].Value < ny2)
					ny2 = __GraphData[i].Value;
			}

			// Если одно из значений < 0 или оба значения < 0.
			if(ny1 > 0 && ny2 < 0)
				ny2 = ny1;
			// When both are negative, both carry ny2, so the column holds a single marker.
			if(ny2 < 0 && ny1 < 0)
				ny1 = ny2;
			return;
		}

		// Averaging path. It groups consecutive values into at most 3 runs; a value joins the
		// current run while it stays within deviation of that run's mean.
		for(var i = x1 / __BlockSize; i < x2 / __BlockSize; i++)
		{
			if(__GraphData[i].Value == UNKNOWN_VALUE)
			{
				ny1 = ny2 = UNKNOWN_VALUE;
				return;
			}

			if(__GraphData[i].Value == SKIPPED_VALUE)
				continue;
			if(excC[excCount] == 0)
			{
				excH[excCount] = __GraphData[i].Value;
				excC[excCount] = 1;
				continue;
			}

			if(Math.Abs(__GraphData[i].Value - excH[excCount] / excC[excCount])
				< deviation)
			{
				excH[excCount] += __GraphData[i].Value;
				excC[excCount]++;
				continue;
			}

			// A value above excH, which holds the run's running sum, stops grouping and falls back
			// to the plain average.
			if(__GraphData[i].Value > excH[excCount])
			{
				cutOff = true;
				break;
			}

			// A drop opens a new run. A third break stops grouping and falls back to the plain
			// average.
			excCount++; // the fling is too sharp
			if(excCount >= 3)
			{
				cutOff = true;
				break;
			}

			excH[excCount] = __GraphData[i].Value;
			excC[excCount] = 1;
		}

		// A single run gives a flat column at its mean. No run at all (only skipped cells) gives
		// UNKNOWN.
		if(excCount == 0)
		{
			if(excC[0] == 0)
			{
				ny1 = ny2 = UNKNOWN_VALUE;
				return;
			}

			ny1 = ny2 = excH[0] / excC[0];
			return;
		}

		// Two or three runs draw the column as a step from the first run's mean to the last run's
		// mean.
		if(!cutOff && excCount < 3)
		{
			ny1 = excH[0] / excC[0];
			ny2 = excH[excCount] / excC[excCount];
			return;
		}

		// Plain average of all non-skipped cells. Any unknown cell still makes the whole column
		// unknown.
		for(var i = x1 / __BlockSize; i < x2 / __BlockSize; i++)
		{
			if(__GraphData[i].Value == UNKNOWN_VALUE)
			{
				ny1 = ny2 = UNKNOWN_VALUE;
				return;
			}

			if(__GraphData[i].Value == SKIPPED_VALUE)
				continue;
			average += __GraphData[i].Value;
			count++;
		}

		if(count == 0)
		{
			ny1 = ny2 = UNKNOWN_VALUE;
			return;
		}

		ny1 = ny2 = average / count;
	}

	/// <summary>
	/// Вычисляет множитель для размера.
	/// </summary>
	/// <returns>
	/// Множитель для быстрого определения значений шкалы по координате
	/// <c>return</c> = 0 при <see cref="__MaxX" /> = 0.
	/// </returns>
	private float GetCurrentVScale()
	{
		if(__MaxX == 0)
			return 0;

		// Scans cells 0 to MaxX / BlockSize - 1 for the largest value. Markers are negative and
		// never win.
		long maxY = __GraphData[0].Value;
		if(__BlockSize == 0)
			return (float)__DrawingRect.Height / maxY;

		for(var i = 1; i < Math.Min(__MaxX / __BlockSize, MAX_GRAPH_DATA); i++)
		{
			if(__GraphData[i].Value > maxY)
				maxY = __GraphData[i].Value;
		}

		// AddValue compares new values with this to decide whether the scale may grow.
		__LastMaxBlockValue = maxY;

		if(maxY <= 0)
		{
			__MaxY = 0;
			return 0;
		}

		// Adds 10% headroom above the peak, e.g. 900,000 becomes 990,000.
		maxY = (long)(maxY * 1.1);
		// MinMaxY sets a lower bound for the axis top and applies after the headroom.
		if(__MinMaxY != -1 && __MinMaxY > maxY)
			maxY = __MinMaxY;

		if(!__UseCustomMeasure)
		{
			__Divider = RecalcMeasures(maxY);
		}
		else
		{
			__Divider = 1;
		} // если задано снаружи, не подбирать

		__MaxY = maxY;
		// Pixels per unit. For Height 200 and maxY 990,000 this is about 0.000202.
		return (float)__DrawingRect.Height / maxY;
	}

	/// <summary>
	/// Uses decimal thresholds. A maximum of exactly 1,000,000 still shows as KB/s.
	/// </summary>
	private int RecalcMeasures(long maxValue)
	{
		int measureDivider;
		if(maxValue > 1000 * 1000)
		{
			measureDivider = 1000 * 1000;
			__Measure = "MB/s";
		}
		else if(maxValue > 1000)
		{
			measureDivider = 1000;
			__Measure = "KB/s";
		}
		else
		{
			measureDivider = 1;
			__Measure = "B/s";
		}
		return measureDivider;
	}

	/// <summary>
	/// Пересчитывает размеры графика при его изменении, чтобы он соответсвовал
	/// рассчетам.
	/// </summary>
	/// <returns><see langword="true" />, если нужно перерисовывать график.</returns>
	private bool CheckScale()
	{
		if(__BlockSize == 0)
			return true;

		// Units per pixel column, e.g. MaxX 100000 over width 500 gives 200.
		var hScale = (float)__MaxX / __DrawingRect.Width;
		var vScale = GetCurrentVScale();

		// Compared exactly, so any change in either scale triggers a full rebuild. The return
		// value tells OnSizeChanged whether guides were already recalculated.
		if(hScale != __CurrentHScale || vScale != __CurrentVScale)
		{
			__CurrentVScale = vScale;
			__CurrentHScale = hScale;
			ReScaleGraph();
			return true;
		}

		return false;
	}

	/// <summary>
	/// Перерисовывает график при любых изменениях свойств для элемента,
	/// после чего запрашивает перерисовывание с помощью метода
	/// <see cref="OnPaint" /> (<see cref="Invalidate()" />).
	/// </summary>
	private void ReScaleGraph()
	{
		// Local counterparts of __LastNotCorrectedValue and __LastNotCorrectedX, restarted for
		// each full pass.
		var lastNotCorrectedValue = 0f;
		long lastNotCorrectedX = 0;

		// первый проход по всем элементам графика
		for(var x = 0; x < __DrawingRect.Width; x++)
		{
			__GraphVertexLeft[x].X = x + __DrawingRect.X;
			__GraphVertexRight[x].X = x + __DrawingRect.X;

			GetRoundData((long)(x * __CurrentHScale),
				(long)((x + 1) * __CurrentHScale), out var progress1, out var progress2);

			if(progress1 < 0)
			{
				__GraphVertexLeft[x].Y = progress1;
				__GraphVertexRight[x].Y = progress1;
				continue;
			}

			var progressesEqual = progress1 == progress2;
			// Этот блок нельзя выносить в условия ниже, потому что второй выбор
			// зависит от того, что выставлено в Left
			__GraphVertexLeft[x].Y = __DrawingRect.Y +
				__DrawingRect.Height - (progress1 * __CurrentVScale) - 1;

			// Проверка границ для условия ниже, чтобы корректно выводить края
			if(x > 0 && Math.Abs(
				(int)__GraphVertexLeft[x].Y - (int)__GraphVertexRight[x - 1].Y) == 1 &&
				Math.Abs(__GraphVertexLeft[x].Y - lastNotCorrectedValue) < 1 &&
				lastNotCorrectedX >= x - 3)
			{
				// Same snapping rule as in AddValue, using the local lastNotCorrectedValue and
				// lastNotCorrectedX in place of the persistent fields.
				__GraphVertexLeft[x].Y = __GraphVertexRight[x - 1].Y;
				if(progressesEqual)
				{
					__GraphVertexRight[x].Y = __GraphVertexLeft[x].Y;
					continue;
				}

				__GraphVertexRight[x].Y = __DrawingRect.Y
					+ __DrawingRect.Height - (progress2 * __CurrentVScale) - 1;

				lastNotCorrectedX = x;
				lastNotCorrectedValue = __GraphVertexRight[x].Y;
				continue;
			}

			__GraphVertexRight[x].Y = __DrawingRect.Y
				+ __DrawingRect.Height - (progress2 * __CurrentVScale) - 1;

			lastNotCorrectedX = x;
			lastNotCorrectedValue = __GraphVertexRight[x].Y;
		}

		ReCalcGuides();
		Invalidate();
	}

	/// <summary>
	/// Рассчитывает линии сетки по текущему масштабу шкалы, с учетом граничных
	/// значений.
	/// </summary>
	private void ReCalcGuides()
	{
		// Всегда ставим 5 вертикальных линий
		__VGuidesCount = MAX_VERTICAL_GUIDES;
		int i;
		// Count + 1 entries cover both edges. For X 56 and width 500 they are 56, 156, ..., 556.
		for(i = 0; i <= __VGuidesCount; i++)
		{
			__VGuides[i] =
				i * __DrawingRect.Width / __VGuidesCount + __DrawingRect.X;
		}

		// Для шкалы может показываться целое число, поэтому
		// нужно брать число, которое округляется лучше
		if(__MaxY == 0)
		{
			__HGuidesCount = MAX_HORIZONTAL_GUIDES;
			for(i = 0; i <= __HGuidesCount; i++)
			{
				__HGuides[i] = __DrawingRect.Y + __DrawingRect.Height -
					(i * __DrawingRect.Height / __HGuidesCount);
			}

			return;
		}

		// Выбор по максимальному значению по логарифму 
		var reducedMaxY = __MaxY;
		long toAdd = 1;
		while(reducedMaxY > 10)
		{
			reducedMaxY /= 10;
			toAdd *= 10;
		}

		var step = toAdd;
		while((__MaxY / step) > MAX_HORIZONTAL_GUIDES)
			step += toAdd;

		// Иногда кол-во линий может быть меньше константы, из-за округления
		// до целых чисел. Нужно бороться с этим.
		__HGuidesCount = (int)(__MaxY / step) + 1;
		// Halves the step while fewer than 5 lines fit. For MaxY 22 the step 10 gives 3 lines, and
		// step 5 gives 5 lines.
		while(__HGuidesCount < MAX_VERTICAL_GUIDES && step > 1)
		{
			step /= 2;
			__HGuidesCount = (int)(__MaxY / step) + 1;
		}

		for(var j = 0; j < __HGuidesCount; j++)
		{
			// Offsets are scaled by MaxY. Captions keep raw units and are divided only when drawn.
			var offset = (int)((float)(j * step * __DrawingRect.Height) / __MaxY);
			__HGuides[j] = __DrawingRect.Y + __DrawingRect.Height - offset;
			__HGuideCaptions[j] = j * step;
		}
	}

	/// <summary>
	/// Вызывает пересчет масштаба при изменении размеров компонента,
	/// после чего вызывает <see cref="OnPaint" /> (<see cref="Invalidate()" />).
	/// </summary>
	protected override void OnSizeChanged(EventArgs e)
	{
		if(!__MinimalView)
		{
			// Margins are measured in character cells: 7 widths left, RightMargin widths right, 1
			// height top and 1.5 heights bottom for the X captions.
			__DrawingRect.X = (int)(__FontChrWidth * LEFT_MARGIN);
			__DrawingRect.Y = (int)(__FontChrHeight * TOP_MARGIN);
			__DrawingRect.Width = Width
				- __DrawingRect.X
				- (int)(__FontChrWidth * RightMargin);
			__DrawingRect.Height = Height
				- __DrawingRect.Y
				- (int)(__FontChrHeight * BOTTOM_MARGIN);
			// Keeps at least 10 pixels in each direction.
			if(__DrawingRect.Height < MAX_HORIZONTAL_GUIDES)
				__DrawingRect.Height = MAX_HORIZONTAL_GUIDES;
			if(__DrawingRect.Width < MAX_HORIZONTAL_GUIDES)
				__DrawingRect.Width = MAX_HORIZONTAL_GUIDES;
			__GraphBorder.X = __DrawingRect.X - 1;
			__GraphBorder.Y = __DrawingRect.Y - 1;
			__GraphBorder.Width = __DrawingRect.Width + 1;
			__GraphBorder.Height = __DrawingRect.Height + 1;
		}
		else
		{
			// Смещения нет
			__DrawingRect.X = 1;
			__DrawingRect.Y = 1;
			__DrawingRect.Width = Width - 1;
			__DrawingRect.Height = Height - 1;
			// Если будет значение меньше 0, то не получится рисование.
			if(__DrawingRect.Height < 0)
				__DrawingRect.Height = 0;
			if(__DrawingRect.Width < 0)
				__DrawingRect.Width = 0;
			__GraphBorder.X = __DrawingRect.X - 1;
			__GraphBorder.Y = __DrawingRect.Y - 1;
			__GraphBorder.Width = __DrawingRect.Width + 1;
			__GraphBorder.Height = __DrawingRect.Height + 1;
		}

		// Guides still need the new rect when the scales did not change.
		if(!CheckScale())
			ReCalcGuides();

		Invalidate();
	}

	/// <summary>
	/// Фон не рисуется отдельно, он заливается в <see cref="OnPaint" />.
	/// </summary>
	/// <param name="pevent">Не используется.</param>
	protected override void OnPaintBackground(PaintEventArgs pevent)
	{
	}

	/// <summary>
	/// Рисует график с заданными параметрами.
	/// </summary>
	protected override void OnPaint(PaintEventArgs pe)
	{
		// Only the clip area is filled, because OnPaintBackground paints nothing.
		pe.Graphics.FillRectangle(__ColorScheme.ColorBackground, pe.ClipRectangle);
		// Starts at 1, because the left edge coincides with the border.
		for(var i = 1; i <= __VGuidesCount; i++)
		{
			// Ограничиваем вывод вертикальных сеток
			if(pe.ClipRectangle.X <= __VGuides[i] &&
				pe.ClipRectangle.X + pe.ClipRectangle.Width > __VGuides[i])
			{
				pe.Graphics.DrawLine(__ColorScheme.VGuidePen,
					__VGuides[i], __DrawingRect.Y, __VGuides[i],
					__DrawingRect.Y + __DrawingRect.Height);
			}
		}

		int clipX1 = Math.Max(pe.ClipRectangle.X, __DrawingRect.X),
			clipX2 = Math.Min(pe.ClipRectangle.X + pe.ClipRectangle.Width,
				__DrawingRect.X + __DrawingRect.Width);
		// Starts at 1, because the baseline coincides with the border.
		for(var i = 1; i < __HGuidesCount; i++)
		{
			pe.Graphics.DrawLine(__ColorScheme.HGuidePen,
				clipX1, __HGuides[i], clipX2, __HGuides[i]);
		}

		if(__ShowCurrentPosition && __CurrentPointerX >= pe.ClipRectangle.X
			&& __CurrentPointerX <
			pe.ClipRectangle.X + pe.ClipRectangle.Width)
		{
			pe.Graphics.DrawLine(__ColorScheme.DrawingLinePen,
				__CurrentPointerX, __DrawingRect.Y,
				__CurrentPointerX, __DrawingRect.Y + __DrawingRect.Height);
		}

		// Clipping to the drawing rect keeps segments from spilling into the caption margins.
		pe.Graphics.Clip = new Region(__DrawingRect);
		// Starts one column left of the clip so the segment entering the clip from the previous
		// column is drawn.
		for(var i = pe.ClipRectangle.X - 1 - __DrawingRect.X;
			i < pe.ClipRectangle.X + pe.ClipRectangle.Width - __DrawingRect.X;
			i++)
		{
			if(i < 0)
				continue;
			if(i > __DrawingRect.Width)
				break;

			if(!__ShowMaximums)
			{
				var left = __GraphVertexLeft[i];
				var right = __GraphVertexRight[i];
				var nextLeft = __GraphVertexLeft[i + 1];

				// Truncated so marker tests and lines fall on whole pixels.
				left.Y = (int)left.Y;
				right.Y = (int)right.Y;
				nextLeft.Y = (int)nextLeft.Y;

				if(left.Y == UNKNOWN_VALUE || nextLeft.Y == UNKNOWN_VALUE)
					continue;
				// The vertical step is drawn only when the column's start and end differ.
				if(left.Y != right.Y)
					pe.Graphics.DrawLine(__ColorScheme.GraphPen, left, right);
				pe.Graphics.DrawLine(__ColorScheme.GraphPen, right, nextLeft);
				continue;
			}

			// Maximums mode draws each column from its own vertices and joins it to the previous
			// column's start.
			PointF prevLeft;
			PointF prevRight;
			if(i > 0)
			{
				prevLeft = __GraphVertexLeft[i - 1];
				prevRight = __GraphVertexRight[i - 1];
			}
			else
			{
				prevLeft = __GraphVertexLeft[i];
				prevRight = __GraphVertexRight[i];
			}

			var leftVertex = __GraphVertexLeft[i];
			var rightVertex = __GraphVertexRight[i];

			prevLeft.Y = (int)prevLeft.Y;
			prevRight.Y = (int)prevRight.Y;
			leftVertex.Y = (int)leftVertex.Y;
			rightVertex.Y = (int)rightVertex.Y;

			if(prevLeft.Y != UNKNOWN_VALUE && leftVertex.Y != UNKNOWN_VALUE)
			{
				if(prevLeft.Y != SKIPPED_VALUE && leftVertex.Y != SKIPPED_VALUE
					&& prevLeft.Y >= 0 && leftVertex.Y >= 0)
				{
					pe.Graphics.DrawLine(__ColorScheme.GraphPen, leftVertex, rightVertex);
					pe.Graphics.DrawLine(__ColorScheme.GraphPen, prevLeft, rightVertex);
				}
			}
		}

		pe.Graphics.Clip = new Region(pe.ClipRectangle);
		// Border and captions are redrawn only when the clip reaches outside the drawing rect.
		// Partial invalidations from AddValue skip them.
		if(!__DrawingRect.Contains(pe.ClipRectangle))
		{
			pe.Graphics.DrawRectangle(__ColorScheme.DrawingRectPen, __GraphBorder);
			if(!__MinimalView)
				DrawGuidesCaptions(pe.Graphics);
		}
	}

	/// <summary>
	/// Рисует надписи для осевых линий.
	/// </summary>
	/// <param name="graphics">
	/// Выбранная графикой панель.
	/// </param>
	private void DrawGuidesCaptions(Graphics graphics)
	{
		// Captions run left to right; one that would overlap the previous caption is skipped.
		var rightCaptionBorder = 0;
		// Подписи для X
		for(var i = 0; i <= __VGuidesCount; i++)
		{
			if(__VGuidesCount == 0)
				break;
			if(__VGuideCaptionDivider == 0)
				break;

			// For MaxX 100000, 5 guides and divider 1000, guide 1 reads 20.
			var value = (long)((i * __MaxX) / __VGuidesCount / VGuideCaptionDivider);
			var s = value.ToString("N0");
			if(i == __VGuidesCount)
				s += " " + __HorizontalMeasure;

			var sizeM = graphics.MeasureString(s, Font);
			// Рисуем подпись только если она не накладывается на предыдущую
			if(__VGuides[i] - sizeM.Width / 2 > rightCaptionBorder)
			{
				graphics.DrawString(s, Font, __ColorScheme.GuideCaptionBrush,
					new PointF(__VGuides[i] - sizeM.Width / 2,
						__DrawingRect.Y + __DrawingRect.Height + (sizeM.Height / 3)));
				rightCaptionBorder = (int)(__VGuides[i] + sizeM.Width / 2);
			}

			// With MaxX 0 only the first caption is drawn.
			if(__MaxX == 0)
				break;
		}

		// Y captions run bottom up with the same overlap rule.
		var topCaptionBorder = Height;
		for(var i = 0; i < __HGuidesCount; i++)
		{
			if(__HGuidesCount == 0)
				break;

			var s = OnFormatYString(__HGuideCaptions[i]);
			// Центруется по вертикали относительно линии
			var sizeM = graphics.MeasureString(s, Font);
			// Рисуем подпись только если она не накладывается на предыдущую
			if(__HGuides[i] + sizeM.Height / 2 < topCaptionBorder)
			{
				graphics.DrawString(s, Font, __ColorScheme.GuideCaptionBrush,
					new PointF(__DrawingRect.X - sizeM.Width - __FontChrWidth,
						__HGuides[i] - sizeM.Height / 2));
				topCaptionBorder = (int)(__HGuides[i] - sizeM.Height / 2);
			}

			if(__MaxY == 0)
				break;
		}

		var captionMeasure = graphics.MeasureString(__Measure, Font);
		graphics.DrawString(__Measure, Font, __ColorScheme.MeasureBrush,
			new PointF(__FontChrWidth / 2,
				__DrawingRect.Y - captionMeasure.Height / 2));
	}

	/// <summary>
	/// Форматирует подпись оси Y с учетом текущего делителя единиц измерения.
	/// </summary>
	private string OnFormatYString(long value)
	{
		// Value 500 with divider 1000 gives "0.5". The decimal form uses the current culture, the
		// whole form the invariant one.
		var intR = (int)(value / __Divider);
		var preciseR = (float)value / __Divider;
		//	Если выбранное целое значение равно 0, то выводится с точностью до 1 знака.
		//	Если линий больше, чем целых делений, то тоже выводим с точностью
		//	до 1 знака.
		return intR == 0 && preciseR >= 0.1 || __HGuidesCount > __MaxY / __Divider ?
			preciseR.ToString("0.0") :
			intR.ToString(CultureInfo.InvariantCulture);
	}

	/// <summary>
	/// CheckScale does nothing while blockSize is 0.
	/// </summary>
	public void InitGraph(uint blockSize, long maxX)
	{
		__MaxX = maxX;
		__BlockSize = blockSize;
		CheckScale();
	}

	#endregion


	#region Constructors and destructors

	/// <summary>
	/// Initializes a new instance of the <see cref="SpeedGraph" /> class.
	/// </summary>
	public SpeedGraph()
	{
		// Together with the empty OnPaintBackground this avoids flicker.
		DoubleBuffered = true;

		// Выделяем память под хранение значений.
		__GraphData = new DataPoint[MAX_GRAPH_DATA];
		// Сброс данных в ClearValues, чтобы было проще перезапускать массив.
		ClearValues();
		__HGuides = new int[MAX_HORIZONTAL_GUIDES + 1];
		__HGuideCaptions = new long[MAX_HORIZONTAL_GUIDES + 1];
		__VGuides = new int[MAX_VERTICAL_GUIDES + 1];
		MouseMove += SpeedGraph_MouseMove;
		// Set before measuring, because the margins in OnSizeChanged are multiples of these
		// character sizes.
		Font = new Font(new FontFamily(FONT_FAMILY), FONT_SIZE);
		using var g = CreateGraphics();
		var measure = g.MeasureString("0", Font);
		__FontChrWidth = measure.Width;
		__FontChrHeight = measure.Height;
	}

	protected override void Dispose(bool disposing)
	{
		__GraphData = null;
		__HGuideCaptions = null;
		__GraphVertexLeft = null;
		__GraphVertexRight = null;
		base.Dispose(disposing);
	}

	/// <summary>
	/// Функция-обработчик события <see cref="Control.MouseMove" />.
	/// Выводит сообщение о текущем номере сектора.
	/// </summary>
	private void SpeedGraph_MouseMove(object sender, MouseEventArgs e)
	{
		if(__MouseToolTipX != e.X || __MouseToolTipY != e.Y)
		{
			// For rect X 56, mouse X 306, width 500 and MaxX 100000 this gives 50,000.
			var sectorNumber = (double)((e.X - __DrawingRect.X) * __MaxX) / __DrawingRect.Width;

			if(sectorNumber >= 0 && sectorNumber <= __MaxX)
			{
				// A new ToolTip is created on each change of position inside the graph.
				__SectorNumberToolTip?.Dispose();
				__SectorNumberToolTip = new ToolTip();
				__SectorNumberToolTip.SetToolTip(this, sectorNumber.ToString("N0"));
				__MouseToolTipX = e.X;
				__MouseToolTipY = e.Y;
			}
			else
			{
				// Outside the X range the hint is hidden.
				__SectorNumberToolTip.Hide(this);
			}
		}
	}

	#endregion
}
