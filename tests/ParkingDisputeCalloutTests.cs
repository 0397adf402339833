/*
 * Plays the "Parking Dispute" callout at chosen spots with a forced _outcome, talking to the
 * caller first and then the other driver. Each scene is picked before acceptance by copying one
 * element of the callout's static Spots array into _spot. Some rows then wait for the
 * ChillConfig.AKS prompt and hold the accept or decline key. Every row checks the text shown or
 * kept hidden, that the scene blip is gone and that car B is gone or away from car A.
 */
using System;
using System.Windows.Forms;
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class ParkingDisputeCalloutTests
    {
        // spot 0: a public lot (menu); spot 5: a disabled bay (menu); spot 6: a car across three spaces
        [Theory]
        [InlineData(0, 0, "accept", "Deal with it yourself", "already late for work")]
        [InlineData(0, 0, "decline", "Unbelievable... fine.", null)]
        [InlineData(5, 0, "accept", "The disabled bay is now free.", null)]
        [InlineData(5, 0, "decline", "Issue a warning – driver moves out", "The disabled bay is now free.")]
        [InlineData(6, 1, null, "Driver is refusing to cooperate.", "Vehicle moved.")]
        public void CallerThenOtherDriverThenTheOfficersChoice(int spot, int outcome, string choice, string shown, string notShown)
        {
            var callout = Start(spot, out Ped a, out Ped b);
            Play.Set(callout, "_outcome", outcome);
            // At the other spots PedB is the caller and is talked to first.
            bool carAcrossSpaces = spot == 6; // there PedA calls and PedB owns the car
            Play.TalkTo(carAcrossSpaces ? a : b);
            // The second driver is only approached once _callerDone turns true.
            Play.Until(() => Play.Field<bool>(callout, "_callerDone"));
            Play.TalkTo(carAcrossSpaces ? b : a);
            if (choice != null)
            {
                // Waits for the text held in ChillConfig.AKS before the key is held for 1.5 s.
                Play.Await(ChillConfig.AKS);
                Play.Hold(choice == "accept" ? ChillConfig.DisputeAcceptKey : ChillConfig.DisputeDeclineKey);
            }
            Play.Await(shown);
            Play.Finish(callout);
            // A null notShown skips this check.
            if (notShown != null) Assert.False(Play.Shown(notShown));
            Assert.False(Play.Field<Blip>(callout, "_sceneBlip").IsValid());
            Vehicle carB = Play.Field<Vehicle>(callout, "_vehB");
            // Passes if _vehB is null or its position differs from _vehA's.
            Assert.True(carB == null || carB.Position != Play.Field<Vehicle>(callout, "_vehA").Position);
        }

        [Fact]
        public void DriversStopArguingWhenLspdfrEndsTheCallout()
        {
            var callout = Start(0, out Ped a, out Ped b);
            // Spot 0 is used; the speech native must stop on both drivers after LSPDFR ends the
            // callout.
            Assert.False(Play.CalledAfterLspdfrEnds(callout, "PLAY_PED_AMBIENT_SPEECH_NATIVE", a, b));
        }

        private static LSPD_First_Response.Mod.Callouts.Callout Start(int spot, out Ped a, out Ped b)
        {
            // The pin runs before acceptance; GetValue throws if spot is outside Spots.
            var callout = Play.Start("Parking Dispute", c => Play.Set(c, "_spot", ((Array)Play.Static(c.GetType(), "Spots")).GetValue(spot)));
            a = Play.Until(() => Play.Field<Ped>(callout, "_pedA"));
            b = Play.Until(() => Play.Field<Ped>(callout, "_pedB"));
            return callout;
        }
    }
}
