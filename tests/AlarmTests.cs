/*
 * Checks on a freshly installed database how alarm recipients are chosen. Users, a group with its
 * members, an off-duty shift and masks are stored first. The users an alarm reaches are then
 * compared with what the mask, group and shift queries return, and checked again after a member
 * leaves the group.
 */
using SymeVia;
using Xunit;
using D = SymeVia.ALARM_MUSK.DESTINATION;
using static SymeVia.ALARM_STATUS.ALARM_TYPE;

namespace Tests
{
    public class AlarmTests
    {
        [Fact]
        public void AlarmUsersAreTheEnabledUsersOnShiftThatTheMasksReach()
        {
            using DatabaseMySql db = DatabaseInstallTests.Install();
            // Inserts a user and asserts that the insert worked. Cid is stored disabled and Dan
            // deleted, so neither may be reached by an alarm.
            ALARM_USER U(string n, bool enabled = true, bool deleted = false)
            { ALARM_USER u = new ALARM_USER { Name = n, Enabled = enabled, Deleted = deleted }; Assert.True(db.Insert(u)); return u; }
            ALARM_USER ann = U("Ann"), bob = U("Bob"), cid = U("Cid", false), dan = U("Dan", true, true), eve = U("Eve");
            ALARM_GROUP g = new ALARM_GROUP { Name = "Night", Enabled = true };
            Assert.True(db.Insert(g));
            Assert.Equal(ann.Id, g.Id); // a group id that is also a user id: masks and routing keep them apart
            foreach (ALARM_USER u in new[] { bob, cid, eve }) Assert.True(db.Insert(new ALARM_GROUP_USER { GId = g.Id, UId = u.Id }));
            // Eve is off all day, for the hour around now.
            SHIFT.REPEAT_DAY allDay = new SHIFT.REPEAT_DAY();
            allDay.TimeRanges.Add(0, new SHIFT.REPEAT.TIME_RANGE(0, TimeSpan.TicksPerDay - 1));
            Assert.True(db.Insert(new ALARM_SHIFT { AUId = eve.Id, Name = "Off", From = DateTime.Now.AddHours(-1), To = DateTime.Now.AddHours(1),
                Mode = ALARM_SHIFT.MODE.EXCLUDE, Repeat = allDay }));
            ALARM_MUSK M(ALARM_MUSK.DESTINATION d, int id, ALARM_STATUS.ALARM_TYPE t = ABOVE_MAXIMUM)
            {
                ALARM_MUSK m = new ALARM_MUSK { Type = t, Source = ALARM_MUSK.SOURCE.FRIDGE, SourceId = 7, SourceChannel = 0, Destination = d, DestinationId = id };
                Assert.True(db.Insert(m));
                return m;
            }
            ALARM_MUSK toAnn = M(D.USER, ann.Id), toGroup = M(D.GROUP, g.Id), bobLow = M(D.USER, bob.Id, BELOW_MINIMUM);
            // Dan's mask, and one aimed at user id -1 that no row has, must reach nobody. Bob's
            // own mask is for a different alarm type.
            M(D.USER, dan.Id); M(D.USER, -1);

            ALARM alarm = new ALARM(new ALARM_STATUS(ABOVE_MAXIMUM, null, null, 0, ALARM_STATUS.MODE.IN), "hot");
            // Ann is reached through her own mask and Bob only through the group. Cid (disabled)
            // and Eve (on her exclude shift) are group members left out. The keys are ordered
            // because the dictionary's order is not asserted.
            Assert.Equal(new[] { ann.Id, bob.Id }, db.AlarmUsers(alarm, ALARM_MUSK.SOURCE.FRIDGE, 7, 0).Keys.Order());
            // The masks name channel 0, so channel 1 of the same fridge matches none.
            Assert.Empty(db.AlarmUsers(alarm, ALARM_MUSK.SOURCE.FRIDGE, 7, 1));

            Assert.Equal(toGroup.Id, Assert.Single(db.AlarmMusks(D.GROUP, g.Id)).Id);
            Assert.Equal(toAnn.Id, Assert.Single(db.AlarmMusksUser(ann.Id)).Id);
            Assert.Equal(new[] { toGroup.Id, bobLow.Id }, db.AlarmMusksUser(bob.Id).Select(m => m.Id).Order());
            Assert.Equal("Night", db.AlarmGroup(g.Id).Name);
            Assert.Equal(g.Id, Assert.Single(db.AlarmGroupsUser(bob.Id)).Id);
            Assert.Equal(g.Id, Assert.Single(db.AlarmGroupsIdUser(bob.Id)));
            // Group membership lists disabled and off-shift members too; only the alarm routing
            // leaves them out.
            Assert.Equal("Bob Cid Eve", string.Join(" ", db.AlarmGroupUsers(g.Id).Select(u => u.Name)));
            // A deleted user reads back as null.
            Assert.Null(db.AlarmUser(dan.Id));
            Assert.Single(db.AlarmUserShifts(eve.Id));
            Assert.False(db.AlarmUserAvailable(eve.Id, DateTime.Now));
            Assert.True(db.AlarmUserAvailable(eve.Id, DateTime.Now.AddHours(2)));

            Assert.True(db.RemoveUserFromGroup(g.Id, bob.Id));
            // A second removal of the same member finds no row and reports false.
            Assert.False(db.RemoveUserFromGroup(g.Id, bob.Id));
            // With Bob out of the group, the group mask reaches no one who may be alerted, and
            // only Ann remains.
            Assert.Equal(ann.Id, Assert.Single(db.AlarmUsers(alarm, ALARM_MUSK.SOURCE.FRIDGE, 7, 0)).Key);
        }
    }
}
