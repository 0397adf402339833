/*
 * Plays Bank Needs Assistance with the employee's outcome fixed at 0 and the customer's reaction
 * chosen per test. The employee is heard before the customer, and how the customer behaves on End
 * depends on the reaction: at 1 he leaves with a last line, and at 3 he turns violent until he is
 * arrested. The third test checks that the interact key starts nothing out of talking range.
 */
using LSPD_First_Response.Mod.API;
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class BankCalloutTests
    {
        private const string Name = "Bank Needs Assistance";

        private static BankCallout Start(int custReaction)
            => (BankCallout)Play.Start(Name, c => { Play.Set(c, "_empOutcome", 0); Play.Set(c, "_custReaction", custReaction); });

        [Fact]
        public void EmployeeThenCustomerWhoWalksAwayOnEnd()
        {
            var callout = Start(1);
            Ped emp = Play.Until(() => Play.Field<Ped>(callout, "_emp"));
            Ped cust = Play.Field<Ped>(callout, "_cust");
            Play.TalkTo(emp);
            Play.Await("[help] Press ~b~[Y]~w~ to speak with the bank employee.");
            Play.Await("I want him issued a formal trespass warning.");
            Play.TalkTo(cust);
            Play.Await("The employee is requesting a ~y~trespass warning~w~.");
            Play.Await("[help] Press ~b~[End]~w~ to finish the callout.");
            Play.Finish(callout);
            Assert.True(Play.Shown("Fine. I'll deal with this through the proper channels."));
            Assert.True(Play.Called("TASK_WANDER_STANDARD", cust));
            Assert.False(Play.Field<Blip>(callout, "_custBlip").IsValid());
            // the personas that ChillNPCAI was given
            Assert.True(Play.Shown("[ChillNPCAI] Detail: BANK DISPUTE."));
            Assert.True(Play.Shown("[ChillNPCAI] Scenario (" + cust.Model.Name + "): ROLE: You are a very angry bank customer."));
            Assert.True(Play.Shown("[ChillNPCAI] Scenario (" + emp.Model.Name + "): ROLE: You are a bank employee"));
            Assert.True(Play.Shown("[ChillNPCAI] Mood (" + emp.Model.Name + "): Nervous"));
        }

        [Fact]
        public void CustomerWhoAttacksIsArrestedAndSaysNothingOnEnd()
        {
            var callout = Start(3);
            Ped emp = Play.Until(() => Play.Field<Ped>(callout, "_emp"));
            Ped cust = Play.Field<Ped>(callout, "_cust");
            Play.TalkTo(emp);
            // The test waits on _empDone as the sign that the employee's part is over before it
            // turns to the customer.
            Play.Until(() => Play.Field<bool>(callout, "_empDone"));
            Play.TalkTo(cust);
            Play.Await("Customer is becoming violent!");
            Play.Until(() => Play.Called("TASK_COMBAT_PED", cust));
            Functions.ArrestPed(cust);
            Play.Finish(callout);
            // An arrested customer is left where he is on End, so he gets no wander task and no
            // closing line.
            Assert.False(Play.Called("TASK_WANDER_STANDARD", cust));
            Assert.False(Play.Shown("Your call, Officer."));
        }

        [Fact]
        public void InteractKeyTooFarFromTheEmployeeStartsNothing()
        {
            var callout = Start(1);
            Ped emp = Play.Until(() => Play.Field<Ped>(callout, "_emp"));
            // 10 m east of the employee the help text still appears, but the test expects that
            // holding the key starts no conversation.
            Play.Player.Position = new Vector3(emp.Position.X + 10f, emp.Position.Y, emp.Position.Z);
            Play.Hold(ChillConfig.InteractKey);
            Play.Await("to speak with the bank employee.");
            GameFiber.Sleep(5000);
            Assert.False(Play.Shown("What's going on here?"));
            // Ends the callout by hand so that the fiber ticking Process stops, since nothing else
            // here ends it.
            callout.End();
        }
    }
}
