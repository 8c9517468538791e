/*
 * Shows parsed disk-sector templates as a WPF tree. Callers reset the control with
 * InitializeRootCollection, add each parsed root through InitializeParsedDataControl, then call
 * ApplyChangedAfterFilling to select a root. Roots are kept sorted by offset in two parallel
 * lists, short captions for the combo box and the full nodes, so one index addresses both.
 * Selecting a root rebuilds TemplateContent by walking its child nodes and assigning running byte
 * offsets. Clicking a tree row publishes its absolute offset and length, and clicking a link field
 * works out a target sector and raises the navigation events.
 */
#region Using directives

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;

using Common;
using NetFSTools;


#endregion


namespace GUILib.SectorTemplates
{
	/// <summary>
	/// Логика взаимодействия для ParsedDataControl.xaml
	/// </summary>
	public partial class ParsedDataControl : ITemplateDisplayMethod, INotifyPropertyChanged
	{
		#region Внутренние поля

		/// <summary>
		/// Starts false; the constructor sets it to true, which only stores the flag because the
		/// true path never touches TemplateContent.
		/// </summary>
		private bool							__IsLinkClickable = false;
		/// <summary>
		/// Read from the first Master Boot Record root whose nested field parses, and stays 0 until
		/// then; it is passed as the second argument when converting Extended Boot Record links.
		/// </summary>
		private long							__FirstEbrEntrySector;

		/// <summary>
		/// Running byte offset within the current root while FillTemplateRecursively walks it;
		/// DisplayTemplate resets it to 0, so tree offsets are relative to the root.
		/// </summary>
		private uint							__Offset;

		private double							__ColumnValueMaxWidth;


		// Дерево элементов заголовка
		private TemplateNodeItem				__TemplateContent;

		// Толстый список используется как вспомогательная структура для формирования иерархии
		private List<ITemplateNode>				__TreeViewHelperCollection;


		/// <summary>
		/// Filled by DoTreeViewItemSelection before SelectTemplateItem is raised, so handlers read
		/// the absolute offset and length from it.
		/// </summary>
		private SelectedTemplateData			__SelectedTemplateInfo;

		/// <summary>
		/// Kept sorted by Offset and index-aligned with __TreeViewHelperCollection: AddNodeCaption
		/// picks the position and InitializeParsedDataControl inserts the node at the same index.
		/// </summary>
		private ObservableCollection<RootListItem> __RootShortInfoCollection;

		/// <summary>
		/// -1 means no root is selected; the public setter never stores a negative value.
		/// </summary>
		private int								__SelectedTemplateRootIndex = -1;

		#endregion


		#region Конструкторы

		public ParsedDataControl ()
		{
			InitializeComponent ();
			ApplyTemplate ();

			__RootShortInfoCollection = new ObservableCollection<RootListItem> ();

			IsLinkClickable = true;
		}

		#endregion


		#region Клиентские свойства

		public TemplateNodeItem TemplateContent
		{
			get => __TemplateContent;
			set
			{
				__TemplateContent = value;
				OnPropertyChanged (nameof(TemplateContent));
			}
		}

		/// <summary>
		/// Отвечает за поддержку перехода по линкам в TreeViewe
		/// </summary>
		public bool IsLinkClickable
		{
			get => __IsLinkClickable;
			set
			{
				// Turning links off clears IsSectorLink only on the second level of the tree, the
				// children of TemplateContent's items; turning them on changes no item, and a
				// rebuilt tree takes its link flags from the fields again.
				if ( !value)
				{
					foreach (var templateItem in TemplateContent.SubItems)
					{
						foreach (var templateSubItem in templateItem.SubItems)
						{
							templateSubItem.IsSectorLink = value;
						}
					}
				}

				__IsLinkClickable = value;
				OnPropertyChanged();
			}
		}

		public double ColumnValueMaxWidth
		{
			get => __ColumnValueMaxWidth;

			set
			{
				__ColumnValueMaxWidth = value;
				OnPropertyChanged();
			}
		}


		public ObservableCollection<RootListItem>
			RootShortInfoCollection => __RootShortInfoCollection;


		public SelectedTemplateData
			SelectedTemplateInfo => __SelectedTemplateInfo;

		#endregion


		#region Вспомогательные методы

