/*
 * Plays Sergeant Requested. ReachTheCar fixes the outcome and places the reported car at the docks
 * entry of the callout's vehicle spots, then has the player hear the first officer and the
 * civilian and stand at the car. At outcome 10 the car is abandoned and is reported to a second
 * officer; at 50 a suspect flees in a police car, and at 90 one fights. Two more tests cover the
 * civilian before the officer and the offer distance.
 */
using System;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class EquipmentCalloutTests
    {
        private const string Name = "Sergeant Requested";
        private static readonly Vector3 CitizenPos = new Vector3(431.47f, -975.30f, 30.7058f);

        // The Sergeant hears out the officer and the civilian, then drives to the car at the docks.
        private static Callout ReachTheCar(int outcome)
        {
            var callout = Play.Start(Name, c =>
            {
                // Entry 2 of VehicleSpots supplies the position, heading, area and landmark that
                // the later lines check, such as the La Puerta docks in the civilian's account.
                var docks = ((ValueTuple<Vector3, float, string, string>[])Play.Static(typeof(EquipmentCallout), "VehicleSpots"))[2];
                Play.Set(c, "_outcome", outcome);
                Play.Set(c, "_vehiclePos", docks.Item1);
                Play.Set(c, "_vehicleHdg", docks.Item2);
                Play.Set(c, "_vehicleArea", docks.Item3);
                Play.Set(c, "_vehicleLandmark", docks.Item4);
            });
            Play.TalkTo(Play.Until(() => Play.Field<Ped>(callout, "_officer1")));
            Play.Await("All yours, Sergeant.");
            Play.TalkTo(Play.Field<Ped>(callout, "_citizen"));
            Play.Await("I was walking through a parking area near the La Puerta docks");
            Play.Await("Vehicle reported. Proceed to the location.");
            Play.Player.Position = Play.Field<Vector3>(callout, "_vehiclePos");
            return callout;
        }

        [Fact]
        public void AbandonedCarIsReportedToTheSecondOfficerWithItsPlace()
        {
            var callout = ReachTheCar(10);
            Play.Await("Investigate the area and arrange a tow.");
            Play.Talk();
            Play.Await("Return to Mission Row and speak with the reporting officer.");
            Play.TalkTo(Play.Until(() => Play.Field<Ped>(callout, "_officer2PD")));
            Play.Await("Sergeant:~h~ ~w~Abandoned near the La Puerta docks. Trunk was open.");
            Play.Finish(callout);
            Assert.False(Play.Shown("[pursuit]"));
        }

        [Theory]
        [InlineData(50, "Police pursuit initiated!", "g_m_y_lost_01")]
        [InlineData(90, "ARMED SUSPECT!", "g_m_y_armymech_01")]
        public void SuspectAtTheCarFleesOrFightsUntilStopped(int outcome, string warning, string model)
        {
            var callout = ReachTheCar(outcome);
            Play.Await(warning);
            Ped suspect = Play.Until(() => Play.Field<Ped>(callout, "_suspect"));
            Assert.Equal(model, suspect.Model.Name);
            // Below 75 the test expects the pursuit branch, with the suspect in the police vehicle
            // and a pursuit handed to the player; at 75 or above it expects combat.
            if (outcome < 75)
            {
                Assert.True(suspect.IsInVehicle(Play.Field<Vehicle>(callout, "_policeVehicle"), false));
                Assert.True(Play.Shown("[pursuit] active for the player: g_m_y_lost_01"));
                Functions.ArrestPed(suspect);
            }
            else
            {
                Play.Until(() => Play.Called("TASK_COMBAT_PED", suspect));
                suspect.Health = 0;
                Play.Await("Threat neutralized.");
            }
            Play.Finish(callout);
            Assert.False(Play.Shown("Investigate the area"));
        }

        [Fact]
        public void CivilianBeforeTheOfficerOnlySaysToSpeakWithTheOfficerFirst()
        {
            var callout = Play.Start(Name);
            Ped officer = Play.Until(() => Play.Field<Ped>(callout, "_officer1"));
            // 7 m from the civilian, on the far side from the officer
            Vector3 o = officer.Position;
            float d = Vector3.Distance(o, CitizenPos);
            // Steps 7 m along the line from the officer through the civilian. With the officer 3 m
            // west of the civilian, d is 3, the unit step is (1, 0), and the player stands 7 m
            // east of the civilian, away from the officer.
            Play.Player.Position = new Vector3(CitizenPos.X + (CitizenPos.X - o.X) / d * 7f, CitizenPos.Y + (CitizenPos.Y - o.Y) / d * 7f, CitizenPos.Z);
            Play.Hold(ChillConfig.InteractKey);
            Play.Await("Speak with the ~y~Officer~w~ first.");
            GameFiber.Sleep(5000);
            Assert.DoesNotContain(Play.Shown(), l => l.StartsWith("[subtitle]"));
            callout.End();
        }

        [Theory]
        [InlineData(1990f, true)]
        [InlineData(2010f, false)]
        public void SceneIsOfferedOnlyWithinTheMaximumDistance(float metres, bool offered)
        {
            // 1990 m and 2010 m due north of the civilian: the test expects the distance limit to
            // fall between them, so the scene is offered at the first and StartCallout gives null
            // at the second.
            Play.Player.Position = new Vector3(CitizenPos.X, CitizenPos.Y + metres, CitizenPos.Z);
            Callout callout = Functions.StartCallout(Name);
            Assert.Equal(offered, callout != null);
            callout?.End();
        }
    }
}
