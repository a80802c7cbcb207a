/*
 * Parses property text through the static WebAdapterProperties and checks the groups and instances
 * it builds. The read helper writes the text to a temporary file, clears the static group list,
 * runs init, and returns group 0. InstanceTests relies on that helper too. The first test asserts
 * that a non-numeric value ends the reading, so only groups defined before it are kept. The second
 * asserts that a missing file gives one default group.
 */
using System.IO;
using System.Collections;
using Xunit;

namespace ZenreLor.ServletExec.Tests
{
    /// <summary>
    /// The group list is static, so the tests that read properties run one at a time, each from
    /// an empty list.
    /// </summary>
    [Collection("WebAdapterProperties")]
    public class WebAdapterPropertiesTests
    {
        public static Group read(string text)
        {
            string path = Path.GetTempFileName();
            File.WriteAllText(path, text);
            // Clearing first makes getGroup(0) the first group of this text.
            WebAdapterProperties.getGroups().Clear();
            WebAdapterProperties.init(path);
            // The file is gone after init, so everything the tests inspect was read during init.
            File.Delete(path);
            return WebAdapterProperties.getGroup(0);
        }

        [Fact]
        public void readsGroupsAndInstancesUntilAValueIsNotANumber()
        {
            Group first = read(
                "#servletexec.commented.instances=zeta:1\n" +
                "\n" +
                "servletexec.first.instances=alpha:80,beta\\\n" +
                "a line without an equals sign\n" +
                "servletexec.first.pool-increment=0\n" +
                "servletexec.second.instances=gamma:81\n" +
                "servletexec.second.retrytime=soon\n" +
                "servletexec.third.instances=delta:82\n");

            // retrytime=soon is not a number, so the third group is never added.
            Assert.Equal(2, WebAdapterProperties.getGroups().Count);
            Assert.Equal("first", first.getName());
            Assert.Equal("second", WebAdapterProperties.getGroup(1).getName());

            Instance alpha = first.getInstance(0);
            Instance beta = first.getInstance(1);
            Assert.Equal("alpha", alpha.getAddress());
            Assert.Equal(80, alpha.getPort());
            Assert.Equal("beta", beta.getAddress());
            // An instance given without a port gets 9999.
            Assert.Equal(9999, beta.getPort());

            // pool-increment reaches instances added before it; with 0 nothing opens.
            Assert.Equal(0, beta.getPoolIncrement());
            // Increment 0 opens no socket, so no connection is returned.
            Assert.Null(alpha.getNextConnection());
        }

        [Fact]
        public void missingFileGivesTheDefaultGroup()
        {
            WebAdapterProperties.getGroups().Clear();
            // The directory does not exist, so the file cannot be found.
            WebAdapterProperties.init(Path.Combine(Path.GetTempPath(), "no-such-dir", "bluedragon.properties"));

            Group grp = WebAdapterProperties.getGroup(0);
            Assert.Single(WebAdapterProperties.getGroups());
            Assert.Equal("default", grp.getName());
            Assert.Equal("127.0.0.1", grp.getInstance(0).getAddress());
            Assert.Equal(9999, grp.getInstance(0).getPort());
        }
    }
}