		/// <summary>
		/// Обычный метод, который обновляет параметры вызывается
		/// после следующих событий
		/// - соответствующий событию LayoutUpdate
		/// - изменения текущей миграции
		/// </summary>
		private void ChangeColumnValueMaxWidth ()
		{
			// A hidden control reports 0 and skips the layout lookup.
			if (Visibility != Visibility.Visible)
			{
				ColumnValueMaxWidth = 0;

				return;
			}

			var rowGrid = UIHelper.FindElementByName <Grid> (TreeView, "HierarchicalDataTemplateGrid");

			// Starts from the control width less a fixed 60 and subtracts every column of the row
			// template except the last; e.g. width 500 with columns 80, 120 and a last column
			// gives 500 − 60 − 200 = 240.
			double valueWidth = ActualWidth - 60;

			var columns = rowGrid?.ColumnDefinitions;

			if (columns?.Count > 1)
			{
				for (int i = 0; i < columns.Count - 1; i++)
				{
					valueWidth -= columns[i].ActualWidth;
				}
			}

			const double minValue = 100;
			// Never below 100: width 300 with the same columns gives 40, which is raised to 100.
			if (valueWidth <= minValue)
			{
				valueWidth = minValue;
			}

			ColumnValueMaxWidth = valueWidth;
		}


		public string SelectedTemplateRootName
		{
			get
			{
				// Empty text when nothing is selected or the index is past the end of the
				// captions.
				if (__SelectedTemplateRootIndex < 0 || __SelectedTemplateRootIndex >= __RootShortInfoCollection.Count)
				{
					return string.Empty;
				}

				return __RootShortInfoCollection[__SelectedTemplateRootIndex].FullName;
			}
		}


		/// <summary>
		/// Выбранный индекс в комбо-боксе шаблонов
		/// </summary>
		[Bindable (true)]
		public int SelectedTemplateRootIndex
		{
			get => __SelectedTemplateRootIndex;

			set
			{
				// The check runs before clamping, so assigning -1 while index 0 is selected still
				// rebuilds the tree.
				if (__SelectedTemplateRootIndex == value)
				{
					return;
				}

				// Negative values become 0, so an offset that was not found (index -1) selects the
				// first root.
				__SelectedTemplateRootIndex = value > 0
					? value
					: 0;

				// Order matters: the tree is rebuilt first, then its first row is selected and the
				// column width is recomputed against the new rows.
				DisplayTemplate (__SelectedTemplateRootIndex);
				SelectTreeViewItemByIndex (0);
				ChangeColumnValueMaxWidth ();

				OnPropertyChanged ();
				OnPropertyChanged (nameof(SelectedTemplateRootName));
			}
		}


		/// <summary>
		///  Добавляет в коллекцию комбо-бокса новое название шаблона.
		/// </summary>
		private void AddNodeCaption (ITemplateNode rootNode, long hexOffset, out int index)
		{
			var item = new RootListItem
			           {
				           Name       = rootNode.Name,
				           Offset     = hexOffset,
				           SectorSize = rootNode.Data.Length
			           };

			// Finds the first caption with a larger Offset and inserts before it, keeping
			// ascending order with equal offsets in arrival order; e.g. offsets 0 and 2048 plus a
			// new 1024 give index 1, while -1 means append.
			index =
				__RootShortInfoCollection.IndexOf (
					__RootShortInfoCollection.FirstOrDefault (x => x.Offset > item.Offset));

			if (index == -1)
			{
				__RootShortInfoCollection.Add (item);
			}
			else
			{
				__RootShortInfoCollection.Insert (index, item);
			}
		}


