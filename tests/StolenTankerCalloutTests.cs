using System;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;
using Xunit;

namespace belteMex.Tests
{
    public class StolenTankerCalloutTests
    {
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void TankerExplodesUnlessTheSuspectIsOutAndArrested(bool arrest)
        {
            // the caller by the woods south of Mission Row: the tanker waits under 2 km away
            var callout = Play.Start("Stolen Tanker", c =>
            {
                Play.Set(c, "_callerSpotIdx", 8);
                Play.Set(c, "_callerPos", new Vector3(480f, -1700f, 30f));
            });
            Play.TalkTo(Play.Until(() => Play.Field<Ped>(callout, "_caller")));
            Play.Await("Proceed code three.");
            Vehicle cab = Play.Until(() => Play.Field<Vehicle>(callout, "_tankerCab"));
            Ped suspect = Play.Until(() => Play.Field<Ped>(callout, "_suspect"));
            Assert.True(suspect.IsInVehicle(cab, false));
            // the cab heads (-sin h, cos h), as the game's headings go: the trailer stands 14 m behind it
            Vehicle trailer = Play.Field<Vehicle>(callout, "_tankerTrailer");
            // Degrees to radians. At heading 90 the cab faces (-1, 0), so the trailer stands at
            // cab X + 14 with the same Y.
            double h = cab.Heading * Math.PI / 180;
            // Compared to one decimal place.
            Assert.Equal(cab.Position.X + 14 * Math.Sin(h), trailer.Position.X, 1);
            Assert.Equal(cab.Position.Y - 14 * Math.Cos(h), trailer.Position.Y, 1);
            // Putting the player on the suspect's spawn point is what starts the pursuit.
            Play.Player.Position = Play.Field<Vector3>(callout, "_suspectPos");
            Play.Await("[pursuit] active for the player: g_m_y_lost_01");
            if (arrest)
            {
                NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", suspect); // pulled out of the cab
                Functions.ArrestPed(suspect);
                Play.Await("Timer gestoppt");
            }
            else Play.Await("The tanker has detonated.");
            Play.Finish(callout);
            // The cab is blown up and the warning shown only when the suspect was not arrested.
            Assert.Equal(!arrest, Play.Called("EXPLODE_VEHICLE", cab));
            Assert.Equal(!arrest, Play.Shown("EXPLOSION!"));
        }
    }
}
