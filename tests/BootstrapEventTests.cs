/*
 * Checks that JsonConvert turns each kind of bootstrap line into its own BootstrapEvent subclass,
 * and that incomplete or unknown lines throw. Read passes no settings, so the subclass is chosen
 * through the BootstrapEvent type itself.
 */
using java_launcher_wpf;
using Newtonsoft.Json;
using Xunit;

namespace tests
{
    public class BootstrapEventTests
    {
        private static BootstrapEvent Read(string json) => JsonConvert.DeserializeObject<BootstrapEvent>(json);

        [Fact]
        public void EachKindOfLineBecomesItsEvent()
        {
            var version = Assert.IsType<BootstrapVersionEvent>(Read("{\"type\":\"VERSION\",\"bootstrapVersion\":\"1.10\"}"));
            Assert.Equal("1.10", version.bootstrapVersion);
            // The line carries no launcherVersion, so that field stays null.
            Assert.Null(version.launcherVersion);

            var task = Assert.IsType<BootstrapTaskEvent>(Read(
                "{\"type\":\"TASK\",\"taskName\":\"libs\",\"localizedTaskName\":\"Libraries\",\"progress\":0.457}"));
            Assert.Equal("libs", task.taskName);
            Assert.Equal("Libraries", task.localizedTaskName);
            // Progress is read as a fraction, here 0.457.
            Assert.Equal(0.457, task.progress);

            var alert = Assert.IsType<BootstrapAlertEvent>(Read("{\"type\":\"ALERT\",\"alertType\":\"WARNING\",\"message\":\"low disk\"}"));
            Assert.Equal(BootstrapAlertType.WARNING, alert.alertType);
            Assert.Equal("low disk", alert.message);

            Assert.IsType<BootstrapDisposeEvent>(Read("{\"type\":\"DISPOSE\"}"));
        }

        [Fact]
        public void MissingRequiredFieldOrUnknownTypeThrows()
        {
            // This TASK line lacks progress, the field whose absence must throw.
            Assert.ThrowsAny<JsonException>(() => Read("{\"type\":\"TASK\",\"taskName\":\"libs\",\"localizedTaskName\":\"Libraries\"}"));
            // UPGRADE is no BootstrapEventType name.
            Assert.ThrowsAny<JsonException>(() => Read("{\"type\":\"UPGRADE\"}"));
            // No type key at all.
            Assert.ThrowsAny<JsonException>(() => Read("{\"bootstrapVersion\":\"1.10\"}"));
        }
    }
}
