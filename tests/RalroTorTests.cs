/*
 * Sends one alarm through the trace sender and one through the event sender, then reads both back
 * within a two-minute window around now. The trace holds the address and subject, joined by a
 * colon, in What and the body in Before. The event keeps source, group and description, with type
 * NONE.
 */
using RalroTor;
using SymeVia;
using Xunit;

namespace Tests
{
    public class RalroTorTests
    {
        [Fact]
        public void TraceAndEventSendersWriteWhatTracesAndEventsReadBack()
        {
            using DatabaseMySql database = DatabaseInstallTests.Install();
            DateTime from = DateTime.Now.AddMinutes(-1), to = DateTime.Now.AddMinutes(1);

            Assert.Equal("Trace added", new ALARM_SENDER_TRACE(null, null, database).Send("a@b.it", "too warm", "fridge 1"));
            new ALARM_SENDER_EVENT(null, null, database).Event(DateTime.Now, "node 1", "group 1", "too cold");

            TRACE trace = Assert.Single(database.Traces(from, to, null, null, Database.AUDIT_MODE.ALL), t => t.Action == TRACE.ACTION.SENT_EMAIL);
            Assert.Equal(("a@b.it:too warm", "fridge 1"), (trace.What, trace.Before));
            EVENT evt = Assert.Single(database.Events(from, to, Database.EVENT_MODE.ALL));
            Assert.Equal(("node 1", "group 1", "too cold", EVENT.TYPE.NONE), (evt.Source, evt.Group, evt.Description, evt.Type));
        }
    }
}
