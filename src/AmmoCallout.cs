/*
 * Runs an LSPD First Response callout in which the player questions a person about a large
 * ammunition purchase at one of five fixed spots. OnBeforeCalloutDisplayed rolls the outcome and
 * spot, and OnCalloutAccepted adds a routed blip and spawns the ped. Process then runs every tick:
 * within 5 units and on the interact key it starts RunDialog on its own fiber. The dialog ends
 * either calmly or in RunArmedOutcome, and both paths call ShowEndHint so the end key can finish
 * the callout. The flags _dialogStarted, _canEnd and _ended are shared between Process and these
 * fibers.
 */
using System;
using System.Drawing;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace belteMex
{
    [CalloutInfo("Suspicious Ammo Purchase", CalloutProbability.High)]
    public class AmmoCallout : Callout
    {
        /// <summary>
        /// Candidate spawn points, each paired with the heading the ped faces; one is picked
        /// uniformly, because Next(ASpots.Length) returns an index from 0 to 4.
        /// </summary>
        private static readonly (Vector3 pos, float heading)[] ASpots = new[]
        {
            (new Vector3(21.99f,   -1107.408f, 29.787f), 337.8971f),
            (new Vector3(1693.38f,  3760.12f, 34.70f),  45.2657f),
            (new Vector3(252.5f,     -50.19f, 69.94f), 232.61f),
            (new Vector3(-118.1f,   2698.38f, 18.55f),  19.1586f),
            (new Vector3(-330.056f, 6084f,   31.45f),   40.7383f),
        };

        /// <summary>
        /// Static, so every callout instance shares one generator; it chooses the outcome, the spot
        /// and the opening exchange.
        /// </summary>
        private static readonly Random _rndA = new Random(Environment.TickCount ^ 23597);

        private Vector3 _suspectSpawnPos;
        private float   _suspectSpawnHdg;
        /// <summary>
        /// Roll from 0 to 99, taken once per callout. Values below 85 give the calm path (85 of
        /// 100) and 85 to 99 the armed path (15 of 100); SpawnSuspect and RunDialog both read it.
        /// </summary>
        private int     _outcome;

        /// <summary>
        /// Set as soon as the dialog fiber starts, so holding the interact key over several ticks
        /// cannot launch RunDialog twice.
        /// </summary>
        private bool _dialogStarted = false;
        /// <summary>
        /// Set only by ShowEndHint; Process listens for the end key only after this is true.
        /// </summary>
        private bool _canEnd        = false;
        /// <summary>
        /// Set by Process or End; it stops Process work and ends the armed-outcome watcher loop.
        /// </summary>
        private bool _ended         = false;
        /// <summary>
        /// Time of the ShowEndHint call; Process shows the finish prompt for ten seconds after it.
        /// </summary>
        private DateTime _endHintStartA;

        /// <summary>
        /// Both helpers prefix a coloured speaker label and show the line for ms milliseconds; the
        /// callers' Sleep calls set the pace of the next line.
        /// </summary>
        private void Off(string t, int ms = 4500) => Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~" + t, ms);
        private void Sus(string t, int ms = 4500) => Game.DisplaySubtitle("~r~~h~Suspect:~h~ ~w~" + t, ms);

        private Ped _suspect;
        private Blip _suspectBlip;
        private Blip _areaBlip;

        /// <summary>
        /// Checks null first, so a ped that never spawned is rejected before IsValid is called on
        /// it.
        /// </summary>
        private bool OKA(Ped p) => p != null && p.IsValid() && p.Exists();

        /// <summary>
        /// "agitated" and "point" map to their own clips, and any other value, including the
        /// default, maps to the hard shrug. It runs on a new fiber so the dictionary wait does not
        /// stall the dialog, and any exception is swallowed.
        /// </summary>
        private void PlayGestureA(string type = "shrug")
        {
            if (!OKA(_suspect)) return;
            string dict = "gestures@m@standing@casual";
            string anim = type == "agitated" ? "gesture_call_over" :
                          type == "point"    ? "gesture_point"     :
                                               "gesture_shrug_hard";
            GameFiber.StartNew(() => {
                try {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", (NativeArgument)dict);
                    int tries = 0;
                    while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", (NativeArgument)dict) && tries++ < 100) GameFiber.Sleep(10);
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", (NativeArgument)_suspect,
                        (NativeArgument)dict, (NativeArgument)anim,
                        (NativeArgument)8f, (NativeArgument)(-8f), (NativeArgument)3000, (NativeArgument)48,
                        (NativeArgument)0f, (NativeArgument)false, (NativeArgument)false, (NativeArgument)false);
                } catch { }
            });
        }

        public override bool OnBeforeCalloutDisplayed()
        {
            try
            {
                // Rolled before acceptance so the spawn setup and the dialog branch later agree on
                // the same outcome.
                _outcome = _rndA.Next(100);
                var spot = ASpots[_rndA.Next(ASpots.Length)];
                _suspectSpawnPos = spot.pos;
                _suspectSpawnHdg = spot.heading;

                CalloutPosition = _suspectSpawnPos;
                // Returning false here, or after any exception, drops the callout; the base result
                // is used only when setup succeeds.
                if (!ChillConfig.IsInRange(CalloutPosition)) return false;

                ShowCalloutAreaBlipBeforeAccepting(_suspectSpawnPos, 30f);
                CalloutMessage  = "Suspicious Ammo Purchase";
                CalloutAdvisory = "Reports of a person purchasing an unusually large quantity of ammunition. Head to the Ammu-Nation.";
                Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_DISTURBANCE_01", _suspectSpawnPos);
            }
            catch (Exception ex) { Game.LogTrivial("[AmmoCallout] OnBefore: " + ex.Message); return false; }
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            try
            {
                // The base result is ignored, and this method returns true even when blip setup or
                // spawning throws and is only logged.
                base.OnCalloutAccepted();
                _areaBlip = new Blip(_suspectSpawnPos);
                // Each native call has its own try, so one failure does not skip the calls after
                // it.
                try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR",  (NativeArgument)_areaBlip, (NativeArgument)3); } catch { }
                try { NativeFunction.CallByName<uint>("SET_BLIP_SPRITE",  (NativeArgument)_areaBlip, (NativeArgument)110); } catch { }
                _areaBlip.EnableRoute(Color.Blue);
                SpawnSuspect();
            }
            catch (Exception ex) { Game.LogTrivial("[AmmoCallout] OnAccepted: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Tries the models in order and spawns the first that is valid both before and after
        /// loading. If none works, _suspect stays null, the OKA guards skip the blip, and the rest
        /// of the callout runs without a ped.
        /// </summary>
        private void SpawnSuspect()
        {
            string[] models = { "a_m_y_acult_01", "a_m_m_business_01", "a_m_y_genstreet_01", "a_m_y_hipster_01" };
            foreach (var m in models)
            {
                var mod = new Model(m);
                if (!mod.IsValid) continue;
                mod.LoadAndWait();
                if (!mod.IsValid) continue;
                _suspect = new Ped(mod, _suspectSpawnPos, _suspectSpawnHdg);
                // Keeps the ped in its scenario and ignoring events until RunArmedOutcome clears
                // both settings.
                _suspect.BlockPermanentEvents = true;
                _suspect.KeepTasks = true;
                break;
            }
            if (OKA(_suspect))
            {
                // Only the calm outcome makes the ped invulnerable; the armed suspect can be
                // damaged.
                if (_outcome < 85)
                {
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", (NativeArgument)_suspect, (NativeArgument)true); } catch { }
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", (NativeArgument)_suspect, (NativeArgument)false); } catch { }
                }
                try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE", (NativeArgument)_suspect, (NativeArgument)"WORLD_HUMAN_STAND_IMPATIENT", (NativeArgument)0, (NativeArgument)true); } catch { }
                _suspectBlip = _suspect.AttachBlip();
                _suspectBlip.Color = Color.Yellow;
                _suspectBlip.Scale = 0.75f;
            }
        }

        /// <summary>
        /// Called on a fiber from Process because of its long Sleep calls. It clears the scenario
        /// first so the turn-to-face task, which runs 1500 ms, can take over, and the 1800 ms sleep
        /// lets the turn finish.
        /// </summary>
        private void RunDialog()
        {
            if (OKA(_suspect))
            {
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", (NativeArgument)_suspect); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", (NativeArgument)_suspect, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            GameFiber.Sleep(1800);

            // Next(3) yields 0, 1 or 2, and 2 falls to the default case.
            int opening = _rndA.Next(3);
            PlayGestureA("shrug");
            switch (opening)
            {
                case 0:
                    Off("Excuse me. The store clerk called us about your purchase today."); GameFiber.Sleep(5500);
                    Sus("What? I'm a competitive shooter. I buy ammo in bulk. That's not illegal."); GameFiber.Sleep(6000);
                    break;
                case 1:
                    Off("Sir, we received a report about an unusual ammunition purchase here."); GameFiber.Sleep(5500);
                    Sus("Unusual? I have a range membership. I go through ammo fast. Is that a problem?"); GameFiber.Sleep(6000);
                    break;
                default:
                    Off("Police. The clerk here flagged your transaction. Can we talk?"); GameFiber.Sleep(5000);
                    Sus("You're kidding me. I paid with my own money. Everything is legal."); GameFiber.Sleep(5500);
                    break;
            }

            PlayGestureA("agitated");
            Off("I understand. Do you have a valid firearms license on you?"); GameFiber.Sleep(5000);

            if (_outcome >= 85) RunArmedOutcome();
            else
            {
                Sus("Yeah, I've got it somewhere..."); GameFiber.Sleep(4000);
                Off("Take your time."); GameFiber.Sleep(3500);
                // Recolours the suspect blip for the calm case and removes the area blip if it
                // still exists; ending is then allowed right away.
                if (_suspectBlip != null && _suspectBlip.IsValid()) try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", (NativeArgument)_suspectBlip, (NativeArgument)2); } catch { }
                if (_areaBlip != null && _areaBlip.IsValid()) { _areaBlip.Delete(); _areaBlip = null; }
                Game.DisplayNotification("~g~~h~Your call, Officer.~h~~w~ Check the suspect's ID and license, issue a citation, or make an arrest.");
                ShowEndHint();
            }
        }

        /// <summary>
        /// Clears BlockPermanentEvents and KeepTasks so the ped can react and fight, then arms it
        /// with 600 health and accuracy 80.
        /// </summary>
        private void RunArmedOutcome()
        {
            Sus("You know what? I'm done with this."); GameFiber.Sleep(3000);
            Game.DisplayNotification("~r~~h~WARNING:~h~~w~ Suspect is reaching for a weapon!"); GameFiber.Sleep(1000);
            if (OKA(_suspect))
            {
                _suspect.BlockPermanentEvents = false;
                _suspect.KeepTasks = false;
                try { NativeFunction.CallByName<uint>("GIVE_WEAPON_TO_PED", (NativeArgument)_suspect, (NativeArgument)3220176749u, (NativeArgument)300, (NativeArgument)false, (NativeArgument)true); } catch { }
                _suspect.MaxHealth = 600; _suspect.Health = 600;
                try { NativeFunction.CallByName<uint>("SET_PED_ACCURACY", (NativeArgument)_suspect, (NativeArgument)80); } catch { }
                // Picks the nearest ped other than the suspect and the player within 20 units. For
                // example, with peds at 12 and 7 units, the one at 7 is shot at for 3000 ms; with
                // none in range it only waits. After 3 s the suspect is tasked to fight the
                // player.
                GameFiber.StartNew(() => {
                    try {
                        var peds = World.GetAllPeds();
                        Ped closest = null; float closestDist = 20f;
                        foreach (var ch in peds)
                        {
                            if (ch == _suspect || ch == Game.LocalPlayer.Character) continue;
                            float d = Vector3.Distance(ch.Position, _suspect.Position);
                            if (d < closestDist) { closestDist = d; closest = ch; }
                        }
                        if (closest != null) NativeFunction.CallByName<uint>("TASK_SHOOT_AT_ENTITY", (NativeArgument)_suspect, (NativeArgument)closest, (NativeArgument)3000, (NativeArgument)2685983626u);
                        GameFiber.Sleep(3000);
                        NativeFunction.CallByName<uint>("TASK_COMBAT_PED", (NativeArgument)_suspect, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)0, (NativeArgument)16);
                    } catch { }
                });
            }
            // Waits 3 s, then checks every 1500 ms. Once the suspect is gone, dead or arrested it
            // calls ShowEndHint and stops; it also exits without the hint when _ended turns true.
            GameFiber.StartNew(() => {
                GameFiber.Sleep(3000);
                while (!_ended)
                {
                    GameFiber.Sleep(1500);
                    if (!OKA(_suspect) || _suspect.IsDead) { ShowEndHint(); return; }
                    try { if (Functions.IsPedArrested(_suspect)) { ShowEndHint(); return; } } catch { }
                }
            });
        }

        /// <summary>
        /// The callers run on fibers, so this only sets state; Process reads it on a later tick.
        /// </summary>
        private void ShowEndHint() { _canEnd = true; _endHintStartA = DateTime.Now; }

        public override void Process()
        {
            base.Process();
            if (_ended) return;
            var player = Game.LocalPlayer.Character;
            // With no suspect, 999 keeps both distance checks false, so the dialog cannot start.
            float distToSusA = OKA(_suspect) ? Vector3.Distance(player.Position, _suspect.Position) : 999f;
            if (!_dialogStarted)
            {
                // The prompt shows within 15 units, but the key only works within 5.
                if (distToSusA < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to approach the suspect.");
                if (Game.IsKeyDown(ChillConfig.InteractKey) && distToSusA < 5f)
                {
                    _dialogStarted = true;
                    if (_areaBlip != null && _areaBlip.IsValid()) { _areaBlip.Delete(); _areaBlip = null; }
                    GameFiber.StartNew(RunDialog);
                }
            }
            else if (_canEnd)
            {
                if ((DateTime.Now - _endHintStartA).TotalSeconds < 10) Game.DisplayHelp("Press ~b~" + ChillConfig.EKS + "~w~ to finish the callout.");
                // Sets _ended before End so this branch and the watcher fiber stop at once.
                if (Game.IsKeyDown(ChillConfig.EndKey)) { _ended = true; End(); }
            }
        }

        public override void End()
        {
            // Set first so Process and the watcher fiber stop even when End is called from outside
            // Process.
            _ended = true;
            try
            {
                if (_suspectBlip != null && _suspectBlip.IsValid()) _suspectBlip.Delete();
                if (_areaBlip != null && _areaBlip.IsValid()) _areaBlip.Delete();
                // Dismisses the suspect only if it is still alive; errors here are swallowed so
                // that base.End always runs.
                if (OKA(_suspect) && !_suspect.IsDead) { try { _suspect.Dismiss(); } catch { } }
            }
            catch { }
            base.End();
            Game.LogTrivial("[AmmoCallout] Cleanup done.");
        }
    }
}
