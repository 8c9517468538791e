/*
 * Declares a five-step speed scale, from VerySlow to Turbo, as a plain enum.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace GUILib.Controls.Graph
{
    public enum AnimationSpeed
    {
        VerySlow,
        Slow,
        Medium,
        High,
        Turbo
    };
}
