/*
 * Drives the "Noise Disturbance" callout through the Play helpers and checks its endings.
 * Replacing the callout's static _rnd with Rolls pins every Next(max) roll to its first or last
 * choice, so the calm ending or the attack can be chosen. It must be set before Play.Start so the
 * callout's rolls come from Rolls. The crowd plus the leader form the group whose speech, weapons
 * and combat tasks are checked.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rage;
using Xunit;

namespace belteMex.Tests
{
    public class ParkCalloutTests
    {
        // Rolls always the first (or always the last) choice of every list.
        private class Rolls : Random
        {
            /// <summary>
            /// True picks the last choice, false the first.
            /// </summary>
            private readonly bool last;
            public Rolls(bool last) { this.last = last; }
            /// <summary>
            /// Next(3) gives 2 when last is set and 0 otherwise; only Next(int) is pinned, and the
            /// other Random members keep their base behaviour.
            /// </summary>
            public override int Next(int maxValue) => last ? maxValue - 1 : 0;
        }

        /// <summary>
        /// Waits until _leader is spawned, talks to him, then reads _crowd and appends the leader.
        /// </summary>
        private static List<Ped> TalkToTheGroup(bool lastRolls, out LSPD_First_Response.Mod.Callouts.Callout callout)
        {
            Play.SetStatic(typeof(ParkCallout), "_rnd", new Rolls(lastRolls));
            var c = Play.Start("Noise Disturbance");
            Ped leader = Play.Until(() => Play.Field<Ped>(c, "_leader"));
            Play.TalkTo(leader);
            callout = c;
            return Play.Field<List<Ped>>(c, "_crowd").Concat(new[] { leader }).ToList();
        }

        [Fact]
        public void GroupPromisesToKeepItDownAndLeaves()
        {
            // First choices give the cooperative ending.
            TalkToTheGroup(false, out var callout);
            Play.Await("We've received noise complaints from local residents.");
            Play.Await("Of course, Officer. We'll keep it down – promise.");
            Play.Finish(callout);
            Assert.False(Play.Field<Blip>(callout, "_leaderBlip").IsValid());
            Assert.False(Play.Shown("Get him, boys!"));
        }

        [Fact]
        public void GroupFallsSilentWhenLspdfrEndsTheCallout()
        {
            // _rnd is not replaced here, so whatever rolls an earlier test set stay in the static
            // field.
            var callout = Play.Start("Noise Disturbance");
            Ped leader = Play.Until(() => Play.Field<Ped>(callout, "_leader"));
            Play.Until(() => Play.Called("TASK_START_SCENARIO_IN_PLACE", leader)); // the whole group stands
            Ped[] group = Play.Field<List<Ped>>(callout, "_crowd").Concat(new[] { leader }).ToArray();
            // Waits for speech from any member, ends the callout from LSPDFR's side, and asserts
            // no new speech calls after the settling pause.
            Assert.False(Play.CalledAfterLspdfrEnds(callout, "PLAY_PED_AMBIENT_SPEECH_NATIVE", group));
        }

        [Fact]
        public void AggressiveGroupArmsItselfAndAttacks()
        {
            List<Ped> group = TalkToTheGroup(true, out var callout);
            Play.Await("Get him, boys!");
            // Each member must have been given TASK_COMBAT_PED.
            Play.Until(() => group.All(p => Play.Called("TASK_COMBAT_PED", p)));
            Assert.All(group, p => Assert.True(p.IsInCombat && Play.Called("GIVE_WEAPON_TO_PED", p)));
            // No end hint is awaited; the end key is held until HasEnded.
            Play.PressEnd(callout);
        }
    }
}