		/// <summary>
		/// Осуществляет рекурсивное построение иерархии дерева
		/// </summary>
		private void FillTemplateRecursively (TemplateNodeItem node,
		                                      IReadOnlyList <ITemplateNode> list)
		{
			// A null child list ends the recursion at leaf nodes.
			if (list == null ||
			    node == null)
			{
				return;
			}

			foreach (var innerNode in list)
			{
				// Array nodes add no row of their own; their children are attached to the current
				// parent, flattening the array into it.
				if (innerNode.TemplateNodeType != NodeType.Array)
				{
					var newNode = InitialiazeTemplateNodeItem (innerNode);

					// The offset advances after the row is created, so each row keeps its start
					// offset; e.g. fields of length 4 and 2 get 0000 and 0004 and leave the offset
					// at 6, while group rows advance it only through their children.
					if (innerNode.TemplateNodeType == NodeType.Field ||
					    innerNode.TemplateNodeType == NodeType.UnusedField ||
					    innerNode.TemplateNodeType == NodeType.UnusedSpace)
					{
						__Offset += innerNode.Length;
					}

					// Unnamed nodes give null and are skipped along with their children, though a
					// skipped field still advanced the offset above.
					if (newNode != null)
					{
						node.SubItems.Add (newNode);

						if (innerNode.ChildNodes != null && innerNode.ChildNodes.Count > 0)
						{
							// A group's Length is replaced by the sum of its children's lengths;
							// the row built just above keeps the length read before this update.
							innerNode.Length =
								(uint) innerNode.ChildNodes.
									Sum (x => x.Length);

							FillTemplateRecursively (newNode, innerNode.ChildNodes);
						}
					}
				}
				else if (innerNode.ChildNodes != null && innerNode.ChildNodes.Count > 0)
				{
					FillTemplateRecursively (node, innerNode.ChildNodes);
				}
			}
		}


		/// <summary>
		/// Осуществляет инициализацию дерева
		/// </summary>
		/// <param name="index">индекс в толстом списке заполняется __RootShortInfoCollection</param>
		private void DisplayTemplate (int index)
		{
			if (index < 0)
			{
				index = 0;
			}

			// Nothing changes until roots exist and the index is in range, so the previous tree
			// stays displayed.
			if (__TreeViewHelperCollection == null ||
			    __TreeViewHelperCollection.Count <= index)
			{
				return;
			}

			// A fresh root item replaces the tree so bindings see a new TemplateContent; only its
			// children become visible rows.
			TemplateContent = new TemplateNodeItem ();
			__Offset        = 0;
			FillTemplateRecursively (TemplateContent, __TreeViewHelperCollection[index].ChildNodes);
		}


		/// <summary>
		/// Показывает возможность взаимодействия с контролом (ошибка/успешно)
		/// </summary>
		[Bindable (true)]
		public bool IsControlEnabled => __RootShortInfoCollection?.Count > 0;


		/// <summary>
		/// Избавляет от лишних кликов. Какие именно корневые шаблоны включены значение не имеет (мбр/ омбр+амбр...)
		/// </summary>
		[Bindable (true)]
		public bool HasMultipleRoots => __RootShortInfoCollection?.Count > 1;


		/// <summary>
		/// Выделяет элемент(сектор) в дереве при переключении метра на другую дорожку
		/// </summary>
		private void SelectTreeViewItemByIndex (int index)
		{
			if (TreeView?.Items == null ||
			    TreeView?.Items.Count <= 0)
			{
				return;
			}

			// Anything that is not a TemplateNodeItem is left unselected.
			if (TreeView?.Items[index] is not TemplateNodeItem selectedItem)
			{
				return;
			}

			// Selection goes through the item's IsSelected property, which raises PropertyChanged
			// for the view.
			selectedItem.IsSelected = true;
		}


		/// <summary>
		/// Falls back to 0 when the selected index is past the end of the captions.
		/// </summary>
		private long SelectedRootTemplateOffset
			=> __RootShortInfoCollection.Count <= __SelectedTemplateRootIndex
				   ? 0
				   : __RootShortInfoCollection[__SelectedTemplateRootIndex].Offset;


		private void SelectItemTemplate (object sender)
		{
			if (sender == null)
			{
				return;
			}

			if (sender is System.Windows.Controls.TreeView view)
			{
				if (view.SelectedItem is not TemplateNodeItem selected)
				{
					return;
				}

				DoTreeViewItemSelection (selected);
			}
		}


		private void DoTreeViewItemSelection (TemplateNodeItem item)
		{
			if (__RootShortInfoCollection.Count > __SelectedTemplateRootIndex)
			{
				// Absolute offset is the root's Offset plus the row's relative offset; e.g. root
				// 1024 and row 0x1A give 1050.
				__SelectedTemplateInfo.Offset = (ulong) SelectedRootTemplateOffset +
				                                item?.OffsetRealValue ?? 0;
			}

			// Stores length minus one, so a 4-byte field gives 3.
			__SelectedTemplateInfo.SelectedValueLength = (uint) (item?.Length ?? 0) - 1;

			SelectTemplateItem?.Invoke (this, EventArgs.Empty);
		}

		#endregion


		#region Обработчики событий

