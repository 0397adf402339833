/*
 * Checks that ChillConfig reads Plugins/LSPDFR/belteMex.ini under the current folder. A temporary
 * game folder gets a file that sets only InteractKey and MaxCalloutDistance. A fresh AppDomain
 * then reads the settings there and hands back a single string through its data slot.
 */
using System;
using System.IO;
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class ChillConfigTests
    {
        // ChillConfig is read once per process, so a new AppDomain reads it with a game folder of its own.
        [Fact]
        public void SettingsAreReadFromPluginsLspdfrUnderTheGameFolder()
        {
            string game = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(game, "Plugins", "LSPDFR"));
            File.WriteAllText(Path.Combine(game, "Plugins", "LSPDFR", "belteMex.ini"),
                "[Keys]\nInteractKey=E\n[General]\nMaxCalloutDistance=10\n");
            string before = Environment.CurrentDirectory;
            AppDomain domain = AppDomain.CreateDomain("game", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                Environment.CurrentDirectory = game;
                domain.DoCallBack(Read);
                // E comes from the file, End is the default for the key the file leaves out, and a
                // point 20 m from the player falls outside the maximum distance of 10 that the
                // file sets.
                Assert.Equal("[E] [End] in range: False", domain.GetData("read"));
            }
            finally
            {
                Environment.CurrentDirectory = before;
                AppDomain.Unload(domain);
                Directory.Delete(game, true);
            }
        }

        private static void Read()
        {
            Vector3 at = Game.LocalPlayer.Character.Position;
            AppDomain.CurrentDomain.SetData("read", ChillConfig.IKS + " " + ChillConfig.EKS
                + " in range: " + ChillConfig.IsInRange(new Vector3(at.X + 20f, at.Y, at.Z)));
        }
    }
}
