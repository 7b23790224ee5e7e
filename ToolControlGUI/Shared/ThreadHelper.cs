using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Common;
using ToolControlSystem.Enums;

namespace ToolControlGUI.Shared
{
    /// <summary>
    /// Moves work between the UI thread and background tasks. Without a WPF application there is
    /// no UI thread, and UI work runs on the calling thread.
    /// </summary>
    public static class ThreadHelper
    {
        /// <summary>
        /// Whether WPF's presentation assemblies are there (Mono has none: no application, no UI
        /// thread).
        /// </summary>
        private static readonly bool sHasPresentation = Type.GetType("System.Windows.Application, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35") != null;

        private static Dispatcher UiDispatcher => sHasPresentation ? ApplicationDispatcher() : null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Dispatcher ApplicationDispatcher() => Application.Current?.Dispatcher;

        /// <summary>
        /// Runs <paramref name="action"/> in the background; an exception is shown on the screen.
        /// </summary>
        public static Task BackgroundTaskWithDisplayHandler(ConditionLocations location, IDisplayManagerInfo info, Action action)
        {
            var handler = info.ErrorHandlerFactory.Create(location);
            return Task.Run(() => Run(action, handler));
        }

        /// <summary>
        /// Runs <paramref name="action"/> in the background; an exception is logged and handed to
        /// <paramref name="onError"/>.
        /// </summary>
        public static Task BackgroundTaskWithErrorCallback(ConditionLocations location, Action<Exception> onError, Action action)
        {
            return Task.Run(() => Run(action, e =>
            {
                Log.Write(Log.Type.ERROR, $"{location}: {e}");
                onError(e);
            }));
        }

        private static void Run(Action action, Action<Exception> onError)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                onError(e);
            }
        }

        /// <summary>
        /// Queues <paramref name="action"/> on the UI thread; its exceptions are the dispatcher's.
        /// </summary>
        public static Task LaunchOnUIThreadNoExceptionHandlingAsync(Action action)
        {
            var dispatcher = UiDispatcher;
            if (dispatcher == null)
            {
                action();
                return Task.CompletedTask;
            }
            return dispatcher.BeginInvoke(action).Task;
        }

        public static void LaunchOnUIThreadWithExceptionsOnCallingThread(Action action)
        {
            LaunchOnUIThreadWithExceptionsOnCallingThread<object>(() =>
            {
                action();
                return null;
            });
        }

        /// <summary>
        /// Runs <paramref name="func"/> on the UI thread and waits for it; an exception it throws
        /// is rethrown here.
        /// </summary>
        public static T LaunchOnUIThreadWithExceptionsOnCallingThread<T>(Func<T> func)
        {
            var dispatcher = UiDispatcher;
            if (dispatcher == null || dispatcher.CheckAccess())
            {
                return func();
            }
            return InvokeOnDispatcher(dispatcher, func);
        }

        // Kept apart so that Mono, whose Dispatcher lacks Invoke(Action), never compiles the call.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static T InvokeOnDispatcher<T>(Dispatcher dispatcher, Func<T> func)
        {
            T result = default(T);
            ExceptionDispatchInfo error = null;
            dispatcher.Invoke(() =>
            {
                try
                {
                    result = func();
                }
                catch (Exception e)
                {
                    error = ExceptionDispatchInfo.Capture(e);
                }
            });
            error?.Throw();
            return result;
        }

        /// <summary>
        /// Makes WPF ask every command's CanExecute again.
        /// </summary>
        public static void RefreshCommandCanExecute()
        {
            if (UiDispatcher != null)
            {
                LaunchOnUIThreadNoExceptionHandlingAsync(InvalidateRequerySuggested);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void InvalidateRequerySuggested() => CommandManager.InvalidateRequerySuggested();
    }
}
