/*
 * Checks that Main, once the player goes on duty, logs its load line and registers exactly the
 * eight named callouts. It also checks that every callout refuses to start when the player is far
 * from any scene.
 */
using System.Linq;
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class PluginTests
    {
        [Fact]
        public void GoingOnDutyRegistersTheEightCallouts()
        {
            new Main().Initialize();
            Functions.SetPlayerOnDuty(true);
            Assert.Contains("[log] [belteMex] Plugin loaded.", Game.Lines);
            // The expected names are in sorted order to match OrderBy.
            Assert.Equal(new[] { "Bank Needs Assistance", "Construction Worker Found Dead", "Noise Disturbance", "Parking Dispute",
                                 "Sergeant Requested", "Stolen Tanker", "Suspicious Ammo Purchase", "Trespassing at Taxi Yard" },
                         Functions.RegisteredCallouts.OrderBy(n => n));
        }

        [Fact]
        public void EveryCalloutRefusesASceneBeyondTheMaximumDistance()
        {
            // At (9000, 9000) every scene is beyond range; 30 offers each must all return null,
            // unlike Play.Start's up to 300.
            Play.Player.Position = new Vector3(9000f, 9000f, 0f);
            Assert.Equal(8, Functions.RegisteredCallouts.Length);
            foreach (string name in Functions.RegisteredCallouts)
                for (int offer = 0; offer < 30; offer++)
                    Assert.Null(Functions.StartCallout(name));
        }
    }
}
