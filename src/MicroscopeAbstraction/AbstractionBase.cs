using System;
using System.Collections;
using System.Linq;
using System.Threading;
using Maps.LoggingService;

namespace Rendario.Applications.Perseus.Plugin.TEM.Manager.MicroscopeAbstraction
{
    /// <summary>
    /// Base of the microscope parts: runs each call and traces its name (prefixed with the class
    /// name), its argument and its result, or logs its exception, unless logging is suspended.
    /// </summary>
    public abstract class AbstractionBase
    {
        private int suspendCount;

        /// <summary>
        /// Turns the logging of this object off until the returned object is disposed.
        /// </summary>
        public IDisposable SuspendLogging()
        {
            Interlocked.Increment(ref suspendCount);
            return new LoggingResumer(this);
        }

        protected T CallFunc<T>(string name, Func<T> func) => Call(name, string.Empty, func, true);

        protected T CallFunc<TArg, T>(string name, Func<TArg, T> func, TArg arg) =>
            Call(name, Format(arg), () => func(arg), true);

        protected T CallFunc<TArg1, TArg2, T>(string name, Func<TArg1, TArg2, T> func, TArg1 arg1, TArg2 arg2) =>
            Call(name, Format(arg1) + ", " + Format(arg2), () => func(arg1, arg2), true);

        protected void CallAction(string name, Action action) =>
            Call<object>(name, string.Empty, () => { action(); return null; }, false);

        protected void CallAction<T>(string name, Action<T> action, T value) =>
            Call<object>(name, Format(value), () => { action(value); return null; }, false);

        private T Call<T>(string name, string argument, Func<T> func, bool hasResult)
        {
            var call = $"{GetType().Name}.{name}({argument})";
            var logging = Volatile.Read(ref suspendCount) == 0;
            if (logging)
            {
                Log.Trace(this, call);
            }

            try
            {
                var result = func();
                if (logging && hasResult)
                {
                    Log.Trace(this, $"{call} returned {Format(result)}");
                }

                return result;
            }
            catch (Exception ex)
            {
                if (logging)
                {
                    Log.Error(this, $"{call} failed", ex);
                }

                throw;
            }
        }

        private static string Format(object value)
        {
            // Only collections are listed: a lazy sequence would run a second time.
            return value is ICollection collection && !(value is string)
                ? "[" + string.Join(", ", collection.Cast<object>()) + "]"
                : value?.ToString() ?? "null";
        }

        private sealed class LoggingResumer : IDisposable
        {
            private AbstractionBase owner;

            public LoggingResumer(AbstractionBase owner)
            {
                this.owner = owner;
            }

            public void Dispose()
            {
                // A second Dispose does nothing.
                var resumed = Interlocked.Exchange(ref owner, null);
                if (resumed != null)
                {
                    Interlocked.Decrement(ref resumed.suspendCount);
                }
            }
        }
    }
}
