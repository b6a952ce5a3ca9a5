/*
 * Extends EventLog so that the event source is registered before the log is used, and offers
 * helpers that write entries typed as Error or Information.
 */
using System.Diagnostics;

namespace ZenlaNia.Garvetro.DbServer.Management
{
    public class EventLog2 : EventLog
    {
        /// <summary>
        /// Private, so instances come only from Create, which registers the source first.
        /// </summary>
        private EventLog2(string log, string machine, string source) : base(log, machine, source)
        {
        }

        public static EventLog2 Create(string log, string machine, string source)
        {
            // The source is created on the given machine and bound to the given log only when it
            // does not exist yet, so later runs skip this step.
            if (!SourceExists(source, machine))
                CreateEventSource(new EventSourceCreationData(source, log) { MachineName = machine });
            return new EventLog2(log, machine, source);
        }

        public void WriteErrorEntry(string message)
        {
            WriteEntry(message, EventLogEntryType.Error);
        }

        public void WriteSuccessEntry(string message)
        {
            WriteEntry(message, EventLogEntryType.Information);
        }
    }
}
