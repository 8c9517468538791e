/*
 * Runs the byte search on the remote end of an Ethernet channel and polls it until it reports a
 * hit, reports that it has finished, or Stop is requested. In all three cases the remote search is
 * then stopped.
 */
using System.Threading;
using ATADevices.Ethernet;

namespace GUILib.Controls.HexEditor
{
    internal class HexEditorServerFinder : HexEditorFinder
    {
        private readonly DSEthernetChannel __Channel;
        public HexEditorServerFinder(HexEditorContainer container, DSEthernetChannel channel) : base(container)
        {
            __Channel = channel ?? throw new System.ArgumentNullException("HexEditorServerFinder: channel == null");
        }

        protected override void InternalFind(ulong startOffset)
        {
            __Channel.StartHexFinder(startOffset, IsNext, Values);

            while (!IsStop)
            {
                (long lba, bool isFinding, long foundOffset) = __Channel.FlushHexFinderState();

                CurrentLBA = lba;

                // A hit is checked before the finished flag, so a poll reporting both is treated
                // as found.
                if (foundOffset >= 0)
                {
                    Finded((ulong)foundOffset);
                    break;
                }

                if (isFinding == false)
                {
                    NothingFound();
                    break;
                }

                Thread.Sleep(50);  // Шагаем раз в 50 мс, а то запросов будет вагон и маленькая тележка
            }
            __Channel.StopHexFinder();
        }
    }
}
