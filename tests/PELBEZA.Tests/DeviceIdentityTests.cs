/*
 * Checks that the device id has a fixed shape and stays the same between calls, and that no seat
 * is granted when the server setting is empty or when the server answers but refuses. The test
 * server is created inside a using block. The setting is pointed at it while it runs and emptied
 * again before it is disposed.
 */
using Alignment;
using PELBEZA.Servers;
using Xunit;

namespace PELBEZA.Tests
{
    public class DeviceIdentityTests
    {
        [Fact]
        public void DeviceGetsNoSeatFromARefusingServerNorWithoutOne()
        {
            string id = DeviceIdentity.GetDeviceId();
            // The id must be four groups of four upper-case hex digits joined by hyphens. The next
            // line asks again to prove that the value does not change between calls.
            Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", id);
            Assert.Equal(id, DeviceIdentity.GetDeviceId());

            // With the server setting empty, enrolment fails, the server counts as unreachable and
            // the out reason must still explain why.
            UserSettings.SetValue(DeviceIdentity.LicenseServerKey, "");
            Assert.False(DeviceIdentity.EnrolWithCode("CODE-1", "Tester", out string why));
            Assert.False(DeviceIdentity.CouldReachServer());
            Assert.NotEmpty(why);

            using (var server = new LicenseServer())
            {
                UserSettings.SetValue(DeviceIdentity.LicenseServerKey, server.BaseUrl);
                // The server is reachable, so CouldReachServer is true, yet enrolment and the
                // access notice are both refused.
                Assert.False(DeviceIdentity.EnrolWithCode("CODE-1", "Tester", out why));
                Assert.True(DeviceIdentity.CouldReachServer());
                Assert.False(DeviceIdentity.NotifyAccessRequest("Audit", "Tester", "", ""));

                // Starts at Succeeded so that the Failed check below can only pass if the callback
                // actually ran.
                ChangeKind verdict = ChangeKind.Succeeded;
                using (var done = new System.Threading.ManualResetEventSlim())
                {
                    DeviceIdentity.VerifyAsync(kind => { verdict = kind; done.Set(); });
                    // The wait is bounded to ten seconds, so a callback that never arrives fails
                    // the test instead of hanging it.
                    Assert.True(done.Wait(System.TimeSpan.FromSeconds(10)));
                }
                Assert.Equal(ChangeKind.Failed, verdict);
                Assert.False(DeviceIdentity.SeatIsBound());
                Assert.False(DeviceIdentity.IsRegistered());
                // Emptied before the server is disposed so that later tests never read the URL of
                // a closed server.
                UserSettings.SetValue(DeviceIdentity.LicenseServerKey, "");
            }
        }
    }
}
