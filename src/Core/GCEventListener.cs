/*
 * Event listener that turns on verbose events from the .NET runtime event source and counts
 * GCAllocationTick_V4 events per type name. The type name is read from the sixth payload field and
 * kept in a thread-safe dictionary. GetEstimatedCount returns the tally for a name, or zero if it
 * was never seen.
 */
using System.Collections.Concurrent;
using System.Diagnostics.Tracing;

namespace FakeAgent.Core;

public class GCEventListener : EventListener
    {
        /// <summary>
        /// Значения - количество
        /// </summary>
        private readonly ConcurrentDictionary<string, long> _objectCounts = new();

        /// <summary>
        /// Called once for each event source the listener sees; every source name is printed to the
        /// console, but events are enabled only for the runtime source.
        /// </summary>
        protected override void OnEventSourceCreated(EventSource eventSource)
        {
            Console.WriteLine("eventSource.Name: " + eventSource.Name);

            if (eventSource.Name == "Microsoft-Windows-DotNETRuntime")
            {
                EnableEvents(eventSource, EventLevel.Verbose, (EventKeywords)0x0000000000000001L);
            }
        }

        protected override void OnEventWritten(EventWrittenEventArgs eventData)
        {
            // См. ETW-события для GC
            // https://learn.microsoft.com/en-us/dotnet/framework/performance/garbage-collection-etw-events

            if (eventData.EventName == "GCAllocationTick_V4")
            {
                // Events whose sixth payload field is not a non-empty string are ignored.
                if (eventData.Payload?[5] is string typeName && !string.IsNullOrEmpty(typeName))
                {
                    // Adds one per event, and a new name starts at 1, so the figure counts
                    // allocation-tick events rather than individual objects.
                    _objectCounts.AddOrUpdate(typeName, 1, (_, count) => count + 1);
                }
            }
        }

        /// <summary>
        /// Оценка из вывода GC, типо.
        /// </summary>
        public long GetEstimatedCount(string typeName)
        {
            return _objectCounts.TryGetValue(typeName, out var count) ? count : 0;
        }
    }
