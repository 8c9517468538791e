using System;
using Common;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Linq;

namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// Base for byte-pattern searches that run on a background task. It reports progress through
    /// CurrentLBA and Progress, and reports results through events raised on the container's
    /// dispatcher.
    /// </summary>
    public abstract class HexEditorFinder : INotifyPropertyChanged
    {
        protected readonly HexEditorContainer __Container;

        private bool __IsStarted;
        private bool __Stop;
        private Action __PendingResult;  // Result notification raised once the search task has finished

        // Проверка на то, что последний вызов был вызван по Next или по Previous (используется при попытке начать новый поиск)
        private bool __IsLastDirectionNext = false;

        public event Action<ulong, uint> OnFinded;
        public event Action OnNothingFound;

        private long __CurrentLBA;  // Проверяемый в реальном времени сектор. Позволяет получить инфу о том, какой сейчас сектор проверяется
        public long CurrentLBA
        {
            get
            {
                return __CurrentLBA;
            }
            protected set
            {
                __CurrentLBA = value;
                // Расчёт процентов.
                if (value >= 0)
                {
                    // Progress is measured from __LastStartLBA rather than the current start, so a
                    // search that continues sector by sector keeps counting from where the series
                    // began.
                    Progress = IsNext ? (int)(((__CurrentLBA - __LastStartLBA + 1) / __CurrentSectorsCount) * 100) : (int)(((__LastStartLBA - __CurrentLBA) / __CurrentSectorsCount) * 100);
                }
                OnPropertyChanged();
            }
        }

        // Счётчик процента, по которому можно узнать, насколько уже продвинулся процесс поиска
        private int __Progress;
        public int Progress
        {
            get
            {
                return __Progress;
            }
            set
            {
                __Progress = value;
                OnProgressChanged?.Invoke(value);  // Вызов события OnProgressChanged в установщике
                OnPropertyChanged();
            }
        }

        private string __StringHexValues;
        public string StringHexValues
        {
            get
            {
                return __StringHexValues;
            }
            set
            {
                __StringHexValues = value;
                OnPropertyChanged();
            }
        }

        protected bool IsStop
        {
            get
            {
                return __Stop;
            }
        }
        protected bool IsNext
        {
            get
            {
                return __IsNext;
            }
        }
        protected byte[] Values
        {
            get
            {
                return __Values;
            }
        }

        public bool IsStarted
        {
            get
            {
                return __IsStarted;
            }
        }

        private bool __IsNext;
        private byte[] __Values;

        public event Action<int> OnProgressChanged;

        protected abstract void InternalFind(ulong startOffset);

        public event PropertyChangedEventHandler PropertyChanged;
        void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        // __LastStartLBA хранит последний сектор, с которого была начальная позиция при предыдущем шаге поиска
        private long __LastStartLBA = -1;
        private byte[] __LastValues = new byte[0];  // Последние использовавшиеся значения, добавлены чтобы избежать лишнего запроса, если не было сделано никаких изменений
        private long __LastLBA = -1;
        public HexEditorFinder(HexEditorContainer container)
        {
            __Container = container;
        }

        /// <summary>
        /// Останавливает процесс поиска.
        /// </summary>
        public void Stop()
        {
            __Stop = true;
        }

        /// <summary>
        /// В зависимости от запрошенных параметров начинает поиск от текущего сектора в соответствии с направлением
        /// </summary>
        public void Find(byte[] values, ulong offset, bool next)
        {
            if (__IsStarted) return;  // Поиск уже ведётся, новый поиск не требуется

            // Setting -1 skips the progress calculation and marks that no sector has been checked
            // yet.
            CurrentLBA = -1;

            __IsStarted = true;
            __IsNext = next;
            __Values = values;
            StringHexValues = Helper.ConvertByteArrayToHexString(values, true);

            long currentLBA = (long)(offset / __Container.SectorSize);

            // Не начинаем новый поиск с нуля, если не изменились такие значения: сектор начала поиска, требуемое значение, направление движения
            if ((currentLBA != __LastLBA && (next ? (currentLBA != (__LastLBA + 1)) : (currentLBA != (__LastLBA - 1)))) ||
                (!values.SequenceEqual(__LastValues) || next != __IsLastDirectionNext))
            {
                __LastStartLBA = currentLBA;

            }

            // Searching forward covers the sectors from the start to the end of the device;
            // searching backward covers the sectors below the start.
            __CurrentSectorsCount = next ? ((double)__Container.DataSource.SectorCount - __LastStartLBA) : ((double)__LastStartLBA);

            if (__CurrentSectorsCount == 0)  // деление на ноль не понравится
                __CurrentSectorsCount = 1;

            Task.Run(() =>
            {
                try
                {
                    InternalFind(offset);
                }
                finally
                {
                    // AfterFind runs even if InternalFind throws, so IsStarted is cleared and a
                    // new search can begin.
                    Action result = __PendingResult;
                    __PendingResult = null;
                    AfterFind();
                    if (result != null)
                        __Container.Dispatcher.Invoke(result);
                }
            });
        }

        private void AfterFind()
        {
            __LastValues = Values;
            // Remembers the last checked LBA, which the next Find compares against to decide
            // whether this is a continuation.
            __LastLBA = CurrentLBA;
            __IsLastDirectionNext = __IsNext;
            __Stop = false;
            __IsStarted = false;
        }

        protected void NothingFound()
        {
            Stop();
            __PendingResult = () => OnNothingFound?.Invoke();
        }

        protected void Finded(ulong offset)
        {
            Stop();
            // The handler receives the match offset and the pattern length.
            uint length = (uint)Values.Length;
            __PendingResult = () => OnFinded?.Invoke(offset, length);
        }

        private double __CurrentSectorsCount;
    }
}
