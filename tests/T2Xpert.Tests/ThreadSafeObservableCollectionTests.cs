/*
 * Tests which change notifications ThreadSafeObservableCollection raises, through a subclass that
 * records each action and exposes the protected InsertItem.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using WPFTicker;
using Xunit;

namespace T2Xpert.Tests
{
    /// <summary>
    /// ThreadSafeObservableCollection carries the LDPC trend to the ticker graph.
    /// </summary>
    public class ThreadSafeObservableCollectionTests
    {
        class Collection : ThreadSafeObservableCollection<int>
        {
            public readonly List<NotifyCollectionChangedAction> Raised = new List<NotifyCollectionChangedAction>();

            public Collection()
            {
                // Recording every action lets a test assert that exactly one notification of the
                // expected kind was raised.
                CollectionChanged += (sender, e) => Raised.Add(e.Action);
            }

            public void InsertAt(int index, int item)
            {
                InsertItem(index, item);
            }
        }

        [Fact]
        public void AddRangeRaisesOneResetAndAnEmptyRangeNone()
        {
            var values = new Collection();
            values.AddRange(new[] { 1, 2, 3 });
            // An empty range must raise nothing, so the single Reset comes from the first call
            // alone.
            values.AddRange(new int[0]);

            Assert.Equal(new[] { 1, 2, 3 }, values);
            Assert.Equal(NotifyCollectionChangedAction.Reset, Assert.Single(values.Raised));
        }

        [Fact]
        public void ARemovalRaisesRemove()
        {
            var values = new Collection { 1, 2 };
            // Drops whatever the collection initializer raised, so only the removal is counted.
            values.Raised.Clear();

            values.RemoveAt(0);

            Assert.Equal(new[] { 2 }, values);
            Assert.Equal(NotifyCollectionChangedAction.Remove, Assert.Single(values.Raised));
        }

        [Fact]
        public void AnInsertPastCountIsDropped()
        {
            var values = new Collection { 1 };
            // Index 3 is past Count 1, so the item is dropped without an exception; index 1 equals
            // Count and appends.
            values.InsertAt(3, 9);
            values.InsertAt(1, 2);

            Assert.Equal(new[] { 1, 2 }, values);
        }
    }
}
