/*
 * Tests the assertion helpers, imported as Check so that xUnit's Assert stays free to check them.
 * Failed checks throw typed exceptions whose messages are compared exactly. A failed check is also
 * logged at Error level with a stack trace, which the tests read back through Captured. The cases
 * cover equality rules, identity, argument guards and range messages.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net.Core;
using Valrira.Bugslayer.Asserting.Exceptions;
using Xunit;
using Check = Valrira.Bugslayer.Asserting.Assert;

namespace Valrira.Bugslayer.Tests
{
    public class AssertTests
    {
        [Fact]
        public void FailedConditionsLogThenThrow()
        {
            // A fresh Guid in the message lets Captured.Event find the one event this run logged,
            // though the memory appender keeps events from every test.
            string id = Guid.NewGuid().ToString();

            Assert.Equal("not true " + id, Assert.Throws<TrueException>(() => Check.IsTrue(false, "not true " + id)).Message);
            Assert.Equal("Assert.False() Failure", Assert.Throws<FalseException>(() => Check.IsFalse(true)).Message);
            Assert.Equal("Assert.Null() Failure", Assert.Throws<NullException>(() => Check.IsNull(id)).Message);
            Assert.Equal("Assert.NotNull() Failure", Assert.Throws<NotNullException>(() => Check.IsNotNull(null)).Message);
            Check.IsTrue(true);
            Check.IsNotNull(id);

            LoggingEvent failure = Captured.Event("[Assert]: not true " + id);
            Assert.Equal(Level.Error, failure.Level);
            // The rendered message is the prefixed text, then one stack frame per line; allowing 3
            // to 11 lines tolerates varying call depth but still demands at least two frames.
            string[] logged = failure.RenderedMessage.Split('\n');
            Assert.Equal("[Assert]: not true " + id, logged[0]);
            Assert.InRange(logged.Length, 3, 11);
            Assert.All(logged.Skip(1), line => Assert.StartsWith("at ", line.Trim()));
        }

        [Fact]
        public void FailIsNoAssertException()
        {
            try
            {
                // Fail throws InvalidOperationException, not an AssertException, so a catch for
                // AssertException does not see it.
                Check.Fail();
            }
            catch (AssertException)
            {
                Assert.Fail("Fail was caught as an AssertException");
            }
            catch (InvalidOperationException e)
            {
                Assert.Equal("Assert.Fail() Failure", e.Message);
            }
        }

        [Fact]
        public void EqualFailsWithExpectedAndActual()
        {
            Check.Equal(3, 3, "same");
            var e = Assert.Throws<EqualException>(() => Check.Equal(new[] { 1, 2 }, null, "differ"));
            // The message is the caller's text, then Expected and Actual on their own lines; an
            // array prints its type and items, and null prints as (null).
            Assert.Equal("differ" + Environment.NewLine + "Expected: System.Int32[] { 1, 2 }" + Environment.NewLine + "Actual:   (null)", e.Message);
            e = Assert.Throws<EqualException>(() => Check.Equal(new[] { "a", null }, new[] { "a", "b" }, "null item"));
            Assert.Contains("Expected: System.String[] { a, (null) }", e.Message);
        }

        [Fact]
        public void EqualComparesByAssertComparerRules()
        {
            // These pass: two nulls, equal strings, a struct through IEquatable, and lists with
            // equal items in the same order.
            Check.Equal<string>(null, null, "both null");
            Check.Equal("ab", "ab", "strings by CompareTo");
            Check.Equal(new Point(1, 2), new Point(1, 2), "IEquatable");
            Check.Equal(new List<int> { 1, 2 }, new List<int> { 1, 2 }, "item by item");

            Assert.Throws<EqualException>(() => Check.Equal("a", null, "one null"));
            // 1 and 1L are equal as numbers, but boxed as object their runtime types differ, and
            // that alone fails the check.
            Assert.Throws<EqualException>(() => Check.Equal<object>(1, 1L, "runtime types differ"));
            Assert.Throws<EqualException>(() => Check.Equal(new Point(1, 2), new Point(2, 1), "IEquatable"));
            Assert.Throws<EqualException>(() => Check.Equal(new List<int> { 1, 2 }, new List<int> { 1, 2, 3 }, "longer"));
            Assert.Throws<EqualException>(() => Check.Equal(new List<int> { 1, 3 }, new List<int> { 1, 2 }, "item differs"));
            // Arrays holding separate but equal lists still fail, because the item-by-item
            // comparison is not applied again to the nested lists.
            Assert.Throws<EqualException>(() => Check.Equal(new[] { new List<int> { 1 } }, new[] { new List<int> { 1 } }, "one level deep"));
            // The comparer never returns 0, and only 0 counts as equal, so the check fails
            // whatever the values.
            Assert.Throws<EqualException>(() => Check.Equal(1, 2, Comparer<int>.Create((x, y) => 1), "only 0 is equal"));
        }

        [Fact]
        public void SameComparesIdentity()
        {
            Check.Same(null, null, null);
            string text = "text";
            Check.Same(text, text, null);

            // new string copies the characters into a distinct object, so the contents match but
            // the references do not.
            var e = Assert.Throws<SameException>(() => Check.Same(text, new string(text.ToCharArray()), null));
            Assert.StartsWith("Assert.Same() Failure", e.Message);
        }

        [Fact]
        public void ArgumentGuardsThrowForNullAndEmpty()
        {
            Assert.Equal("items", Assert.Throws<ArgumentNullException>(() => Check.ArgumentNotNull("items", null)).ParamName);
            Assert.Equal("items", Assert.Throws<ArgumentNullException>(() => Check.ArgumentNotNullOrEmpty("items", null)).ParamName);
            var e = Assert.Throws<ArgumentException>(() => Check.ArgumentNotNullOrEmpty("items", new int[0]));
            Assert.Equal("items", e.ParamName);
            Assert.StartsWith("Argument was empty", e.Message);

            // read counts the items the guard pulls from the lazy sequence; it ends at 1, so the
            // guard stops after the first item.
            int read = 0;
            Check.ArgumentNotNullOrEmpty("items", Enumerable.Range(1, 3).Select(i => ++read));
            Assert.Equal(1, read);
        }

        [Fact]
        public void RangeFailuresPrintLowHighAndActual()
        {
            // A null bound prints as nothing and a null actual value as (null); these expected
            // messages spell out CRLF line breaks.
            Assert.Equal("Assert.InRange() Failure\r\nRange:  (1 - 9)\r\nActual: 12", new InRangeException(12, 1, 9).Message);
            Assert.Equal("Assert.NotInRange() Failure\r\nRange:  ( - 9)\r\nActual: (null)", new NotInRangeException(null, null, 9).Message);
        }

        /// <summary>
        /// Compared only through IEquatable&lt;Point&gt;, on both coordinates, so (1, 2) and (2, 1)
        /// differ.
        /// </summary>
        private struct Point : IEquatable<Point>
        {
            private readonly int x;
            private readonly int y;

            public Point(int x, int y)
            {
                this.x = x;
                this.y = y;
            }

            public bool Equals(Point other)
            {
                return x == other.x && y == other.y;
            }
        }
    }
}
