using System.Collections.Generic;
using Microsoft.Practices.Composite.Events;
using Microsoft.Practices.Composite.Presentation.Events;
using Xunit;

namespace BackEnd.Tests
{
    public class EventAggregatorTests
    {
        private class NumberEvent : CompositePresentationEvent<int> { }

        [Fact]
        public void PublishedEventReachesSubscriberUntilUnsubscribed()
        {
            IEventAggregator aggregator = new EventAggregator();
            var seen = new List<int>();
            void OnNumber(int n) => seen.Add(n);

            aggregator.GetEvent<NumberEvent>().Subscribe(OnNumber, true);
            aggregator.GetEvent<NumberEvent>().Publish(1);
            aggregator.GetEvent<NumberEvent>().Unsubscribe(OnNumber);
            aggregator.GetEvent<NumberEvent>().Publish(2);

            Assert.Equal(new[] { 1 }, seen);
        }
    }
}