		private void TreeView_OnGotFocus (object sender, System.Windows.RoutedEventArgs e)
		{
			SelectItemTemplate (sender);
		}


		private void ValueField_Click (object sender, System.Windows.RoutedEventArgs e)
		{
			// Only rows marked as sector links react, and their value text must parse as a number
			// in NumberStyles.Number form.
			if ((sender as Hyperlink)?.DataContext is not TemplateNodeItem item ||
			    !item.IsSectorLink)
			{
				return;
			}

			var linkValue = long.Parse (item.Value, NumberStyles.Number);

			string rootTemplateName = __RootShortInfoCollection[__SelectedTemplateRootIndex].Name;

			long sectorToMigrateTo;
			// Extended Boot Record roots convert through the field's own LinkValueToSector, with
			// the first EBR entry sector as its second argument.
			if (item.LinkValueToSector != null &&
			    rootTemplateName.Equals (Str.Get ("Templates_ExtendedBootRecord_ExtendedBootRecord")))
			{
				// Даже если это негодный сектор, всё равно функция посчитает даже для негодного сектора корректно.
				sectorToMigrateTo = item.LinkValueToSector (linkValue, __FirstEbrEntrySector);
			}
			else if (rootTemplateName.Equals (Str.Get ("Templates_GUIDPartitionTable_GUIDPartitionTable")) ||
			         rootTemplateName.Equals (Str.Get ("Templates_GUIDPartitionHeader_GUIDPartitionHeader")))
			{
				// Для случая GPT мы не высчитываем номера секторов, а сразу даём LBA
				sectorToMigrateTo = linkValue;
			}
			else
			{
				// Other roots treat the value as a cluster number: sector = value × sectors per
				// cluster + rootTemplateOffset, the number after the first '#' in the root's
				// FullName; e.g. 4 × 8 + 2048 = 2080.
				long sectorsPerCluster = InitializeSectorsPerCluster (item);

				// Важно именно так получить Root Template offset, ибо именно он будет отоброжаться в WhereIsIT-е в виде координаты
				long rootTemplateOffset =
					long.Parse (Regex.Matches (__RootShortInfoCollection[__SelectedTemplateRootIndex].FullName, @"#(\d+)")[0]
						        .Groups[1].Value);

				sectorToMigrateTo = linkValue * sectorsPerCluster + rootTemplateOffset;
			}

			// Both events receive the same target sector.
			LinkTemplateWasClicked?.Invoke (sectorToMigrateTo);

			ParsedSectorChanged?.Invoke (sectorToMigrateTo);
		}


		private long InitializeSectorsPerCluster (TemplateNodeItem item)
		{
			// Stays 1 unless the field is the NTFS boot sector's MFT or MFT-mirror start, so only
			// those links are scaled.
			long sectorsPerCluster = 1;

			if (item.Field != Str.Get ("Templates_NTFSBootSector_StartCMft") &&
			    item.Field != Str.Get ("Templates_NTFSBootSector_StartCMftmirr"))
			{
				return sectorsPerCluster;
			}

			// Searched only among the top-level rows of the current tree; a missing row or a
			// non-positive value keeps 1.
			var node = __TemplateContent.SubItems.FirstOrDefault (x =>
				x.Field == Str.Get ("Templates_NTFSBootSector_SectorsPerCluster"));
			if (node == null)
			{
				return sectorsPerCluster;
			}

			long value = Convert.ToInt64 (node.Value);
			if (value > 0)
			{
				sectorsPerCluster = value;
			}

			return sectorsPerCluster;
		}


		/// <summary>
		/// Распарсивает поле найденного шаблона в иерархии
		/// </summary>
		/// <returns>parseditem</returns>
		private TemplateNodeItem InitialiazeTemplateNodeItem (ITemplateNode item)
		{
			// Unnamed nodes give null, so FillTemplateRecursively skips them.
			if (string.IsNullOrEmpty (item.Name))
			{
				return null;
			}

			if (item is ITemplateField field)
			{
				// Date fields are shown through FILETIME conversion, and file-name fields are then
				// passed through Helper.ReplaceInvalidFilenameCharacters with "_".
				string value = field.IsDate
					? ParseDateIfNeeded (field)
					: field.Representation;

				value = field.IsFileName
					? Helper.ReplaceInvalidFilenameCharacters (value, "_")
					: value;

				// Offset text is uppercase hex padded to four digits, e.g. 26 gives 001A;
				// LinkValueToSector is copied so Extended Boot Record links can be converted on
				// click.
				return new TemplateNodeItem
				       {
					       Offset            = $"{__Offset:X4}",
					       OffsetRealValue   = __Offset,
					       Length            = field.Length,
					       Field             = item.Name,
					       IsSectorLink      = field.IsLink,
					       Value             = value,
					       LinkValueToSector = field.ValueToSector
				       };
			}

			// Non-field nodes show no offset or value and are never links.
			return new TemplateNodeItem
			       {
				       Offset          = string.Empty,
				       OffsetRealValue = __Offset,
				       Length          = item.Length,
				       Field           = item.Name,
				       IsSectorLink    = false,
				       Value           = string.Empty
			       };
		}

