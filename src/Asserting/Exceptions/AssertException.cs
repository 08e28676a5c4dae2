/*
 * Exception types raised by the assertion helpers. The base constructor is protected, so only
 * subclasses create instances. The true, false, null, not-null and same types substitute a default
 * message when the caller passes null. The equal, same and range types turn their values into
 * strings at construction and override Message to append them to the base text.
 */
using System;

namespace Valrira.Bugslayer.Asserting.Exceptions
{
    public class AssertException : Exception
    {
        protected AssertException(String userMessage)
            : base(userMessage)
        {
        }
    }

    public class NotInRangeException : AssertException
    {
        /// <summary>
        /// Values are stored as strings taken when the exception is created, so later changes to
        /// the original objects do not alter the message.
        /// </summary>
        private readonly string actual;
        private readonly string high;
        private readonly string low;

        public NotInRangeException(object actual, object low, object high)
            : base("Assert.NotInRange() Failure")
        {
            this.low = low == null ? null : low.ToString();
            this.high = high == null ? null : high.ToString();
            this.actual = actual == null ? null : actual.ToString();
        }

        public string Actual 
        {
            get { return actual; }
        }

        public string High 
        {
            get { return high; }
        }

        public string Low 
        {
            get { return low; }
        }
        
        public override string Message
        {
            // Example: actual 15, low 1, high 10 gives 'Assert.NotInRange() Failure', then 'Range:
            // (1 - 10)' and 'Actual: 15' on separate lines. A null Low or High prints as empty
            // text, while a null Actual prints '(null)'.
            get { return string.Format("{0}\r\nRange:  ({1} - {2})\r\nActual: {3}", base.Message, Low, High, Actual ?? "(null)"); }
        }
    }

    public class FalseException : AssertException
    {
        public FalseException(String userMessage)
            : base(userMessage ?? "Assert.False() Failure")
        {
        }
    }

    public class EqualException : AssertException
    {
        private readonly string actual;
        private readonly string expected;
        
        public EqualException(object expected, object actual, String userMessage)
            : base(userMessage)
        {
            this.actual = actual == null ? null : ConvertToString(actual);
            this.expected = expected == null ? null : ConvertToString(expected);
        }

        public override string Message
        {
            get { return string.Format("{0}{3}Expected: {1}{3}Actual:   {2}", base.Message, expected ?? "(null)", actual ?? "(null)", Environment.NewLine); }
        }

        /// <summary>
        /// Arrays are expanded one level, e.g. an int array {1, 2} becomes "System.Int32[] { 1, 2
        /// }", and a null item prints "(null)". Other values use ToString.
        /// </summary>
        private static string ConvertToString(object value)
        {
            Array a = value as Array;
            if (a == null) return value.ToString();

            var sa = new System.Collections.Generic.List<string>();

            foreach (var v in a)
            {
                sa.Add(v == null ? "(null)" : v.ToString());
            }
            // A multi-dimensional array is flattened in row-major order, so an int[2,2] holding
            // {{1,2},{3,4}} lists 1, 2, 3, 4 after System.Int32[,].
            return value.GetType().FullName + " { " + String.Join(", ", sa.ToArray()) + " }";
        }
    }

    public class InRangeException : AssertException
    {
        private readonly string actual;
        private readonly string high;
        private readonly string low;

        /// <summary>
        /// Same string capture and Message layout as NotInRangeException, with 'Assert.InRange()
        /// Failure' as the fixed base text.
        /// </summary>
        public InRangeException(object actual, object low, object high)
            : base("Assert.InRange() Failure")
        {
            this.low = low == null ? null : low.ToString();
            this.high = high == null ? null : high.ToString();
            this.actual = actual == null ? null : actual.ToString();
        }

        public string Actual 
        {
            get { return actual; }
        }

        public string High 
        {
            get { return high; }
        }

        public string Low 
        {
            get { return low; }
        }
        
        public override string Message
        {
            get { return string.Format("{0}\r\nRange:  ({1} - {2})\r\nActual: {3}", base.Message, Low, High, Actual ?? "(null)"); }
        }
    }

    public class TrueException : AssertException
    {
        public TrueException(String userMessage)
            : base(userMessage ?? "Assert.True() Failure")
        {
        }
    }

    /// <summary>
    /// Inherits the Expected and Actual lines of EqualException, so a failed Same shows both
    /// values' strings even when they print identically.
    /// </summary>
    public class SameException : EqualException
    {
        public SameException(object expected, object actual, String userMessage)
            : base(expected, actual, userMessage ?? "Assert.Same() Failure")
        {
        }
    }

    public class NullException : AssertException
    {
        public NullException(String userMessage)
            : base(userMessage ?? "Assert.Null() Failure")
        {
        }
    }

    public class NotNullException : AssertException
    {
        public NotNullException(String userMessage)
            : base(userMessage ?? "Assert.NotNull() Failure")
        {
        }
    }
}
