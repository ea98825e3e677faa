using System;
using System.IO;
using System.Linq;
using pelveVel.Model;
using Xunit;

namespace pelveVel.Tests
{
    /// <summary>
    /// The user's device groups as the profile keeps them: the main window's view model stores each
    /// group as (name, unique id, expanded) in UserGroups and each of its devices as a GroupDefine,
    /// and rebuilds the tree from both at start-up.
    /// </summary>
    [Collection("Profile")]
    public class AppGroupTests : IDisposable
    {
        private readonly string mFolder = Path.Combine(Path.GetTempPath(), "pelvevel-tests", Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            try { Directory.Delete(mFolder, true); } catch (IOException) { }
        }

        [Fact]
        public void UserGroups_AndTheirDevices_ReadBackFromTheProfile()
        {
            // the profile lives under the user's application data, which Mono takes from XDG_CONFIG_HOME
            string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", mFolder);
            try
            {
                var profile = new SettingProfile().Read();
                profile.UserGroups.Add(("Group 1", "638700000000000001", false));
                profile.UserGroupPairList.Add(new GroupDefine { GroupUniqueID = "638700000000000001", DeviceID = "0103-00188C123456" });
                profile.Save();

                var read = new SettingProfile().Read();

                Assert.Equal(("Group 1", "638700000000000001", false), read.UserGroups.Single());
                var pair = read.UserGroupPairList.Single();
                Assert.Equal(("638700000000000001", "0103-00188C123456"), (pair.GroupUniqueID, pair.DeviceID));
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            }
        }
    }
}
