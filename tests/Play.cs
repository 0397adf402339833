using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace belteMex.Tests
{
    // Plays LSPDFR and the player against the stand-ins, one callout at a time, with the plugin as
    // Main registers it.
    static class Play
    {
        public static readonly Vector3 MissionRow = new Vector3(427f, -979f, 30.7f);
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        private static int mark;
        private static Callout current;

        /// <summary>
        /// Runs once per test run, so the plugin is initialised and the player is on duty before
        /// any test uses Play.
        /// </summary>
        static Play()
        {
            GameFiber.TimeScale = 0.005f;
            new Main().Initialize();
            Functions.SetPlayerOnDuty(true);
        }

        public static Ped Player => Game.LocalPlayer.Character;

        // Offers the callout until the scene it rolls is in range; `pin` sees it before it is accepted.
        public static Callout Start(string name, Action<Callout> pin = null)
        {
            if (current != null && !current.HasEnded) current.End(); // what a failed test left running
            Player.Position = MissionRow;
            // Shown and Count only see lines written after this mark, so earlier callouts' output
            // never satisfies a wait.
            mark = Game.Lines.Length;
            // StartCallout returns null when the rolled scene is out of range; up to 300 offers
            // are tried before giving up.
            for (int offer = 0; offer < 300; offer++)
            {
                current = Functions.StartCallout(name, pin);
                if (current != null) return current;
            }
            throw new InvalidOperationException(name + " was never offered");
        }

        public static void Hold(Keys key)
        {
            Game.SetKeyDown(key, true);
            // Held for 1.5 s so hold-to-confirm prompts register.
            GameFiber.Sleep(1500);
            Game.SetKeyDown(key, false);
        }

        public static void TalkTo(Ped ped)
        {
            // Stands 1.5 m along X from the ped, close enough to interact.
            Player.Position = new Vector3(ped.Position.X + 1.5f, ped.Position.Y, ped.Position.Z);
            Talk();
        }

        // Holds the interact key until somebody starts talking.
        public static void Talk()
        {
            // Counting first means a subtitle already on screen does not end the wait.
            int said = Count("[subtitle]");
            Game.SetKeyDown(ChillConfig.InteractKey, true);
            // The key is released even on timeout so the next test does not start with it held
            // down.
            try { Until(() => Count("[subtitle]") > said, "a subtitle"); }
            finally { Game.SetKeyDown(ChillConfig.InteractKey, false); }
        }

        // Waits for the end hint, then ends the callout with the end key.
        public static void Finish(Callout callout)
        {
            Await("to finish the callout.");
            PressEnd(callout);
        }

        public static void PressEnd(Callout callout)
        {
            Game.SetKeyDown(ChillConfig.EndKey, true);
            try { Until(() => callout.HasEnded, "the end of the callout"); }
            finally { Game.SetKeyDown(ChillConfig.EndKey, false); }
        }

        public static string[] Shown() => Game.Lines.Skip(mark).ToArray();
        public static bool Shown(string text) => Shown().Any(l => l.Contains(text));
        public static int Count(string text) => Shown().Count(l => l.Contains(text));
        public static void Await(string text) => Until(() => Shown(text), text);
        /// <summary>
        /// Only the first argument is compared, by reference.
        /// </summary>
        public static bool Called(string native, Entity first) => NativeFunction.Called.Any(c => c.Name == native && c.Args.Length > 0 && c.Args[0] == first);
        /// <summary>
        /// A first argument that is not an Entity becomes null and never matches a ped.
        /// </summary>
        private static int Calls(string native, Entity[] first) => NativeFunction.Called.Count(c => c.Name == native && c.Args.Length > 0 && first.Contains(c.Args[0] as Entity));

        // Once `native` is called on the peds, LSPDFR ends the callout (the player died, or ended it from
        // LSPDFR's menu); tells whether the native is still called on them a while later.
        public static bool CalledAfterLspdfrEnds(Callout callout, string native, params Entity[] peds)
        {
            // Ends the callout only once the native is already being called, then allows 15 s to
            // settle before counting new calls over 30 s.
            Until(() => Calls(native, peds) > 0, native);
            callout.End();
            GameFiber.Sleep(15000);
            int ended = Calls(native, peds);
            GameFiber.Sleep(30000);
            return Calls(native, peds) > ended;
        }

        public static void Until(Func<bool> done, string what = "the condition")
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!done())
            {
                // The timeout message lists every line shown since the callout started.
                if (DateTime.Now > end) throw new TimeoutException("never shown: " + what + "\n" + string.Join("\n", Shown()));
                System.Threading.Thread.Sleep(5);
            }
        }

        /// <summary>
        /// Returns the first non-null value.
        /// </summary>
        public static T Until<T>(Func<T> value) where T : class
        {
            T found = null;
            Until(() => (found = value()) != null);
            return found;
        }

        /// <summary>
        /// A misspelt field name makes GetField return null, so this throws NullReferenceException
        /// rather than a clear message.
        /// </summary>
        public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, Any).GetValue(o);
        public static void Set(object o, string name, object value) => o.GetType().GetField(name, Any).SetValue(o, value);
        public static object Static(Type type, string name) => type.GetField(name, Any).GetValue(null);
        public static void SetStatic(Type type, string name, object value) => type.GetField(name, Any).SetValue(null, value);
    }
}
