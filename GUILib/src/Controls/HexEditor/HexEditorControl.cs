using System.Threading;

namespace GUILib.Controls.HexEditor
{
    /// <summary>
    /// Типовой класс для всех видов Hex-редактора.
    /// Предоставляет доступ к внутренним полям класса и методам из визуального (WPF) типового класса
    /// </summary>
    public class HexEditorControl
    {
        private readonly HexEditorContainerWorker __Worker;
        public HexEditorControl(HexEditorContainerWorker worker)
        {
            __Worker = worker;
        }

        public HexEditorContainer HexEditorContainer
        {
            get
            {
                return __Worker.HexEditor;
            }
        }

        /// <summary>
        /// Null data or a cancelled token makes the call do nothing, so the current lines stay in
        /// place.
        /// </summary>
        public void FillWithLines(byte[] data, ulong offset, CancellationToken token)
        {
            if (data != null && !token.IsCancellationRequested)
            {
                __Worker.FillWithLines(data, offset);
            }
        }
    }
}
