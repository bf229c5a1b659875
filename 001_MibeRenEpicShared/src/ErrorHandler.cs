using NLog;
using System;
using System.Threading.Tasks;

namespace MibeRen.Epic.Shared
{
    /// <summary>
    /// Runs a call, logs whatever it throws and hands back a fallback instead, so a failing step
    /// never escapes into the host. The fallback is default(T), or a completed Task for calls that
    /// return one, so an awaiting caller does not fault on null.
    /// </summary>
    public static class ErrorHandler
    {
        static readonly Logger _logger = LogManager.GetLogger("cscrpt-errhndlr");

        private static TResult OnError<TResult>(Exception e)
        {
            _logger.Error(e, "Exception in " + e.TargetSite?.Name);
            return typeof(TResult) == typeof(Task) ? (TResult)(object)Task.CompletedTask : default(TResult);
        }

        public static T CatchError<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception e)
            {
                return OnError<T>(e);
            }
        }

        /// <summary>
        /// onError supplies the value returned after a failure.
        /// </summary>
        public static T CatchError<T>(Func<T> func, Func<T> onError)
        {
            try
            {
                return func();
            }
            catch (Exception e)
            {
                OnError<T>(e);
                return onError();
            }
        }

        public static TResult CatchError<T1, TResult>(Func<T1, TResult> func, T1 arg1)
        {
            try
            {
                return func(arg1);
            }
            catch (Exception e)
            {
                return OnError<TResult>(e);
            }
        }

        /// <summary>
        /// Only a synchronous throw is caught here; a Task that faults later reaches its awaiter.
        /// </summary>
        public static TResult CatchError<T1, T2, TResult>(Func<T1, T2, TResult> func, T1 arg1, T2 arg2)
        {
            try
            {
                return func(arg1, arg2);
            }
            catch (Exception e)
            {
                return OnError<TResult>(e);
            }
        }

        public static void CatchError(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                OnError<object>(e);
            }
        }

        public static void CatchError<T1>(Action<T1> action, T1 arg1)
        {
            try
            {
                action(arg1);
            }
            catch (Exception e)
            {
                OnError<object>(e);
            }
        }

        /// <summary>
        /// onError runs after a logged failure, onFinally always runs last.
        /// </summary>
        public static void CatchError(Action action, Action onError, Action onFinally)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                OnError<object>(e);
                onError();
            }
            finally
            {
                onFinally();
            }
        }

        /// <summary>
        /// Awaits the call, so a failure of the running task is caught too.
        /// </summary>
        public static async Task<T> CatchErrorAsync<T>(Func<Task<T>> func)
        {
            try
            {
                return await func();
            }
            catch (Exception e)
            {
                return OnError<T>(e);
            }
        }
    }
}
