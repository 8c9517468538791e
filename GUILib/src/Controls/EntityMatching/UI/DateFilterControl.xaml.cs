/*
 * Filter that keeps entities whose date for one of three time types falls within an optional
 * from/until range entered in the UI. The bound DateFrom and DateTill properties keep the range
 * ordered by pulling the other end along when the days cross. Prepare widens them to whole-day
 * limits stored in separate fields, and IsMatch tests against those. The control is its own data
 * context and raises PropertyChanged, so bound pickers refresh after corrections and imports.
 * ExportData and ImportData store the raw range as ticks separated by a colon.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows;
using System.ComponentModel;

using Enums = GUILib.Controls.EntityMatching.Enums;

namespace GUILib.Controls.EntityMatching.UI
{
    /// <summary>
    /// Interaction logic for DateFilterControl.xaml
    /// </summary>
    public partial class DateFilterControl : FilterUserControl, INotifyPropertyChanged
    {
        private const string SEPARATOR = ":";

        private DateTime? __DateFrom;
        private DateTime? __DateTill;

        private DateTime __From;
        private DateTime __Till;

        public DateTime? DateFrom
        {
            get { return __DateFrom; }
            set
            {
                __DateFrom = value;
                OnPropertyChanged();

                // If the new start day is after the until day, the until date is set to the same
                // value so the range never runs backwards.
                if (!IsDateCorrectionNeeded(__DateFrom, __DateTill))
                    return;

                __DateTill = __DateFrom;
                OnPropertyChanged(nameof(DateTill));                
            }
        }

        public DateTime? DateTill
        {
            get { return __DateTill; }
            set
            {
                __DateTill = value;
                OnPropertyChanged();

                // Likewise, an until day earlier than the start day drags the start date down to
                // it.
                if (!IsDateCorrectionNeeded(__DateFrom, __DateTill))
                    return;

                __DateFrom = __DateTill;
                OnPropertyChanged(nameof(DateFrom));
            }
        }

        public string FromString { get { return Common.Str.Get("From"); } }

        public string UntilString { get { return Common.Str.Get("Until"); } }

        public DateFilterControl(Window owner, Enums.FilterType type)
            : base(owner, type)
        {
            // Only the CTime, MTime and ATime filter types are accepted, because IsMatch casts the
            // entity value for the type to DateTime.
            if (Type != Enums.FilterType.CTime
                && Type != Enums.FilterType.MTime
                && Type != Enums.FilterType.ATime)
                throw new ArgumentException(nameof(type));

            InitializeComponent();
            DataContext = this;
        }
        public override bool IsIgnored
        {
            get
            {
                // With neither bound set, the filter is ignored.
                return !(__DateFrom.HasValue || __DateTill.HasValue);
            }
        }

        public override void Prepare()
        {
            if (__DateFrom.HasValue)
            {
                DateTime date = __DateFrom.Value;
                // The start bound is midnight of the chosen day and the until bound below is the
                // last millisecond of its day, so both ends include whole days.
                __From = new DateTime(date.Year, date.Month, date.Day);
            }

            if (__DateTill.HasValue)
            {
                DateTime date = __DateTill.Value;
                __Till = new DateTime(date.Year, date.Month, date.Day, 23, 59, 59, 999);
            }
        }

        public override bool IsMatch(IFilterableEntity entity)
        {
            if (entity == null)
                throw new ArgumentNullException(nameof(entity));

            DateTime date = (DateTime)entity.GetValue(Type);           

            // Compares against the prepared bounds, so Prepare must run after the dates change; an
            // unset date skips its check.
            if (__DateTill != null && date > __Till)
                return false;

            if (__DateFrom != null && date < __From)
                return false;

            return true;
        }

        public override string ExportData()
        {
            string strDateFrom = __DateFrom.HasValue ? __DateFrom.Value.Ticks.ToString() : null;
            string strDateTill = __DateTill.HasValue ? __DateTill.Value.Ticks.ToString() : null;
            // An unset side becomes empty text. Exporting only an until date gives a colon
            // followed by its ticks, and exporting no dates gives a lone colon.
            return strDateFrom + SEPARATOR + strDateTill;
        }

        public override bool ImportData(string data)
        {
            // Ticks contain no colon, so the first two parts are the from and until values.
            string[] serialized = data.Split(new string[] { SEPARATOR }, StringSplitOptions.None);
            if (serialized.Length < 2)
                return false;

            // An empty part leaves the current value unchanged. If the until part fails to parse,
            // false is returned after the from date has already been applied.
            if (!ImportDate(ref __DateFrom, serialized[0]))
                return false;
            OnPropertyChanged(nameof(DateFrom));

            if (!ImportDate(ref __DateTill, serialized[1]))
                return false;
            OnPropertyChanged(nameof(DateTill));

            return true;
        }

        private bool ImportDate(ref DateTime? date, string str)
        {
            if (string.IsNullOrEmpty(str))
                return true;

            if (!long.TryParse(str, out long ticks))
                return false;

            // Zero or negative ticks are accepted but leave the date as it was.
            if (ticks > 0)
                date = new DateTime(ticks);
            return true;
        }

        private void DateFilterControl_OnLoaded(object sender, RoutedEventArgs e)
        {

        }

        private bool IsDateCorrectionNeeded(DateTime? fromDate, DateTime? tillDate)
        {
            // Compares calendar days only, so two times on the same day never trigger a
            // correction.
            return fromDate != null && tillDate != null && fromDate.Value.Date > tillDate.Value.Date;
        }

        public event PropertyChangedEventHandler PropertyChanged;
        internal void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
