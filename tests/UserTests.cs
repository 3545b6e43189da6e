/*
 * Tests the USER password helpers: hashing and checking, the strength rules and the round trip
 * between access levels and their display names. NAMES returns each resource key unchanged, so the
 * level names can be checked without real resources.
 */
using System.Resources;
using SymeVia;
using Xunit;

namespace Tests
{
    public class UserTests
    {
        // Answers each resource key with the key itself.
        class NAMES : ResourceManager { public override string GetString(string name) => name; }

        [Fact]
        public void HashedPasswordChecksOnlyTheSamePassword()
        {
            USER user = new USER { Password = USER.HashPassword("Secret12") };
            Assert.True(user.CheckPassword("Secret12"));
            // The check is case-sensitive. Changing one letter's case fails.
            Assert.False(user.CheckPassword("secret12"));
        }

        [Fact]
        public void PasswordEnforcementNamesTheFirstRuleBroken()
        {
            Assert.Equal(string.Empty, USER.PasswordEnforcement("Secret12"));
            Assert.Equal("Invalid pasword", USER.PasswordEnforcement(null));
            // Each input breaks a single rule, so the message shows which rule the check reports:
            // length, uppercase, lowercase or number.
            Assert.Contains("8 characters", USER.PasswordEnforcement("Sec12"));
            Assert.Contains("uppercase", USER.PasswordEnforcement("secret12"));
            Assert.Contains("lowercase", USER.PasswordEnforcement("SECRET12"));
            Assert.Contains("number", USER.PasswordEnforcement("SecretAB"));
        }

        [Fact]
        public void LevelNamesReadBackToTheirLevel()
        {
            foreach (USER.LEVEL level in Enum.GetValues<USER.LEVEL>())
                Assert.Equal(level, USER.Level4String(USER.String4Level(level, new NAMES()), new NAMES()));
            // Without a resource manager, the name is an empty string.
            Assert.Equal(string.Empty, USER.String4Level(USER.LEVEL.ADMINISTRATOR, null));
        }
    }
}
