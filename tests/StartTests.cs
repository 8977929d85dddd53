/*
 * Checks that the loaded plugin writes its config file with both settings at their default of
 * true, each under its own section.
 */
using System.IO;
using Xunit;

namespace MCZombieCompat.Tests
{
    public class StartTests
    {
        [Fact]
        public void Loaded_plugin_writes_its_two_settings_with_their_defaults()
        {
            Assert.NotNull(Host.Plugin);
            string cfg = File.ReadAllText(Path.Combine(Host.Root, "config", "000.SelteVik.MCZombieFix.cfg"));

            Assert.Matches(@"\[MCZombie Compatibility\][^\[]*Guarantee Zombie On Minecraft Maps = true", cfg);
            Assert.Matches(@"\[Rotten Flesh\][^\[]*Sickness Effect = true", cfg);
        }
    }
}
