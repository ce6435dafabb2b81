// Stand-in for Forward.Toolkit.WPF: runs work on the UI thread of a WPF object.
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;

namespace Forward.Toolkit.WPF.Extensions
{
    public static class DispatcherExtensions
    {
        /// <summary>Runs the action on the object's thread and waits for it.</summary>
        public static void InvokeInUIThread(this DispatcherObject obj, Action action)
        {
            if (obj.Dispatcher.CheckAccess())
                action();
            else
                obj.Dispatcher.Invoke(action);
        }

        /// <summary>Queues the action on the object's thread.</summary>
        public static void BeginInvokeInUIThread(this DispatcherObject obj, Action action)
        {
            obj.Dispatcher.BeginInvoke(action);
        }

        public static bool IsInDesignMode(this DependencyObject obj)
        {
            return DesignerProperties.GetIsInDesignMode(obj);
        }
    }
}
