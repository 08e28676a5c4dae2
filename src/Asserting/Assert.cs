/*
 * Runtime checks that log before they throw. Each public check tests its condition and, on
 * failure, builds a specific exception and hands it to throwException. That method writes the
 * message and a shortened caller stack through Log.Error, then throws. Equal defaults to
 * AssertComparer and treats any nonzero result as a mismatch. The argument checks throw the
 * standard ArgumentNullException and ArgumentException instead of the assertion types.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Valrira.Bugslayer.Asserting.Exceptions;
using Valrira.Bugslayer.Logging;

namespace Valrira.Bugslayer.Asserting
{
    public static class Assert
    {
        /// <summary>
        /// Maximum number of stack-trace lines kept in the logged failure text.
        /// </summary>
        internal const int STACK_SIZE_LIMIT = 10;

        private static void throwException(Exception e)
        {
            // Skipping one frame drops throwException itself, so the first line kept is the check
            // method that failed.
            var stacktrace = new System.Diagnostics.StackTrace(1, true);   //add file info - it's cheap in debug, but too expensive up until .net 4.0 in release
            string trace = stacktrace.ToString();
            string[] traceLines = trace.Split('\n');
            // Example: a 25-line trace keeps its first 10 lines, and a 4-line trace keeps all 4.
            // Lines are rejoined with '\n' only between them, so no trailing newline is added.
            int elementsToTake = Math.Min(traceLines.Length, STACK_SIZE_LIMIT);
            var stackTraceBuilder = new System.Text.StringBuilder();
            for (int i = 0; i < elementsToTake; i++)
            {
                if (i > 0)
                {
                    stackTraceBuilder.Append('\n');
                }
                stackTraceBuilder.Append(traceLines[i]);
            }

            Log.Error(String.Format("[Assert]: {0}\n{1}", e.Message, stackTraceBuilder.ToString()));
            // The exception is thrown here for the first time, so its own stack trace starts at
            // this method; the logged text above records the failing caller chain.
            throw e;
        }

        [System.Diagnostics.DebuggerStepThrough]
        public static void IsTrue(bool condition) { IsTrue(condition, null); }

        [System.Diagnostics.DebuggerStepThrough]
        public static void IsTrue(bool condition, String message)
        {
            if (!condition) { throwException(new TrueException(message)); }
        }

        [System.Diagnostics.DebuggerStepThrough]
        public static void IsFalse(bool condition) { IsFalse(condition, null); }

        [System.Diagnostics.DebuggerStepThrough]
        public static void IsFalse(bool condition, String message)
        {
            if (condition) { throwException(new FalseException(message)); }
        }


        [System.Diagnostics.DebuggerStepThrough]
        public static void Fail() { Fail(null); }

        [System.Diagnostics.DebuggerStepThrough]
        public static void Fail(String message) { throwException(new InvalidOperationException(message ?? "Assert.Fail() Failure")); }

        [System.Diagnostics.DebuggerStepThrough]
        public static void IsNull(Object anObject) { IsNull(anObject, null); }

        [System.Diagnostics.DebuggerStepThrough]
        public static void IsNull(Object anObject, String message)
        {
            if (anObject != null) { throwException(new NullException(message)); }
        }

        [System.Diagnostics.DebuggerStepThrough]
        public static void IsNotNull(Object anObject) { IsNotNull(anObject, null); }

        [System.Diagnostics.DebuggerStepThrough]
        public static void IsNotNull(Object anObject, String message)
        {
            if (anObject == null) { throwException(new NotNullException(message)); }
        }

        /// <summary>
        /// Compares references, not values: Same(1, 1) fails because each int is boxed into a
        /// separate object, while two null arguments pass.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        public static void Same(Object expected, Object actual, String message)
        {
            if (!object.ReferenceEquals(expected, actual)) { throwException(new SameException(expected, actual, message)); }
        }

        public static void Equal<T>(T expected, T actual, String message)
        {
            Equal<T>(expected, actual, GetComparer<T>(), message);
        }

        public static void Equal<T>(T expected, T actual, IComparer<T> comparer, String message)
        {
            if (comparer.Compare(expected, actual) != 0) { throwException(new EqualException(expected, actual, message)); }
        }

        private static IComparer<T> GetComparer<T>()
        {
            return new AssertComparer<T>();
        }

        public static void ArgumentNotNull(String argName, Object argValue)
        {
            if (argValue == null)
            {
                Assert.throwException(
                    new ArgumentNullException(argName, "Argument was null"));
            }
        }

        /// <summary>
        /// Null is rejected first, so GetEnumerator is never called on null. Only the first
        /// MoveNext counts: an empty string or an empty list fails, and one element is enough to
        /// pass.
        /// </summary>
        public static void ArgumentNotNullOrEmpty(String argName, IEnumerable argValue)
        {
            ArgumentNotNull(argName, argValue);

            IEnumerator ie = argValue.GetEnumerator();
            if (!ie.MoveNext())
            {
                throwException(
                    new ArgumentException(
                            "Argument was empty", argName));
            }
        }

        /// <summary>
        /// Equality comparer that returns 0 for equal and -1 for a mismatch, unless a type's own
        /// CompareTo supplies another value. Checks run in order: nulls, exact runtime type,
        /// IComparable&lt;T&gt;, IComparable, IEquatable&lt;T&gt;, element-by-element IEnumerable,
        /// then Object.Equals.
        /// </summary>
        internal class AssertComparer<T> : IComparer<T>
        {
            public int Compare(T x, T y)
            {
                Type t = typeof(T);
                // Null checks apply only to reference types and Nullable<>; for Nullable<int>,
                // GetGenericTypeDefinition gives Nullable<>, so the branch is taken. Two nulls
                // give 0, and exactly one null gives -1.
                if (!t.IsValueType || (t.IsGenericType && t.GetGenericTypeDefinition().IsAssignableFrom(typeof(Nullable<>))))
                {
                    if (Object.Equals(x, default(T)))
                    {
                        if (Object.Equals(y, default(T))) return 0;
                        return -1;
                    }
                    else if (Object.Equals(y, default(T)))
                    {
                        return -1;
                    }
                }

                // Runtime types must match exactly. Example with T as object: a boxed 1 (Int32)
                // against a boxed 1L (Int64) returns -1.
                if (x.GetType() != y.GetType())
                {
                    return -1;
                }

                var comparable = x as IComparable<T>;
                if (comparable != null)
                {
                    return comparable.CompareTo(y);
                }

                var nongenericComparable = x as IComparable;

                if (nongenericComparable != null)
                {
                    return nongenericComparable.CompareTo(y);
                }

                var equatable = x as IEquatable<T>;
                if (equatable != null)
                {
                    if (!equatable.Equals(y)) return -1;
                    return 0;
                }

                var xEnum = x as IEnumerable;
                var yEnum = y as IEnumerable;

                // Walks both sequences in step. Example: {1, 2} against {1, 2, 3} matches twice,
                // then x ends while y still has an item, giving -1. {1, 2} against {1, 2} ends
                // together and gives 0.
                if (xEnum != null && yEnum != null)
                {
                    var xie = xEnum.GetEnumerator();
                    var yie = yEnum.GetEnumerator();
                    do
                    {
                        bool hasXItems = xie.MoveNext();
                        bool hasYItems = yie.MoveNext();
                        if (!hasXItems || !hasYItems)
                        {
                            if (hasXItems != hasYItems) return -1;
                            return 0;
                        }
                    } while (Object.Equals(xie.Current, yie.Current));

                    return -1;
                }

                if (!Object.Equals(x, y)) return -1;
                return 0;

            }
        }
    }
}