		/// <summary>
		/// Костыль для шаблонов типа FILETIME.
		/// Вместо этого в идеальном мире например лучше переопределить ToString в ITemplateDateField
		/// Но одну из систем которую мы реализовывали это пробивает
		/// </summary>
		private static string ParseDateIfNeeded (ITemplateField templateField)
		{
			// Joins the short date and the long time in the current culture.
			var dt = FsHelper.SafeFromFileTime (templateField.RepresentationValueForDateParsing);
			return dt.ToShortDateString () + " " + dt.ToLongTimeString ();
		}

		#endregion


		#region Методы доступа

		[SuppressMessage ("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity")]
		public void SelectRootTemplateByOffset (long offset)
		{
			if (offset < 0 || __RootShortInfoCollection == null)
			{
				return;
			}

			// If no root has this offset, the index found here is the one IndexOf gives for the
			// default item, and the setter turns -1 into 0.
			int id = GetTemplateIndexByOffset (offset);

			SelectedTemplateRootIndex = id;
			// Raised again even when the setter returned early for an unchanged index.
			OnPropertyChanged (nameof(SelectedTemplateRootIndex));
		}


		public ITemplateNode GetTemplateByOffset (long offset)
		{
			int id = GetTemplateIndexByOffset (offset);

			// The same index works here because the node list is kept aligned with the captions.
			return __TreeViewHelperCollection[id];
		}


		public bool ContainTemplateByOffset (long offset)
		{
			// Нельзя сравнивать название с Str.Get ("Extended_Boot_Record") 
			// потому что у таблиц разделов оно может быть плохо распознано и выведет эту таблицую, а не шаблон ebr-а
			var node = __RootShortInfoCollection.FirstOrDefault (x => x.Offset == offset);

			// FirstOrDefault возвращает дефолтный объект, если не находит ничего.
			// В дефолтном объекте название шаблона - null
			return node.Offset == offset && node.Name != null;
		}


		/// <summary>
		/// Looks up the first caption with this Offset; without a match IndexOf searches for the
		/// default RootListItem instead.
		/// </summary>
		public int GetTemplateIndexByOffset (long offset)
			=> __RootShortInfoCollection.IndexOf (
				__RootShortInfoCollection.FirstOrDefault (node => node.Offset == offset));


		private void OnPropertyChanged ([CallerMemberName] string propertyName = "")
		{
			PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
		}

		#endregion


		#region Implementation of ITemplateDisplayMethod

		/// <summary>
		/// Инициализация перед заполнением нод
		/// </summary>
		public void InitializeRootCollection ()
		{
			// Resets both lists and the selection; bindings hear only about IsControlEnabled and
			// HasMultipleRoots here, and about the collection itself in ApplyChangedAfterFilling.
			TemplateContent = new TemplateNodeItem ();

			__RootShortInfoCollection = new ObservableCollection<RootListItem> ();
			__TreeViewHelperCollection = new List<ITemplateNode> ();
			__SelectedTemplateRootIndex = -1;

			OnPropertyChanged (nameof(IsControlEnabled));
			OnPropertyChanged (nameof(HasMultipleRoots));
		}


		public void AddGroup (ITemplateNode node, int currentRow)
		{
			// Only rejects null; rows are built later from the whole root by DisplayTemplate.
			if (node == null)
			{
				throw new ArgumentNullException (nameof(node));
			}
		}


		public bool Init (Window owner, ITemplateNode rootNode)
		{
			return true;
		}


		public void Finish ()
		{
		}

