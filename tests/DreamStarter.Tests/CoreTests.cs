/*
 * Checks that PersistentProperty survives reopening and reads damage as zero, that ErrorLog.Write
 * returns the file it wrote, and that the taskbar icon is among the compiled WPF resources. The
 * assembly attribute stops tests from running in parallel, because the network tests change
 * process-wide state such as an environment variable and Settings.Default.
 */
using System;
using System.Collections;
using System.IO;
using System.Resources;
using DreamStarter.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DreamStarter.Tests
{
    public class CoreTests
    {
        [Fact]
        public void PersistentPropertyKeepsValuesAcrossInstancesAndReadsDamageAsZero()
        {
            // A fresh file name on each run keeps leftovers from earlier runs out of the test.
            string path = Path.Combine(Path.GetTempPath(), "persistent-" + Guid.NewGuid().ToString("N") + ".json");
            try
            {
                // Writing through one instance and reading through a new one shows the value went
                // to the file. A key that was never set reads as 0.
                new PersistentProperty(path).Set("runs", 42);
                var reopened = new PersistentProperty(path);
                Assert.Equal(42, reopened.Get("runs"));
                Assert.Equal(0, reopened.Get("absent"));

                // After the file is overwritten with broken JSON, a read returns 0 instead of
                // throwing.
                File.WriteAllText(path, "{ not json");
                Assert.Equal(0, new PersistentProperty(path).Get("runs"));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ErrorLogWriteReturnsFileWithDetails()
        {
            // The returned path is the log file itself, so the test can read it back and delete
            // it.
            string path = ErrorLog.Write("details of the failure");
            Assert.Contains("details of the failure", File.ReadAllText(path));
            File.Delete(path);
        }

        [Fact]
        public void StarterCarriesTaskbarIconAmongWpfResources()
        {
            // MainWindow loads "Resources/icon.png"; WPF keeps resource keys in lower case.
            using (var stream = typeof(ErrorLog).Assembly.GetManifestResourceStream("DreamStarter.g.resources"))
            using (var reader = new ResourceReader(stream))
            {
                bool found = false;
                // ResourceReader only offers enumeration, so every key is visited; |= keeps found
                // true once the key has matched.
                foreach (DictionaryEntry entry in reader)
                    found |= (string)entry.Key == "resources/icon.png";
                Assert.True(found);
            }
        }
    }
}
