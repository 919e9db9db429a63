/*
 * Pins down how Database.Table behaves through its query handles. Changes apply at once within a
 * handle, while the insert, update and drop events and a single query report wait until the handle
 * is disposed. Rejected operations change nothing and raise nothing, disposing frees the table for
 * the next handle, and a synchronization handle keeps a mirror collection current until it is
 * disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Valvalix.HardwareAPI.Runtime;
using Xunit;

namespace Valvalix.Tests.Core
{
    public class DatabaseTests
    {
        [Fact]
        public void Table_ChangesAreQueriedAtOnceAndReportedInOrderOnDispose()
        {
            var table = new Database.Table<string, int>();
            var seen = new List<string>();
            table.onInsert += e => seen.Add($"+{e.key}={e.value}");
            table.onUpdate += e => seen.Add($"~{e.key}:{e.oldValue}>{e.newValue}");
            table.onDrop += e => seen.Add($"-{e.key}");
            var reports = new List<Database.QueryReport<string, int>>();
            table.onQuery += reports.Add;

            using (var q = table.GetQueryHandle())
            {
                q.Insert("a", 1);
                q.Insert("b", 2);
                Assert.True(q.InsertOrUpdate("c", 3));
                Assert.False(q.InsertOrUpdate("a", 10));
                Assert.True(q.Drop("b"));
                Assert.False(q.Drop("missing"));
                Assert.Equal(10, q.Select("a"));
                Assert.Null(q.Select("b"));
                // Reads already see the changes above, yet no event has fired while the handle is
                // open.
                Assert.Empty(seen);
            }

            // Events follow the order of the calls: InsertOrUpdate shows as an insert for the new
            // key c and as an update for the existing a, and the failed Drop of a missing key
            // leaves no event.
            Assert.Equal(new[] { "+a=1", "+b=2", "+c=3", "~a:1>10", "-b" }, seen);
            // All five changes arrive in one report for the one disposed handle.
            Assert.Equal(5, Assert.Single(reports).events.Count);
        }

        [Fact]
        public void QueryHandle_RejectsDuplicateInsertMissingUpdateAndUseAfterDispose()
        {
            var table = new Database.Table<string, int>();
            var events = 0;
            table.onInsert += _ => events++;
            table.onUpdate += _ => events++;

            var q = table.GetQueryHandle();
            q.Insert("a", 1);
            Assert.Throws<Exception>(() => q.Insert("a", 2));
            Assert.Throws<Exception>(() => q.Update("b", 2));
            q.Dispose();

            // Only the first insert counted; the throwing insert and update added no event.
            Assert.Equal(1, events);
            Assert.Throws<ObjectDisposedException>(() => q.Insert("c", 3));
            using (var again = table.GetQueryHandle()) // the table lock was released
                Assert.Equal(1, again.Select("a"));
        }

        // Validators run key, value, entry; the entry validator may rely on the value being valid.
        [Theory]
        [InlineData("", "x", typeof(Database.InvalidKeyException<string>))]
        [InlineData("k", null, typeof(Database.InvalidValueException<string>))]
        [InlineData("k", "x", typeof(Database.InvalidEntryException<string, string>))]
        public void Validators_RejectInsertUpdateAndInsertOrUpdateAlike(string key, string value, Type expected)
        {
            // Case by case: the empty key fails the key check; k with null fails the value check
            // before StartsWith could meet null; k with x passes both and fails the entry check,
            // since x does not start with k.
            var table = new Database.Table<string, string>(k => k.Length > 0, v => v != null, (k, v) => v.StartsWith(k));
            using (var seed = table.GetQueryHandle()) seed.Insert("k", "k1");
            var raised = 0;
            table.onQuery += r => raised += r.events.Count;

            using (var q = table.GetQueryHandle())
            {
                Assert.Throws(expected, () => q.Insert(key, value));
                // Update with the absent key "" still throws the key exception, so validation
                // comes before the existence check.
                Assert.Throws(expected, () => q.Update(key, value));
                Assert.Throws(expected, () => q.InsertOrUpdate(key, value));
                Assert.Equal(new[] { KeyValuePair.Create("k", "k1") }, q.ToArray());
            }
            Assert.Equal(0, raised);
        }

        [Fact]
        public void ReadOnlyArray_WrappersOfOneArrayAreEqual()
        {
            var a = new[] { 1, 2 };
            Assert.Equal(new ReadOnlyArray<int>(a), new ReadOnlyArray<int>(a));
            // A wrapper built from the values 1, 2 is not equal to one over the array a, even
            // though both hold 1, 2.
            Assert.NotEqual(new ReadOnlyArray<int>(a), new ReadOnlyArray<int>(1, 2));
        }

        [Fact]
        public void Synchronize_MirrorsLaterChangesUntilDisposed()
        {
            var table = new Database.Table<string, int>();
            using (var q = table.GetQueryHandle()) { q.Insert("a", 1); q.Insert("b", 2); }

            object mutex = null;
            ICollection<KeyValuePair<string, int>> mirror = null;
            Database.Table<string, int>.SynchronizationHandle sync;
            // Synchronize fills in the mutex and mirror passed by ref as null.
            using (var q = table.GetQueryHandle()) sync = q.Synchronize(ref mutex, ref mirror);
            var synchronized = 0;
            sync.onSynchronize += () => synchronized++;

            using (var q = table.GetQueryHandle()) { q.Insert("c", 3); q.Update("a", 10); q.Drop("b"); }
            Assert.Equal(new[] { ("a", 10), ("c", 3) }, mirror.Select(p => (p.Key, p.Value)).OrderBy(p => p.Key));
            // Three changes in one handle bring one onSynchronize call.
            Assert.Equal(1, synchronized);

            sync.Dispose();
            using (var q = table.GetQueryHandle()) q.Insert("d", 4);
            // After sync.Dispose, the insert of d no longer reaches the mirror, which keeps its
            // two entries.
            Assert.Equal(2, mirror.Count);
        }
    }
}
