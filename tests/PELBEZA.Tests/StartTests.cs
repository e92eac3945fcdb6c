/*
 * Tests start-up parts that keep static state: the ribbon filter list file read by
 * FilterListStore, the UserSettings file with its in-memory cache, and the SubscriptionGuard
 * registry with its bypass. Each test resets that state at its start or end, since later tests in
 * the same process see it.
 */
using System.IO;
using Alignment;
using App.Resources;
using WallSplitting;
using Xunit;

namespace PELBEZA.Tests
{
    public class StartTests
    {
        [Fact]
        public void RibbonFilterListGivesHiddenAndShownModesAndSkipsTheRest()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilterListStore.FilePath));
            File.Delete(FilterListStore.FilePath);
            // Loading with no file leaves the list empty instead of failing.
            FilterListStore.LoadFileEntries();
            Assert.False(FilterListStore.HasEntries());

            // Comment, malformed and blank lines are skipped, and only Hidden or Shown give a
            // mode, with spaces round the equals sign and the case of the value ignored.
            File.WriteAllLines(FilterListStore.FilePath, new[]
            {
                "# panels and buttons", "Panel2Name=Hidden", "Button05Name = shown", "Button06Name=Standard", "broken line", ""
            });
            FilterListStore.LoadFileEntries();

            Assert.True(FilterListStore.HasEntries());
            // Keys are matched without regard to case.
            Assert.Equal(ViewMode.Hidden, FilterListStore.GetListMode("panel2name"));
            Assert.Equal(ViewMode.Shown, FilterListStore.GetListMode("Button05Name"));
            Assert.Null(FilterListStore.GetListMode("Button06Name"));
            Assert.Null(FilterListStore.GetListMode("Button07Name"));
            // The file is removed and reloaded so that later tests start with an empty list.
            File.Delete(FilterListStore.FilePath);
            FilterListStore.LoadFileEntries();
        }

        [Fact]
        public void SettingsFileHeldOpenAtStartIsReadLaterAndLosesNoValue()
        {
            UserSettings.SetValue("first", "1");
            string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), StringTable.d(), StringTable.CachedString1801());
            // A new session: the settings are read again from the file.
            typeof(UserSettings).GetField("values", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).SetValue(null, null);
            // The file is held open with no sharing, so the fresh read fails: GetValue gives an
            // empty string, and second=2 is set while the file is still locked.
            using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                Assert.Equal("", UserSettings.GetValue("first"));
                UserSettings.SetValue("second", "2");
            }
            // Once the file is free the stored value is read again, and both the old value and the
            // one set while locked end up in the file.
            Assert.Equal("1", UserSettings.GetValue("first"));
            Assert.Contains("first=1", File.ReadAllLines(path));
            Assert.Contains("second=2", File.ReadAllLines(path));
        }

        [Fact]
        public void GateRegistersLockedToolsAndTheBypassCoversEveryTool()
        {
            // RequireSubscription itself opens a WPF window for a registered tool, so the rules it
            // rests on are tested here: only registered (locked) keys stop a command.
            SubscriptionGuard.Reset();
            // Keys are a StringTable prefix plus a tool name.
            string key = StringTable.GetString3213() + "AUDIT";
            Assert.False(SubscriptionGuard.IsRegistered(key));

            SubscriptionGuard.Register(key);
            SubscriptionGuard.Register("");
            // Registration ignores case, and neither the empty key nor null counts as registered.
            Assert.True(SubscriptionGuard.IsRegistered(key.ToLowerInvariant()));
            Assert.False(SubscriptionGuard.IsRegistered(StringTable.GetString3213() + "HEALTH"));
            Assert.False(SubscriptionGuard.IsRegistered(null));

            // With the bypass on, IsRegistered is true for any key, even null.
            SubscriptionGuard.EnableBypass();
            Assert.True(SubscriptionGuard.IsBypassed);
            Assert.True(SubscriptionGuard.IsRegistered(null));

            // Reset clears both the bypass and every registration.
            SubscriptionGuard.Reset();
            Assert.False(SubscriptionGuard.IsBypassed);
            Assert.False(SubscriptionGuard.IsRegistered(key));
        }
    }
}
