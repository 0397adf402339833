/*
 * Plays "Construction Worker Found Dead": the body first, then the three witnesses in order, and
 * finally the summary. The summary must stay hidden until the third witness has spoken.
 */
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class WorkerCalloutTests
    {
        [Fact]
        public void BodyThenAllThreeWitnessesThenTheSummary()
        {
            var callout = Play.Start("Construction Worker Found Dead");
            Ped victim = Play.Until(() => Play.Field<Ped>(callout, "_victim"));
            // The victim must be dead before the officer talks to the body.
            Play.Until(() => victim.IsDead);
            Play.TalkTo(victim);
            Play.Await("Looks like multiple bones are broken.");
            Play.Await("Speak with witnesses in the area");
            Ped[] witnesses = Play.Field<Ped[]>(callout, "_witnesses");
            for (int i = 0; i < 3; i++)
            {
                Assert.False(Play.Shown("Investigation Summary"));
                Play.TalkTo(witnesses[i]);
                // The count of thanks must reach i + 1, for example 2 after the second witness.
                Play.Until(() => Play.Count("Thank you for your time.") == i + 1);
            }
            Play.Await("Investigation Summary");
            Play.Finish(callout);
            // Each witness blip must be null or no longer valid.
            Assert.All(Play.Field<Blip[]>(callout, "_witnessBlips"), b => Assert.True(b == null || !b.IsValid()));
        }
    }
}
