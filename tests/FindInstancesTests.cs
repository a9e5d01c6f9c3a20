/*
 * Builds a temporary data folder with one instance directory per case and checks what
 * Installer.FindInstances returns for it. NewDataFolder, WriteInstance and the Vanilla pack are
 * internal so that InstallerTests can build its fixtures the same way.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Drift.Setup.Tests {
    public class FindInstancesTests {
        /// <summary>
        /// Pack with LWJGL and game 1.8.9. Its only "]}" is the final one, so the cases below add a
        /// component by replacing it.
        /// </summary>
        internal const string Vanilla = "{\"formatVersion\":1,\"components\":[{\"uid\":\"org.lwjgl\",\"version\":\"2.9.4-nightly-20150209\"},{\"uid\":\"net.minecraft\",\"version\":\"1.8.9\"}]}";

        /// <summary>
        /// Writes instances/id in a FreeSM data folder: its instance.cfg and, unless null, its mmc-pack.json.
        /// </summary>
        internal static void WriteInstance(string root, string id, string config, string pack) {
            string directory = Path.Combine(root, "instances", id);
            Directory.CreateDirectory(directory);
            File.WriteAllText(Path.Combine(directory, "instance.cfg"), config);
            if (pack != null) File.WriteAllText(Path.Combine(directory, "mmc-pack.json"), pack);
        }

        internal static string NewDataFolder() {
            string root = Path.Combine(Path.GetTempPath(), "DriftSetupTests", Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(root, "instances"));
            return root;
        }

        [Fact]
        public void ListsOnlyInstancesThatCanBeInstalledIntoOrCleanedUpSortedByName() {
            string root = NewDataFolder();
            // CRLF line endings check that the name comes out as Zeta, with no trailing carriage
            // return.
            WriteInstance(root, "vanilla", "InstanceType=OneSix\r\nname=Zeta\r\n", Vanilla);
            WriteInstance(root, "installed", "InstanceType=OneSix\nname=alpha\n", Vanilla.Replace("]}", ",{\"uid\":\"dev.drift.client\",\"version\":\"1.0.0\"}]}"));
            WriteInstance(root, "leftover", "InstanceType=OneSix\nname=Mid\n", Vanilla.Replace("1.8.9", "1.12.2"));
            Directory.CreateDirectory(Path.Combine(root, "instances", "leftover", "patches"));
            File.WriteAllText(Path.Combine(root, "instances", "leftover", "patches", "dev.drift.client.json"), "{}");
            WriteInstance(root, "newer", "InstanceType=OneSix\nname=Newer\n", Vanilla.Replace("1.8.9", "1.12.2"));
            WriteInstance(root, "forge", "InstanceType=OneSix\nname=Forge\n", Vanilla.Replace("]}", ",{\"uid\":\"net.minecraftforge\",\"version\":\"11.15.1.2318\"}]}"));
            WriteInstance(root, "legacy", "InstanceType=Legacy\nname=Legacy\n", Vanilla);
            // Both components lose their version key, yet the instance is expected to be
            // installable, so cachedVersion is read in its place.
            WriteInstance(root, "cached", "InstanceType=OneSix\nname=beta\n", Vanilla.Replace("\"version\"", "\"cachedVersion\""));
            // The expected name is the id: the later blank entry overrides Old, and a blank name
            // falls back to the id.
            WriteInstance(root, "unnamed", "name=Old\nInstanceType=OneSix\nname=  \n", Vanilla);
            WriteInstance(root, "broken", "InstanceType=OneSix\nname=Broken\n", "not json");
            WriteInstance(root, "notalist", "InstanceType=OneSix\nname=Not a list\n", "{\"components\":7}");
            WriteInstance(root, "nopack", "InstanceType=OneSix\nname=No pack\n", null);

            Instance[] found = Installer.FindInstances(root).ToArray();

            // The order alpha, beta, Mid, unnamed, Zeta ignores case, since an ordinal sort would
            // put Mid and Zeta first. The newer, forge, legacy, broken, notalist and nopack
            // instances are all left out.
            Assert.Equal(new[] { "installed", "cached", "leftover", "unnamed", "vanilla" }, found.Select(instance => instance.Id));
            Assert.Equal(new[] { "alpha", "beta", "Mid", "unnamed", "Zeta" }, found.Select(instance => instance.Name));
            Assert.Equal(new[] { true, true, false, true, true }, found.Select(instance => instance.CanInstall));
            // Leftover has the client only through its patches file, and it is not installable
            // because it is on 1.12.2.
            Assert.Equal(new[] { true, false, true, false, false }, found.Select(instance => instance.HasFluo));
            // Pointing at the instances folder itself finds nothing instead of throwing.
            Assert.Empty(Installer.FindInstances(Path.Combine(root, "instances")));
        }
    }
}
