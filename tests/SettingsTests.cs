/*
 * Checks that each settings class writes its values into Data and that its C4D reader gives back
 * equal Data, the expected number of changes, and null for a configuration of another type. It
 * also checks how relay changes are reported, how a null text is stored, and the failed-login ban.
 */
using MailKit.Security;
using SymeVia;
using Xunit;

namespace Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// All settings objects are built with this one fixed time.
        /// </summary>
        static readonly DateTime WHEN = new DateTime(2026, 1, 2, 3, 4, 5);

        [Fact]
        public void EachSettingsClassReadsBackWhatItsSettersWroteAndListsTheChanges()
        {
            var alarm = new CONFIGURATION_SETTINGS_ALARM(WHEN) { System_name = "plant", Alarm_language = "en",
                Alarm_system_Offset = new DateTime(2026, 1, 1, 7, 8, 9), Alarm_system_Interval = TimeSpan.FromHours(5),
                Alarm_max_age = TimeSpan.FromHours(6), Alarm_node_timeout = TimeSpan.FromHours(7), Alarm_gateway_timeout = TimeSpan.FromHours(8),
                Battery_values_ZED = new CONFIGURATION_SETTINGS_ALARM.BATTERY_VALUES(1.1, 1.2, 1.3),
                Battery_values_LORA = new CONFIGURATION_SETTINGS_ALARM.BATTERY_VALUES(2.1, 2.2, 2.3) };
            // Enables is indexed by the TRACE and EVENT constants, and each entry holds its own
            // flags.
            alarm.Enables[CONFIGURATION_SETTINGS_ALARM.TRACE].temperature = true;
            alarm.Enables[CONFIGURATION_SETTINGS_ALARM.EVENT].delta_pressure = true;
            var relays = new CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038(WHEN);
            relays.Relays[1].Add(ALARM_STATUS.ALARM_TYPE.ABOVE_MAXIMUM);
            relays.Relays[2].Add(ALARM_STATUS.ALARM_TYPE.NO_POWER);
            var user = new CONFIGURATION_SETTINGS_USER(WHEN) { Branch = "b", AlarmDays = 1, BranchPrintDays = 2, DataViewDays = 3,
                PrintTable = true, ShowListAlarmFridge = true, ShowVisualDataOnStart = true, VisualDataViewStart = "v",
                ReportOverscanTop = -1, ReportOverscanLeft = 2, ReportOverscanBottom = 3, ReportOverscanRight = 4 };
            user.Signature.SignatureMode = CONFIGURATION_SETTINGS_USER.SIGNATURE.SIGNATURE_MODE.LAST;
            user.Signature.SignatureName = true;
            var tslog = new CONFIGURATION_SETTINGS_TSLOG21(WHEN) { NoDataAlarmHours = 3, BatteryCheck = false, LogoutTimeout = 9,
                Enableprofiles = true, EnableAdvancedGraphCustomizations = true, ShowReceived = true, PrintTable = true, ExitOnIdle = true };
            tslog.setGroupLabel("en", "Room"); tslog.setGroupLabel("it", "Stanza"); tslog.setSensorLabel("EN", "Fridge"); tslog.setSensorLabel("IT", "Frigo");
            tslog.BannedLogins.Tryouts = 5;
            tslog.BannedLogins.Update("ann", true);

            // Each case holds a settings object, its configuration type, its reader, a default
            // object to compare against or null, and the number of changes expected. Worked count
            // for the alarm case: seven plain values, three per battery set and two enables give
            // 15. For the user case: eight values, four overscans and two signature fields give
            // 14.
            var cases = new (CONFIGURATION_SETTINGS set, CONFIGURATION.TYPE type, Func<CONFIGURATION, CONFIGURATION_SETTINGS> read, CONFIGURATION_SETTINGS fresh, int changes)[] {
                (alarm, CONFIGURATION.TYPE.ALARM_GENERAL, CONFIGURATION_SETTINGS_ALARM.C4D, new CONFIGURATION_SETTINGS_ALARM(WHEN), 15),
                (relays, CONFIGURATION.TYPE.ALARM_SENDER_BRAINBOXES_ED038, CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038.C4D, new CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038(WHEN), 2),
                (new CONFIGURATION_SETTINGS_ALARM_EMAIL(WHEN) { From = "f", Smtp = "s", Port = 2525, User = "u", Password = "p", UseSSL = true },
                    CONFIGURATION.TYPE.ALARM_SENDER_EMAIL, CONFIGURATION_SETTINGS_ALARM_EMAIL.C4D, new CONFIGURATION_SETTINGS_ALARM_EMAIL(WHEN), 6),
                (new CONFIGURATION_SETTINGS_ALARM_EMAIL_MK(WHEN) { From = "f", Smtp = "s", Port = 2525, User = "u", Password = "p", SecureSocketOptions = SecureSocketOptions.StartTls },
                    CONFIGURATION.TYPE.ALARM_SENDER_EMAIL_MK, CONFIGURATION_SETTINGS_ALARM_EMAIL_MK.C4D, new CONFIGURATION_SETTINGS_ALARM_EMAIL_MK(WHEN), 6),
                (new CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY(WHEN) { From = "f", Quality = "q", User = "u", Password = "p" },
                    CONFIGURATION.TYPE.ALARM_SENDER_SMS_SKEBBY, CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY.C4D, new CONFIGURATION_SETTINGS_ALARM_SMS_SKEBBY(WHEN), 4),
                (new CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO(WHEN) { From = "f", Account_sid = "a", Auth_token = "t" },
                    CONFIGURATION.TYPE.ALARM_SENDER_SMS_TWILIO, CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO.C4D, new CONFIGURATION_SETTINGS_ALARM_SMS_TWILIO(WHEN), 3),
                (new CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO(WHEN) { From = "f", Account_sid = "a", Auth_token = "t", Voice = "man", Language = "en-GB" },
                    CONFIGURATION.TYPE.ALARM_SENDER_VOICE_TWILIO, CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO.C4D, new CONFIGURATION_SETTINGS_ALARM_VOICE_TWILIO(WHEN), 5),
                (user, CONFIGURATION.TYPE.USER, CONFIGURATION_SETTINGS_USER.C4D, null, 14),
                (new CONFIGURATION_SETTINGS_WORKSTATION(WHEN) { RootFolder = "r", LastUserName = "l", ToggleUnitSeconds = 4,
                    ToggleVisualizationSeconds = 5, CycleVisualizations = true, DelayMinutes = 6 },
                    CONFIGURATION.TYPE.WORSTATION, CONFIGURATION_SETTINGS_WORKSTATION.C4D, null, 6),
                (tslog, CONFIGURATION.TYPE.TSLOG21, CONFIGURATION_SETTINGS_TSLOG21.C4D, null, 13),
                (new CONFIGURATION_SETTINGS_GATEWAY(WHEN) { Api_version = "2", GatewayID = "g" },
                    CONFIGURATION.TYPE.GATEWAY, CONFIGURATION_SETTINGS_GATEWAY.C4D, null, 2),
            };
            foreach (var c in cases)
            {
                // Only Data is carried over, so the reader rebuilds every field from the
                // serialized text.
                CONFIGURATION_SETTINGS back = c.read(new CONFIGURATION(c.type) { Data = c.set.Data });
                Assert.Equal(c.set.Data, back.Data);
                // When fresh is null, the parameterless Changes is used on the original object.
                // Otherwise the object read back is compared to the default one.
                Assert.Equal(c.changes, (c.fresh == null ? c.set.Changes() : back.Changes(c.fresh)).Count);
                // The same Data under type NONE makes the reader return null.
                Assert.Null(c.read(new CONFIGURATION(CONFIGURATION.TYPE.NONE) { Data = c.set.Data }));
            }
            // A relay type added is "NOT INCLUDED -> INCLUDED", one removed the other way round.
            var none = new CONFIGURATION_SETTINGS_ALARM_BRAINBOXES_ED038(WHEN);
            // Relays[1] is reported as "relay 2", so relay names are one-based. What holds the
            // relay, and each value holds the alarm type followed by INCLUDED or NOT INCLUDED.
            Assert.Equal(new[] { "relay 2 ABOVE_MAXIMUM NOT INCLUDED ABOVE_MAXIMUM INCLUDED", "relay 3 NO_POWER NOT INCLUDED NO_POWER INCLUDED" },
                relays.Changes(none).Select(x => $"{x.What} {x.OldValue} {x.NewValue}"));
            Assert.Equal("ABOVE_MAXIMUM INCLUDED", none.Changes(relays)[0].OldValue);
            // A null text is stored as an empty one, and the fields after it still read back.
            var noUser = CONFIGURATION_SETTINGS_ALARM_EMAIL.C4D(new CONFIGURATION(CONFIGURATION.TYPE.ALARM_SENDER_EMAIL) {
                Data = new CONFIGURATION_SETTINGS_ALARM_EMAIL(WHEN) { User = null, Password = "p", UseSSL = true }.Data });
            Assert.Equal(("", "p", true), (noUser.User, noUser.Password, noUser.UseSSL));
        }

        [Fact]
        public void ALoginIsBannedAfterItsTryoutsUntilTheTimeoutOrAValidLogin()
        {
            var banned = new CONFIGURATION_SETTINGS_TSLOG21(WHEN).BannedLogins;
            // Two failures stay under the default tryouts, so the login is not banned yet.
            for (int i = 0; i < 2; i++) banned.Update("ann", true);
            Assert.Equal(TimeSpan.Zero, banned.IsBanned("ann"));
            banned.Update("ann", true);
            // The third failure bans the login for about ten minutes, and IsBanned returns the
            // time left.
            Assert.InRange(banned.IsBanned("ann").TotalSeconds, 600, 658);
            Assert.Equal(3, banned.FailedLoginCount("ann"));
            // Moving the last failure 11 minutes back ends the ban even though the count is still
            // 3.
            banned.Logins["ann"].LastFailedLogin = DateTime.Now.AddMinutes(-11);
            Assert.Equal(TimeSpan.Zero, banned.IsBanned("ann"));
            banned.Update("ann", true);
            // An Update with false resets the count to zero and lifts the ban.
            banned.Update("ann", false);
            Assert.Equal((0, TimeSpan.Zero), (banned.FailedLoginCount("ann"), banned.IsBanned("ann")));
            // A login with no recorded failures is never banned.
            Assert.Equal(TimeSpan.Zero, banned.IsBanned("bob"));
        }
    }
}
