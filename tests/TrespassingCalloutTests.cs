/*
 * Plays "Trespassing at Taxi Yard" with _outcome forced before acceptance: the employee is talked
 * to first, then the suspect. An outcome of 10 leads to the suspect leaving, 85 to a flight and 97
 * to an armed suspect. Only an outcome of 95 or more is expected to arm the suspect.
 */
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class TrespassingCalloutTests
    {
        private static LSPD_First_Response.Mod.Callouts.Callout TalkToEmployeeThenSuspect(int outcome, out Ped suspect)
        {
            var callout = Play.Start("Trespassing at Taxi Yard", c => Play.Set(c, "_outcome", outcome));
            Play.TalkTo(Play.Until(() => Play.Field<Ped>(callout, "_employee")));
            Play.Await("Please just get them out of here.");
            // Read once, after the employee's last line shows, rather than polled.
            suspect = Play.Field<Ped>(callout, "_suspect");
            Play.TalkTo(suspect);
            return callout;
        }

        [Fact]
        public void LostPersonLeavesWhenAsked()
        {
            var callout = TalkToEmployeeThenSuspect(10, out Ped suspect);
            Play.Await("Of course, Officer. Really sorry about that.");
            Play.Await("Suspect is leaving voluntarily.");
            Play.Finish(callout);
            Assert.False(Play.Field<Blip>(callout, "_suspectBlip").IsValid());
        }

        [Theory]
        [InlineData(85, "Suspect is fleeing on foot!", "TASK_HANDS_UP")]   // caught by the officer beside him
        [InlineData(97, "Armed suspect!", "TASK_COMBAT_PED")]             // the officer stays within 6 m
        public void FleeingOrArmedSuspect(int outcome, string warning, string native)
        {
            var callout = TalkToEmployeeThenSuspect(outcome, out Ped suspect);
            Play.Await(warning);
            Play.Until(() => Play.Called(native, suspect));
            // 85 expects no weapon and 97 expects one.
            Assert.Equal(outcome >= 95, Play.Called("GIVE_WEAPON_TO_PED", suspect));
            // Ends with the end key at once, without the end hint.
            Play.PressEnd(callout);
        }
    }
}
