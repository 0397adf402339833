using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class AmmoCalloutTests
    {
        private const string Name = "Suspicious Ammo Purchase";

        [Fact]
        public void SuspectLooksForHisLicenceAndTheOfficerDecides()
        {
            // _outcome is set before the callout rolls it. These tests rely on 10 giving the
            // licence talk and 90 the attack.
            var callout = Play.Start(Name, c => Play.Set(c, "_outcome", 10));
            Ped suspect = Play.Until(() => Play.Field<Ped>(callout, "_suspect"));
            Play.TalkTo(suspect);
            Play.Await("Yeah, I've got it somewhere...");
            Play.Await("Your call, Officer.");
            Play.Finish(callout);
            Assert.False(Play.Field<Blip>(callout, "_suspectBlip").IsValid());
            Assert.False(Play.Called("TASK_COMBAT_PED", suspect));
        }

        [Fact]
        public void ArmedSuspectAttacksUntilArrested()
        {
            var callout = Play.Start(Name, c => Play.Set(c, "_outcome", 90));
            Ped suspect = Play.Until(() => Play.Field<Ped>(callout, "_suspect"));
            Play.TalkTo(suspect);
            Play.Await("Suspect is reaching for a weapon!");
            Play.Until(() => Play.Called("TASK_COMBAT_PED", suspect));
            Assert.True(Play.Called("GIVE_WEAPON_TO_PED", suspect));
            // The armed suspect has to have been given 600 health, three times the stub's default
            // of 200.
            Assert.Equal(600, suspect.Health);
            Assert.False(Play.Shown("Your call, Officer."));
            Functions.ArrestPed(suspect);
            Play.Finish(callout);
        }
    }
}
