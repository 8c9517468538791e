using System;
using Common;
using System.Linq;
using System.Windows;
using GUILib.SectorTemplates;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// Rebuilds the visible hex view from a block of bytes, interleaving per-sector caption lines
    /// with data lines and reusing line objects from the pool.
    /// </summary>
    public class HexEditorContainerWorker
    {
        public HexEditorContainer HexEditor
        {
            get; set;
        }
        const int IN_PROGRESS_TIMER_MS = 1500;
        public ObservableCollection<HexEditorLine> Lines
        {
            get; set;
        }

        // Ключ - это LBA, а значение - это признак того, что сигнализация об ошибке уже сработала, и соответственно, что таймер больше не нужен.
        private Dictionary<long, (bool, DispatcherTimer)> __Timers = new Dictionary<long, (bool, DispatcherTimer)>();

        public HexEditorContainerWorker(HexEditorContainer hexEditor, ObservableCollection<HexEditorLine> lines)
        {
            HexEditor = hexEditor;
            Lines = lines;
        }

        /// <summary>
        /// data begins at offset; lines are rebuilt from scratch each call, so every existing line
        /// goes back to the pool first and its OnFree fires, which stops any pending loading timer
        /// from touching it.
        /// </summary>
        public void FillWithLines(byte[] data, ulong offset)
        {
            // хотим освободить все имеющиеся линии в пулл, чтобы впоследствии использовать уже имеющиеся объекты, а не создавать новые
            Lines.ToList().ForEach(HexEditor.LinesPool.Free);
            Lines.Clear();

            uint sectorSize = HexEditor.SectorSize;
            long realLineNumber = HexEditor.GetRealLineNumberFromOffset(offset);
            long captionVisualLineNumber = HexEditor.GetCaptionVisualLineNumberIfPreviousIsCaption(realLineNumber);

            // Data length is converted to a line count and then to a visual count that includes
            // caption lines, so the loop runs over visual lines, not data lines.
            uint linesToDraw = (uint)HexEditor.GetRealLineNumberFromOffset((ulong)data.Length);
            uint newTotalVisualLines = (uint)HexEditor.GetVisualLineNumber(linesToDraw);
            int currentTotalDataLines = 0;

            ulong currentOffset = offset;
            long lba;
            SectorState sectorState;
            for (long i = 0; i < newTotalVisualLines; i++)
            {
                /* We are going to compute captions and lines with data separately, 
                 * because elements count must be equal for caption and data lines */
                lba = (long)(currentOffset / sectorSize);
                sectorState = HexEditor.DataSource.GetSectorState(lba);

                if (HexEditor.IsCaptionLine(captionVisualLineNumber + i))
                {
                    // The last visual slot is never a caption, because a caption with no data line
                    // under it would be left dangling at the bottom of the view.
                    if (((HexEditor.DataSource is DiskData) && (currentOffset >= HexEditor.DataSource.BytesCount) || (i == newTotalVisualLines - 1)))  // Проверка на выход за границы устройства
                    {
                        break;
                    }

                    if (sectorState == SectorState.READY)
                    {
                        string signatureType = null;
                        ITemplateNode node = null;

                        if (HexEditor.TemplateProperties != null && HexEditor.DataControl.ContainTemplateByOffset((long)currentOffset))
                        {
                            node = HexEditor.DataControl.GetTemplateByOffset((long)currentOffset);
                        }

                        byte[] sector;
                        // The sector is taken from data only when it lies wholly inside it; a
                        // caption near the end of the block reads the full sector from the data
                        // source so that signature and template matching see every byte.
                        if ((ulong)data.Length >= (currentOffset - offset) + sectorSize)
                        {
                            // Берем сектор из общих данных, т.к. они там есть.
                            sector = new byte[sectorSize];
                            Array.Copy(data, (uint)(currentOffset - offset), sector, 0, sectorSize);
                        }
                        else
                        {
                            sector = HexEditor.DataSource.GetSector(lba);
                        }

                        if (HexEditor.SignatureFinder != null)
                        {
                            // The signature finder works on a Segment, so the sector is copied
                            // into one and disposed right after the lookup.
                            Segment segment = new Segment(sectorSize);
                            segment.FillFrom(sector, -1, 0);
                            signatureType = HexEditor.SignatureFinder.GetSignatureIfExists(segment.Data, 0);
                            segment.Dispose();
                        }

                        // A template found by offset wins over one matched from the sector
                        // contents.
                        if (node == null && HexEditor.TemplateProperties != null)
                        {
                            node = HexEditor.TemplateProperties.Matcher.MatchTemplate(sector, lba);
                        }

                        CaptionLine captionLine = HexEditor.LinesPool.AllocateCaptionLine((long)currentOffset, HexEditor.OffsetSectionSize, signatureType, node, sectorState);
                        Lines.Add(captionLine);
                    }
                    else
                    {
                        CaptionLine captionLine = HexEditor.LinesPool.AllocateCaptionLine((long)currentOffset, HexEditor.OffsetSectionSize, null, null, sectorState);

                        AddLoadingTimerToLine(lba, captionLine);

                        Lines.Add(captionLine);
                    }
                }
                else
                {
                    DataLine dataLine = null;
                    // A data line never crosses a sector boundary: with 512-byte sectors, 16 bytes
                    // per line and currentOffset at 504, it holds min(8, 16) = 8 bytes.
                    uint currentElementsCount = Math.Min((uint)(sectorSize - currentOffset % sectorSize), (uint)HexEditor.BytesPerLine);

                    if (sectorState == SectorState.READY)
                    {
                        // When a ready sector's bytes run past the end of data, no line is added,
                        // but the data line counter and offset still advance.
                        if ((ulong)data.Length >= (currentOffset - offset) + currentElementsCount)
                        {
                            byte[] dataToWrite = new byte[currentElementsCount];
                            Array.Copy(data, (int)(currentOffset - offset), dataToWrite, 0, currentElementsCount);
                            dataLine = HexEditor.LinesPool.AllocateDataLine(realLineNumber + currentTotalDataLines, HexEditor.OffsetSectionSize, dataToWrite, (byte)currentElementsCount, SectorState.READY);

                            // Pending edits from the write cache are laid over the original bytes,
                            // so unsaved changes stay visible after a redraw.
                            byte?[] modifiedRow = HexEditor.WriteCache.GetBytes(currentOffset, (int)currentElementsCount);
                            for (sbyte k = 0; k < modifiedRow.Length; k++)
                            {
                                if (modifiedRow[k] != null)
                                {
                                    dataLine.SetModified(HexEditor.GetDataVisualMappingDescriptor(k), (byte)modifiedRow[k]);
                                }
                            }
                        }
                    }
                    else
                    {
                        dataLine = HexEditor.LinesPool.AllocateDataLine(realLineNumber + currentTotalDataLines, HexEditor.OffsetSectionSize, null, (byte)currentElementsCount, sectorState);

                        AddLoadingTimerToLine(lba, dataLine);
                    }

                    currentTotalDataLines++;
                    currentOffset += currentElementsCount;

                    if (dataLine != null)
                    {
                        Lines.Add(dataLine);
                    }
                }
            }

            // ApplyChanges runs before the lines are invalidated, so the redraw uses the applied
            // state.
            HexEditor.ApplyChanges();
            Lines.ToList().ForEach((line) => line.InvalidateVisual());
        }

        /// <summary>
        /// Shows a non-ready line as READY at first and switches it to LOADING only after
        /// IN_PROGRESS_TIMER_MS, so sectors that load quickly never flash a loading indicator. One
        /// timer is kept per LBA and shared by every line of that sector.
        /// </summary>
        void AddLoadingTimerToLine(long lba, HexEditorLine line)
        {
            // Only lines whose state is the enum default get a timer; any other state is left as
            // is.
            if (line.State == default(SectorState))
            {
                DispatcherTimer timer;
                // если timerOkTuple.Item1 == false, то сигнализация по таймеру ещё не срабатывала
                bool hasTimer = __Timers.TryGetValue(lba, out var timerOkTuple);
                if (hasTimer)
                {
                    // Если таймер для данного LBA уже есть и в него уже вошли
                    if (timerOkTuple.Item1)
                    {
                        // То таймер больше не нужен, т.к. сигнализация открыта
                        return;
                    }

                    timer = timerOkTuple.Item2;
                }
                else
                {
                    timer = new DispatcherTimer();

                    // При входе по таймеру - останавливаем таймер и отмечаем, что он больше не нужен
                    timer.Tick += (sender, e) =>
                    {
                        // The timer fires once; the entry stays with a null timer to mark the LBA
                        // as already signalled.
                        timer.Stop();
                        __Timers[lba] = (true, null);
                    };
                }

                // До срабатывания таймера сигнализация показывает READY
                line.State = SectorState.READY;

                bool wasFree = false;
                // Отмечаем, что произошла очистка линии, чтобы последующий вход в таймер ничего не поменял и иконка не появилась бы не имея на это прав
                line.OnFree += () => { wasFree = true; };

                // всё же при входе по таймеру, выводим сигнализацию, если ещё есть право "на жизнь"
                timer.Tick += (sender, e) =>
                {
                    // A line freed to the pool may already be reused for another sector, so a late
                    // tick must not change its state.
                    if (wasFree) return;
                    line.State = SectorState.LOADING;
                    line.InvalidateVisual();
                };

                // в случае, если создали таймер - установим его интервал и запустим
                if (!hasTimer)
                {
                    timer.Interval = new TimeSpan(0, 0, 0, 0, IN_PROGRESS_TIMER_MS);
                    timer.Start();
                    __Timers.Add(lba, (false, timer));
                }
            }
        }
    }
}
