/*
 * Holds one row of the template tree view: its offset, field name, length, value and child rows,
 * raising PropertyChanged when selection or link state changes.
 */
#region Using directives

using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;


#endregion


namespace GUILib.SectorTemplates
{
	public class TemplateNodeItem : INotifyPropertyChanged
	{
		#region Внутренние поля

		private bool __IsSectorLink;

		private bool __IsSelected;

		#endregion


		public TemplateNodeItem()
		{
			SubItems = new ObservableCollection <TemplateNodeItem> ();
		}


		#region Клиентские свойства

		#region Данные в строчке иерархии древа

		/// <summary>
		/// Byte offset relative to the root template; Offset holds its display text, which is empty
		/// for non-field rows.
		/// </summary>
		public uint OffsetRealValue { get; set; }

		public string Offset { get; set; }

		public string Field { get; set; }

		public long Length { get; set; }

		public string Value { get; set; }

		/// <summary>
		/// Takes the link value and the first EBR entry sector and returns the target sector; set
		/// only on field rows.
		/// </summary>
		public Func <long, long, long> LinkValueToSector     { get; set; }
		public bool                    IsSelected
		{
			get => __IsSelected;

			set
			{
				__IsSelected = value;
				OnPropertyChanged ();
			}
		}

		#endregion


		#region Актуальные связи для поддержки иерархии

		/// <summary>
		/// Cleared on second-level rows when the owning control turns links off.
		/// </summary>
		public bool IsSectorLink
		{
			get => __IsSectorLink;

			set
			{
				__IsSectorLink = value;
				OnPropertyChanged();
			}
		}


		/// <summary>
		/// Computed on read; no change notification is raised for it when SubItems changes.
		/// </summary>
		[Bindable(true)]
		public bool HasSubItems => ( SubItems != null ) && ( SubItems.Count > 0 );

		public ObservableCollection <TemplateNodeItem> SubItems { get; set; }

		#endregion

		#endregion


		#region Событийка

		public event PropertyChangedEventHandler PropertyChanged;


		protected virtual void OnPropertyChanged ([CallerMemberName] string propertyName = null)
		{
			PropertyChanged?.Invoke (this, new PropertyChangedEventArgs (propertyName));
		}

		#endregion
	}
}