		/// <summary>
		/// Добавляет Item в RootShortInfoCollection
		/// </summary>
		/// <param name="rootNode">Заполненный шаблон</param>
		/// <param name="hexOffset">Сектор смещения шаблона, нужно для формирования комбо-бокса </param>
		public void InitializeParsedDataControl (ITemplateNode rootNode, long hexOffset)
		{
			// The first call after construction creates the lists.
			if (__TreeViewHelperCollection == null)
			{
				InitializeRootCollection ();
			}

			if (rootNode != null)
			{
				AddNodeCaption (rootNode, hexOffset, out var id);

				// Only while __FirstEbrEntrySector is still 0; a failed parse leaves it at 0, so a
				// later Master Boot Record root is tried again.
				if (rootNode.Name.Equals (Str.Get ("Templates_MasterBootRecord_MasterBootRecord")) &&
				    __FirstEbrEntrySector == 0)
				{
					_ = long.TryParse ((rootNode.ChildNodes[1].ChildNodes[3].ChildNodes[4] as ITemplateField)?.Representation,
					                   out __FirstEbrEntrySector);
				}

				// Uses the caption's index, keeping the two lists aligned.
				if (id == -1)
				{
					__TreeViewHelperCollection.Add (rootNode);
				}
				else
				{
					__TreeViewHelperCollection.Insert (id, rootNode);
				}
			}

			OnPropertyChanged (nameof(IsControlEnabled));
			OnPropertyChanged (nameof(HasMultipleRoots));
		}


		/// <summary>
		/// Всё заполнили. Можно в комбо-бокс кидать минимальный хекс адрес
		/// </summary>
		public void ApplyChangedAfterFilling ()
		{
			// The notification can make the combo box write back an index; a changed value is
			// reset to the one saved before.
			int sel = SelectedTemplateRootIndex;

			OnPropertyChanged (nameof(RootShortInfoCollection));

			if (SelectedTemplateRootIndex != sel)
			{
				SelectedTemplateRootIndex = sel;
			}

			// With roots present and nothing selected, the first root is shown.
			if (RootShortInfoCollection.Count > 0 &&
			    SelectedTemplateRootIndex == -1)
			{
				SelectedTemplateRootIndex = 0;
			}
		}


		public void UpdateColumnValueMaxWidth ()
		{
			ChangeColumnValueMaxWidth ();
		}


		public void AddField (ITemplateNode item, int currentRow, uint currentOffset, bool endOfGroup = false)
		{
			if (item == null)
			{
				throw new ArgumentNullException (nameof(item));
			}
		}

		#endregion


		#region Событийка

		/// <summary>
		/// Raised with the target sector after a link click, just after LinkTemplateWasClicked.
		/// </summary>
		public event Action <long>			ParsedSectorChanged;

		/// <summary>
		/// Raised after __SelectedTemplateInfo has been updated for a row selection.
		/// </summary>
		public event EventHandler			SelectTemplateItem;

		public delegate void				LinkTemplateWasClickedEvent (params object[] args);

		public event LinkTemplateWasClickedEvent
											LinkTemplateWasClicked;

		public event PropertyChangedEventHandler
											PropertyChanged;
		#endregion
		
		
		#region События контрола

		/// <summary>
		/// Marking the request handled stops WPF from scrolling the tree to a row when it gets
		/// focus or selection.
		/// </summary>
		private void TreeViewItem_RequestBringIntoView (object sender, RequestBringIntoViewEventArgs e)
		{
			e.Handled = true;
		}
		#endregion


		/// <summary>
		/// Затычка для поддержки GPT
		/// Возвращает список LBA-сектров для каждого шаблона
		/// </summary>
		public IReadOnlyList <long> GetTemplatesLBAs ()
		{
			// sector size represents cluster size in templates for GPTs
			return __RootShortInfoCollection.Select (info => info.Offset / info.SectorSize).ToList ();
		}
	}


	/// <summary>
	/// FullName and GetTemplatesLBAs divide Offset by SectorSize, which comes from the root node's
	/// data length, e.g. 1024 / 512 = 2; a default item has a null Name and SectorSize 0.
	/// </summary>
	public struct RootListItem
	{
		public long	 Offset		{ get; init; }
		public string Name		{ get; init; }
		public int	 SectorSize	{ get; init; }

		public string FullName =>
			Str.Get ("HexEditor_ParsingTemplates_RootCaption", Name, Offset / SectorSize);
	}
}
