/*
 * Wraps a WPF Frame and passes subscriptions to Navigating straight to the frame's event.
 * Navigate, locked on the instance, removes the newest back entry before each navigation, so when
 * pages change only through it, the back stack holds at most the page just left.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace GUILib.Pages
{
    public sealed class TorvirixNavigationService
    {
        readonly Frame __Container;

        public TorvirixNavigationService(Frame container) { __Container = container ?? throw new ArgumentNullException(nameof(container)); }

        public event NavigatingCancelEventHandler Navigating
        {
            add { __Container.Navigating += value; }
            remove { __Container.Navigating -= value; }
        }

        [MethodImpl(MethodImplOptions.Synchronized)]
        public void Navigate(Page page)
        {
            if (page == null) { throw new ArgumentNullException(nameof(page)); }
            if (__Container.CanGoBack) { __Container.RemoveBackEntry(); }
            __Container.Navigate(page);
        }
    }
}
