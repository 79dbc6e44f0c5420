/*
 * Runs a delegate on the thread that owns a Windows Forms control and waits for it to finish. When
 * InvokeRequired is true the call is marshalled through Control.Invoke; otherwise the delegate
 * runs directly on the current thread. The Func overloads return the delegate's result and the
 * Action overloads return nothing, each covering zero to four arguments passed as an object array.
 */
using System;
using System.Windows.Forms;

namespace EvteNex.DiffusionCore.ExtensionMethods
{
    public static class InvokeSyncExtender
    {

        #region Func

        /// <summary>
        /// Control.Invoke returns object, so the result is cast back to TRet. An exception thrown
        /// by func reaches the caller on both paths.
        /// </summary>
        public static TRet InvokeSync<TRet>(this Control c, Func<TRet> func)
        {
            if (c.InvokeRequired)
                return (TRet)c.Invoke(func);

            return func();
        }

        /// <summary>
        /// The argument is boxed into the object array that Invoke expects. For example,
        /// InvokeSync(c, f, 5) with f returning a string passes new object[] { 5 } and casts the
        /// returned object to string.
        /// </summary>
        public static TRet InvokeSync<T, TRet>(this Control c, Func<T, TRet> func, T argument)
        {
            if (c.InvokeRequired)
                return (TRet)c.Invoke(func, new object[] { argument });

            return func(argument);
        }

        public static TRet InvokeSync<T1, T2, TRet>(this Control c, Func<T1, T2, TRet> func, T1 argument1, T2 argument2)
        {
            if (c.InvokeRequired)
                return (TRet)c.Invoke(func, new object[] { argument1, argument2 });

            return func(argument1, argument2);
        }

        public static TRet InvokeSync<T1, T2, T3, TRet>(this Control c, Func<T1, T2, T3, TRet> func, T1 argument1, T2 argument2, T3 argument3)
        {
            if (c.InvokeRequired)
                return (TRet)c.Invoke(func, new object[] { argument1, argument2, argument3 });

            return func(argument1, argument2, argument3);
        }

        public static TRet InvokeSync<T1, T2, T3, T4, TRet>(this Control c, Func<T1, T2, T3, T4, TRet> func, T1 argument1, T2 argument2, T3 argument3, T4 argument4)
        {
            if (c.InvokeRequired)
                return (TRet)c.Invoke(func, new object[] { argument1, argument2, argument3, argument4 });

            return func(argument1, argument2, argument3, argument4);
        }

        #endregion Func

        #region Action

        /// <summary>
        /// Invoke blocks until the UI thread has run func, so calling this from a thread that the
        /// UI thread is itself waiting on deadlocks.
        /// </summary>
        public static void InvokeSync(this Control c, Action func)
        {
            if (c.InvokeRequired)
            {
                c.Invoke(func);
                return;
            }

            // The early return above keeps func from running a second time on the caller's thread.
            func();
        }

        public static void InvokeSync<T>(this Control c, Action<T> func, T argument)
        {
            if (c.InvokeRequired)
            {
                c.Invoke(func, new object[] { argument });
                return;
            }

            func(argument);
        }

        public static void InvokeSync<T1, T2>(this Control c, Action<T1, T2> func, T1 argument1, T2 argument2)
        {
            if (c.InvokeRequired)
            {
                c.Invoke(func, new object[] { argument1, argument2 });
                return;
            }

            func(argument1, argument2);
        }

        public static void InvokeSync<T1, T2, T3>(this Control c, Action<T1, T2, T3> func, T1 argument1, T2 argument2, T3 argument3)
        {
            if (c.InvokeRequired)
            {
                c.Invoke(func, new object[] { argument1, argument2, argument3 });
                return;
            }

            func(argument1, argument2, argument3);
        }

        public static void InvokeSync<T1, T2, T3, T4>(this Control c, Action<T1, T2, T3, T4> func, T1 argument1, T2 argument2, T3 argument3, T4 argument4)
        {
            if (c.InvokeRequired)
            {
                c.Invoke(func, new object[] { argument1, argument2, argument3, argument4 });
                return;
            }

            func(argument1, argument2, argument3, argument4);
        }

        #endregion Action
    }
}
