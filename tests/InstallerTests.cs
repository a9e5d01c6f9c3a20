/*
 * Runs Install and Uninstall against a fresh data folder that holds one vanilla instance, then
 * inspects the instance's files and what FindInstances reports afterwards. xUnit builds a new
 * InstallerTests for each test, so the constructor's fixture is never shared between tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Drift.Setup.Tests {
    public class InstallerTests {
        /// <summary>
        /// Field initializers run before the constructor body, so the data folder exists by the
        /// time the instance is written into it.
        /// </summary>
        readonly string root = FindInstancesTests.NewDataFolder();
        readonly string instance;

        public InstallerTests() {
            FindInstancesTests.WriteInstance(root, "vanilla", "InstanceType=OneSix\nname=Vanilla\n", FindInstancesTests.Vanilla);
            instance = Path.Combine(root, "instances", "vanilla");
        }

        [Fact]
        public async Task InstallAddsTheClientOnceAndBacksUpEachRun() {
            await Installer.Install(root, "vanilla");
            string output = await Installer.Install(root, "vanilla");

            Assert.Contains("FLUO is installed.", output);
            Assert.True(File.Exists(Path.Combine(instance, "libraries", "drift-client-1.0.0.jar")));
            Assert.Contains("\"dev.drift:drift-client:1.0.0\"", File.ReadAllText(Path.Combine(instance, "patches", "dev.drift.client.json")));
            string pack = File.ReadAllText(Path.Combine(instance, "mmc-pack.json"));
            // Splitting on the quoted uid yields one more piece than there are occurrences. After
            // Skip(1), exactly one piece means the second run did not add the client again.
            Assert.Single(pack.Split(new[] { "\"dev.drift.client\"" }, StringSplitOptions.None).Skip(1));
            Assert.Contains("\"net.minecraft\"", pack);
            string[] backups = Directory.GetDirectories(Path.Combine(instance, "fluo-backups"));
            Assert.Equal(2, backups.Length);
            // Only one backup holds the patch, which fits each run copying the instance before
            // changing it: the first copy predates the client.
            Assert.Single(backups, backup => File.Exists(Path.Combine(backup, "patches", "dev.drift.client.json")));
            Instance found = Installer.FindInstances(root).Single();
            Assert.True(found.HasFluo && found.CanInstall);
        }

        [Fact]
        public async Task UninstallRemovesTheClientAndKeepsTheRest() {
            await Installer.Install(root, "vanilla");
            string output = await Installer.Uninstall(root, "vanilla");

            Assert.Contains("FLUO is uninstalled.", output);
            string pack = File.ReadAllText(Path.Combine(instance, "mmc-pack.json"));
            Assert.DoesNotContain("dev.drift.client", pack);
            Assert.Contains("\"org.lwjgl\"", pack);
            Assert.Contains("\"net.minecraft\"", pack);
            Assert.False(File.Exists(Path.Combine(instance, "patches", "dev.drift.client.json")));
            Assert.False(File.Exists(Path.Combine(instance, "libraries", "drift-client-1.0.0.jar")));
            // One backup comes from Install and one from Uninstall.
            Assert.Equal(2, Directory.GetDirectories(Path.Combine(instance, "fluo-backups")).Length);
            Instance found = Installer.FindInstances(root).Single();
            Assert.True(!found.HasFluo && found.CanInstall);
        }

        [Fact]
        public async Task AMissingInstanceFailsWithTheScriptsMessage() {
            InvalidOperationException failure = await Assert.ThrowsAsync<InvalidOperationException>(() => Installer.Install(root, "missing"));
            // The message embeds the root path exactly as it was passed in.
            Assert.Equal("The instance missing was not found in " + root + ".", failure.Message);
        }
    }
}
