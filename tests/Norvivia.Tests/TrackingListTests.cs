/*
 * Tests TrackingList, which keeps logs of added and removed items and raises CollectionChanged. It
 * can also load its items once from a delegate, and it refuses duplicates. With false as second
 * argument, it refuses every edit.
 */
using System;
using System.Collections.Specialized;
using Norvivia.Common.Sql;
using Xunit;

namespace Norvivia.Tests
{
    public class TrackingListTests
    {
        [Fact]
        public void LogsAddedAndRemovedItemsAndRaisesEvents()
        {
            var list = new TrackingList<string>(new[] { "a", "b" }, true);
            var actions = "";
            // Appends "+" for each Add event and "-" for each Remove event, so the event order can
            // be compared as a string.
            list.CollectionChanged += (s, e) => actions += e.Action == NotifyCollectionChangedAction.Add ? "+" : "-";

            list.Add("c");
            list.Remove("a");

            Assert.Equal(new[] { "b", "c" }, list);
            Assert.Equal(new[] { "c" }, list.GetAddedItems());
            Assert.Equal(new[] { "a" }, list.GetRemovedItems());
            Assert.Equal("+-", actions);
            list.ClearAddedItems();
            list.ClearRemovedItems();
            Assert.Empty(list.GetAddedItems());
            Assert.Empty(list.GetRemovedItems());
        }

        [Fact]
        public void RemoveThenAddLogsTheItemOnlyAsAdded()
        {
            var list = new TrackingList<string>(new[] { "a" }, true);
            // An initial item that is removed and then added again is expected to appear only in
            // the added log.
            list.Remove("a");
            list.Add("a");

            Assert.Equal(new[] { "a" }, list.GetAddedItems());
            Assert.Empty(list.GetRemovedItems());
        }

        [Fact]
        public void LoadsOnceOnFirstUse()
        {
            var loads = 0;
            // The loader runs on first use rather than in the constructor, and only once, although
            // Count and Contains both read the items.
            var list = new TrackingList<int>(() => { loads++; return new[] { 1, 2 }; }, false);
            Assert.Equal(0, loads);

            Assert.Equal(2, list.Count);
            Assert.Contains(1, list);
            Assert.Equal(1, loads);
        }

        [Fact]
        public void RejectsDuplicatesAndEditsWhenNotSavable()
        {
            var list = new TrackingList<int>(new[] { 1 }, true);
            Assert.Throws<ArgumentException>(() => list.Add(1));

            // The parameterless constructor gives an empty list that accepts edits.
            var empty = new TrackingList<int>();
            empty.Add(1);
            Assert.Equal(new[] { 1 }, empty);

            var readOnly = new TrackingList<int>(new[] { 1 }, false);
            Assert.Throws<NotSupportedException>(() => readOnly.Add(2));
            Assert.Throws<NotSupportedException>(() => readOnly.Remove(1));
            Assert.Throws<NotSupportedException>(() => readOnly.Clear());
        }
    }
}
