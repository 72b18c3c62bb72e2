/*
 * Runs actions on the main window's dispatcher thread so background code can touch the WPF UI; all
 * three methods need Application.Current.MainWindow to be set.
 */
using System;
using System.Windows;
using System.Windows.Threading;

namespace ValmeTec.Utils
{
   /// <summary>
   /// Simply to ease standard gui-invoke thread pattern
   /// </summary>
   public static class UIAction
   {
      public static void Do(Action action)
      {
         FrameworkElement element = Application.Current.MainWindow;
         element.Dispatcher.Invoke(action, DispatcherPriority.Normal);
      }

      public static void BeginInvoke(Action action)
      {
         FrameworkElement element = Application.Current.MainWindow;
         element.Dispatcher.BeginInvoke(action);
      }

      /// <summary>
      /// Uses a blocking Invoke just like Do, so the caller waits until the action has run.
      /// </summary>
      public static void DoAsync(Action action)
      {
         FrameworkElement element = Application.Current.MainWindow;
         element.Dispatcher.Invoke(action, DispatcherPriority.Normal);
      }
   }
}
