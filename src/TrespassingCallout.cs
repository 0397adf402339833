/*
 * Runs an LSPDFR trespassing callout at one fixed yard. A single roll from 0 to 99, made before
 * the callout is offered, picks one of five suspect outcomes. SpawnScene creates a frozen employee
 * and suspect high above the yard and lowers them onto the ground on a background fiber. Process
 * is polled every tick and acts as a phase machine over shared flags: speak to the employee, then
 * approach the suspect, then an optional foot pursuit, then the end key. Each dialog runs on its
 * own GameFiber because it sleeps between subtitles, and those fibers and Process coordinate
 * mainly through the bool fields.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Game   = Rage.Game;
using Ped    = Rage.Ped;
using Blip   = Rage.Blip;
using Vector3 = Rage.Vector3;
using Model  = Rage.Model;
using GameFiber = Rage.GameFiber;
using Entity = Rage.Entity;
using EntityExtensions = Rage.EntityExtensions;
using NativeFunction = Rage.Native.NativeFunction;
using NativeArgument = Rage.Native.NativeArgument;

namespace belteMex
{
    /// <summary>
    /// Registers the callout with LSPDFR under this display name and a medium selection
    /// probability.
    /// </summary>
    [CalloutInfo("Trespassing at Taxi Yard", CalloutProbability.Medium)]
    public class TrespassingCallout : LSPD_First_Response.Mod.Callouts.Callout
    {
        // =============================================================
        //  KONFIGURATION
        // =============================================================

        // -- Zentrum Gelände --
        private static readonly Vector3 YardCenter = new Vector3(902.1063f, -184.9991f, 0f);

        // -- Mitarbeiter-Spawn: außerhalb des Zauns (x=895 < Zaun-Westseite ~897) --
        // Heading 215 = blickt nach Südwesten, sichtbar aus Richtung des Streifenwagens
        private static readonly Vector3 EmployeeSpawn = new Vector3(895.0f, -180.0f, 0f);
        /// <summary>
        /// Only used when spawning the employee in SpawnScene; the suspect always spawns with
        /// heading 180.
        /// </summary>
        private const float EmployeeHeading = 215f;

        // -- Verdächtiger: innerer Hauptbereich, gut sichtbar aus Zaun-Perspektive --
        // 3 Spawn-Optionen im Zentrum des Geländes
        private static readonly Vector3[] SuspectSpawns = new Vector3[]
        {
            new Vector3(904.0f, -189.0f, 0f),   // Gelbe/Gold-Taxis (Nordwest)
            new Vector3(900.0f, -192.0f, 0f),   // Direkt im Gelbzone
            new Vector3(907.0f, -183.0f, 0f),   // Gegenüber der Halle
        };
        // 8 Models: 2 weibliche für Divers
        private static readonly string[] SuspectModels = new string[]
        {
            "a_m_y_latino_01",
            "a_m_m_bevhills_01",
            "a_m_y_hipster_01",
            "a_f_y_vinewood_01",
            "a_m_y_skater_01",
            "a_m_m_tourist_01",
            "a_m_y_business_01",
            "a_f_y_tourist_01",
        };
        /// <summary>
        /// SpawnScene tries its own inline list of four models in order and does not read this
        /// array.
        /// </summary>
        private static readonly string[] EmployeeModels = new string[]
        {
            "s_m_y_taxi_01",        // Taxi-Mitarbeiter
            "s_m_m_taxi_01",        // Taxi-Mitarbeiter
        };
        /// <summary>
        /// Chosen instead of a random scenario whenever the outcome roll falls in 35-59, both at
        /// spawn and in the fiber that starts the scenario.
        /// </summary>
        private const string HomelessSleepScenario = "WORLD_HUMAN_BUM_SLUMPED";
        /// <summary>
        /// One entry is picked at random for every outcome outside 35-59; it only sets the idle
        /// animation and does not affect how the dialog goes.
        /// </summary>
        private static readonly string[] SuspectScenarios = new string[]
        {
            "WORLD_HUMAN_STAND_IMPATIENT",
            "WORLD_HUMAN_LOOK_AT_PHONE",
            "WORLD_HUMAN_SMOKING",
            "WORLD_HUMAN_LEANING",
            "WORLD_HUMAN_CLIPBOARD",
        };
        /// <summary>
        /// RunEmployeeDialog picks one line at random from this array for the employee's
        /// description of the suspect.
        /// </summary>
        private static readonly string[] EmployeeLines = new string[]
        {
            "He keeps walking around our vehicles. We don't know what he wants.",
            "He's been here for nearly an hour. We've asked him to leave twice.",
            "He's making our drivers uncomfortable. I don't know what he's doing here.",
            "We told him this is private property. He just ignored us.",
            "He walked right past our gate. Didn't say a word to anyone.",
        };

        // =============================================================
        //  WÜRFEL-SYSTEM
        //  0-34  → Verloren / Desorientiert
        //  35-59 → Obdachlos (schläft im Gelände)
        //  60-79 → Weigert sich zu gehen
        //  80-94 → Floher (rennt bei Annäherung)
        //  95-99 → Bewaffneter Angreifer
        // =============================================================
        private readonly Random _rndT = new Random(Environment.TickCount ^ System.Threading.Thread.CurrentThread.ManagedThreadId);
        /// <summary>
        /// Gates phase 1 in Process. It is set before the dialog fiber starts so a key held over
        /// several ticks cannot start a second dialog. It is also set at spawn time when no
        /// employee model could be created, which skips straight to the suspect phase.
        /// </summary>
        private bool _employeeDone        = false;
        /// <summary>
        /// Set once the interact key is pressed within 5 m of the suspect; from then on the
        /// approach prompt stops and Process falls through to the pursuit or end branches.
        /// </summary>
        private bool _suspectDialogStarted = false;
        /// <summary>
        /// True only between OutcomeFlees starting the flee task and the capture; while set,
        /// Process runs the pursuit branch instead of the end branch.
        /// </summary>
        private bool _fleeing             = false;
        /// <summary>
        /// Written by two paths, the 2.5 m contact check in Process and the 45-second timeout fiber
        /// in OutcomeFlees; each checks it before setting it, so only one surrender sequence runs.
        /// </summary>
        private bool _suspectCaught       = false;
        /// <summary>
        /// Set together with the timestamp below by ShowEndHint; only then does the end key finish
        /// the callout.
        /// </summary>
        private bool _canEnd              = false;
        /// <summary>
        /// Start of the 10-second window in which Process shows the end-key prompt.
        /// </summary>
        private DateTime _endHintStartT  = DateTime.MinValue;
        /// <summary>
        /// Set by the end key and by End; Process returns at once, and the background fibers that
        /// check it stop early.
        /// </summary>
        private bool _ended               = false;
        /// <summary>
        /// Drawn once in OnBeforeCalloutDisplayed and then read by SpawnScene, Process and
        /// RunSuspectDialog, so the scenario, the hint text and the dialog all follow the same
        /// roll.
        /// </summary>
        private int  _outcome             = 0;   // 0-99

        /// <summary>
        /// Null when spawning failed; every use goes through OKT or a null check.
        /// </summary>
        private Ped  _suspect  = null;
        private Ped  _employee = null;
        /// <summary>
        /// Plain position blip with a GPS route, created on acceptance and removed only in End.
        /// </summary>
        private Blip _areaBlip      = null;
        /// <summary>
        /// Starts yellow. RunEmployeeDialog recolours it through a native call and gives it a
        /// yellow route once the employee has spoken.
        /// </summary>
        private Blip _suspectBlip   = null;
        /// <summary>
        /// Green blip with a route to the employee. It is deleted after the employee dialog, so it
        /// exists only during phase 1.
        /// </summary>
        private Blip _employeeBlip  = null;

        // =============================================================
        //  NICHT-BLOCKIERENDE UNTERTITEL
        // =============================================================
        private void Off(string t, int ms = 4500) => Game.DisplaySubtitle($"~b~~h~Officer:~h~ ~w~{t}", ms);
        /// <summary>
        /// Each helper adds a coloured, bold speaker label. A new subtitle replaces the one on
        /// screen, so the dialog methods sleep about as long as each line is shown before sending
        /// the next.
        /// </summary>
        private void Emp(string t, int ms = 4500) => Game.DisplaySubtitle($"~y~~h~Employee:~h~ ~w~{t}", ms);
        private void Sus(string t, int ms = 4500) => Game.DisplaySubtitle($"~r~~h~Suspect:~h~ ~w~{t}",  ms);
        /// <summary>
        /// Goes to the notification feed rather than the subtitle line, so it does not replace a
        /// subtitle on screen.
        /// </summary>
        private void Disp(string t) => Game.DisplayNotification($"~b~~h~Dispatch:~h~ ~w~{t}");

        // =============================================================
        //  LSPDFR-LIFECYCLE
        // =============================================================
        public override bool OnBeforeCalloutDisplayed()
        {
            // Any exception here declines the callout by returning false, so a broken setup is
            // never offered to the player.
            try
            {
                // Next(100) gives 0-99. Example: 47 falls in 35-59, so the suspect will be the
                // sleeping homeless person.
                _outcome = _rndT.Next(100);   // 0-99

                CalloutPosition = YardCenter;
                // Returning false stops LSPDFR from showing the callout when the range check in
                // ChillConfig fails.
                if (!ChillConfig.IsInRange(CalloutPosition)) return false;

                // Shows a 40-unit preview area around the yard while the player decides whether to
                // accept.
                ShowCalloutAreaBlipBeforeAccepting(YardCenter, 40f);
                CalloutMessage  = "Trespassing at Taxi Yard";
                CalloutAdvisory = "Units respond. Reports of trespassing at the Los Santos Taxi Company yard.";

                // Plays the dispatch scanner phrase positioned at the yard.
                Functions.PlayScannerAudioUsingPosition(
                    "WE_HAVE CRIME_TRESPASS", YardCenter);
            }
            catch (Exception ex)
            {
                Game.LogTrivial($"[Trespassing] OnBefore: {ex.Message}");
                return false;
            }
            // Reached only when every step above succeeded; the base class makes the final
            // decision.
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            try
            {
                // The base implementation is called first so LSPDFR's own acceptance handling runs
                // before the scene is built.
                base.OnCalloutAccepted();

                _areaBlip = new Blip(YardCenter);
                // A failed colour call is swallowed so the route below is still enabled.
                try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", (NativeArgument)_areaBlip, (NativeArgument)3); } catch { }
                _areaBlip.EnableRoute(Color.Blue);

                // The dispatch text is delayed 1.5 s on a separate fiber so acceptance is not
                // blocked while waiting.
                GameFiber.StartNew(() => {
                    GameFiber.Sleep(1500);
                    Disp("Units respond. Reports of a person trespassing on Los Santos Taxi Company property. The property owner has requested police assistance. No further information available.");
                });

                // The scene is built synchronously inside the try block, so a spawn exception is
                // only logged and the callout stays accepted.
                SpawnScene();
            }
            catch (Exception ex) { Game.LogTrivial($"[Trespassing] OnAccepted: {ex.Message}"); }
            // Always returns true, even after an exception, so the callout continues with whatever
            // was created.
            return true;
        }

        // =============================================================
        //  SZENEN-AUFBAU
        // =============================================================
        private void SpawnScene()
        {
            // Each model is tried in order until SpawnT returns a ped; a null result means the
            // model was invalid, failed to load or threw.
            bool empOk = false;
            foreach (string mn in new string[] { "s_m_y_taxi_01", "s_m_m_taxi_01", "a_m_m_business_01", "a_m_y_business_01" })
            {
                _employee = SpawnT(mn, EmployeeSpawn, EmployeeHeading);
                if (_employee != null) { empOk = true; break; }
            }

            // The employee is made invulnerable and damage-proof so the callout cannot lose its
            // guide before phase 1 finishes.
            if (empOk)
            {
                // Unverwundbar halten
                try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", (NativeArgument)_employee, (NativeArgument)true); } catch { }
                try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", (NativeArgument)_employee, (NativeArgument)false); } catch { }

                // The green route takes the player to the employee first, matching the order that
                // Process enforces.
                _employeeBlip = _employee.AttachBlip();
                _employeeBlip.Color = Color.Green;
                _employeeBlip.Scale = 0.85f;
                _employeeBlip.EnableRoute(Color.Green);   // Route → fahren Officer direkt zum Wachmann
            }
            else
            {
                // Without an employee, phase 1 is marked done so Process goes straight to the
                // suspect prompt.
                Game.LogTrivial("[Trespassing] Employee konnte nicht gespawnt werden – überspringe Phase 1.");
                _employeeDone = true;
            }

            // Spawn point and model are picked independently, so each of the three positions can
            // show any of the eight models.
            Vector3 sp = SuspectSpawns[_rndT.Next(SuspectSpawns.Length)];
            string sModel = SuspectModels[_rndT.Next(SuspectModels.Length)];

            // Obdachlos (35-59): immer WORLD_HUMAN_BUM_SLUMPED
            string firstScenario = (_outcome >= 35 && _outcome <= 59)
                ? HomelessSleepScenario
                : SuspectScenarios[_rndT.Next(SuspectScenarios.Length)];

            // Unlike the employee, the suspect has no fallback model; if this spawn fails, the
            // suspect distance in Process stays at 999 and the approach prompt never appears.
            _suspect = SpawnT(sModel, sp, 180f);
            // The suspect also starts invulnerable; only OutcomeArmed lifts this protection.
            if (_suspect != null)
            {
                // Unverwundbar halten
                try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", (NativeArgument)_suspect, (NativeArgument)true); } catch { }
                try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", (NativeArgument)_suspect, (NativeArgument)false); } catch { }

                _suspectBlip = _suspect.AttachBlip();
                _suspectBlip.Color = Color.Yellow;
                _suspectBlip.Scale = 0.8f;
            }

            // Runs on its own fiber so the 800 ms wait and the snapping retries do not block
            // OnCalloutAccepted. Both peds are still frozen at height 100 from SpawnT at this
            // point.
            GameFiber.StartNew(() => {
                GameFiber.Sleep(800);   // Physik-Step: Boden-Settle nach Freeze
                // SnapToGround returns at once for a null or invalid ped, so a failed spawn needs
                // no extra check here.
                SnapToGround(_employee);
                SnapToGround(_suspect);

                // Mitarbeiter: beobachtet das Geschehen, wartet auf Kollegen
                if (OKT(_employee))
                {
                    // Gives the employee an idle scenario so the NPC stands in place until
                    // RunEmployeeDialog clears its tasks.
                    try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE",
                        (NativeArgument)_employee, (NativeArgument)"WORLD_HUMAN_STAND_IMPATIENT",
                        (NativeArgument)0, (NativeArgument)true); } catch { }
                }

                // Suspekt: bei Obdachlosen-Outcome immer schlafend
                string suspectScenario = (_outcome >= 35 && _outcome <= 59)
                    ? HomelessSleepScenario
                    : SuspectScenarios[_rndT.Next(SuspectScenarios.Length)];
                // The scenario is rolled again here, so for outcomes outside 35-59 the started
                // scenario can differ from the one picked earlier in SpawnScene.
                if (OKT(_suspect))
                {
                    try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE",
                        (NativeArgument)_suspect, (NativeArgument)suspectScenario,
                        (NativeArgument)0, (NativeArgument)true); } catch { }
                }
            });
        }

        // =============================================================
        //  HILFSMETHODEN
        // =============================================================
        private Ped SpawnT(string mn, Vector3 pos, float hdg)
        {
            // Returns null instead of throwing, so callers can treat null as "try another model"
            // or "no ped".
            try {
                Model m = new Model(mn);
                // Validity is checked before loading and again after LoadAndWait, so an unknown
                // name or a failed load both give null.
                if (!m.IsValid) return null;
                m.LoadAndWait();
                if (!m.IsValid) return null;
                // The ped is created at height 100 over the requested X/Y. The real Z of the spawn
                // arrays is ignored, and SnapToGround places the ped on the ground later.
                Ped p = new Ped(m, new Vector3(pos.X, pos.Y, 100f), hdg);
                // Blocking permanent events and keeping tasks stop ambient reactions from
                // overriding the scripted scenarios and dialog tasks. The outcome methods turn
                // both off again before releasing the ped.
                p.BlockPermanentEvents = true;
                p.KeepTasks = true;
                // Einfrieren → Physik setzt ihn 800ms später korrekt auf Boden
                try { NativeFunction.CallByName<uint>("FREEZE_ENTITY_POSITION", (NativeArgument)p, (NativeArgument)true); } catch { }
                // The ped is returned still frozen; the unfreeze happens only in SnapToGround.
                return p;
            } catch (Exception ex) {
                Game.LogTrivial($"[Trespassing] SpawnT ({mn}): {ex.Message}");
                return null;
            }
        }

        // Ped auftauen und Physik einmalig setzen – nach GTA V Nutzerregel:
        // "In each case, wait for the game to process a physics step first"
        private void SnapToGround(Ped p)
        {
            // Tries at most 10 times, 150 ms apart, so the fiber waits about 1.5 s at most. The
            // ped is unfrozen afterwards even if no attempt reported success.
            if (p == null || !p.IsValid()) return;
            bool snapped = false;
            for (int i = 0; i < 10; i++)
            {
                try { snapped = NativeFunction.CallByName<bool>("SET_ENTITY_ON_GROUND_PROPERLY", (NativeArgument)p); } catch { }
                if (snapped) break;
                GameFiber.Sleep(150);
            }
            try { NativeFunction.CallByName<uint>("FREEZE_ENTITY_POSITION", (NativeArgument)p, (NativeArgument)false); } catch { }
        }

        /// <summary>
        /// Unknown type strings fall through to the default "talk" branch, which picks one of four
        /// casual gestures at random.
        /// </summary>
        private void PlayDialogGestureT(Ped p, string type = "talk")
        {
            // Exits without starting a fiber when the ped is gone, so callers can use this without
            // checking the ped first.
            if (!OKT(p)) return;
            string dict, anim;
            switch (type)
            {
                case "shrug":
                    dict = "gestures@m@standing@casual"; anim = "gesture_shrug_hard"; break;
                case "plead":
                    dict = "gestures@m@standing@casual"; anim = "gesture_shrug_brow"; break;
                case "agitated":
                    dict = "random@car_thief@agitated@idle_a"; anim = "agitated_idle_a"; break;
                case "argue":
                    dict = "anim@amb@casino@brawl@fights@argue@"; anim = "arguement_loop_mp_m_brawler_01"; break;
                case "point":
                    dict = "gestures@m@standing@casual"; anim = "gesture_point"; break;
                default: // talk
                    string[] gestures = { "gesture_point", "gesture_call_over", "gesture_shrug_brow", "gesture_shrug_hard" };
                    dict = "gestures@m@standing@casual";
                    anim = gestures[_rndT.Next(gestures.Length)]; break;
            }
            // Loading the animation dictionary can take several frames, so it runs on its own
            // fiber and the dialog timing is not delayed.
            GameFiber.StartNew(() => {
                try {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", (NativeArgument)dict);
                    // Waits at most 100 × 10 ms = 1 s for the dictionary, then issues the
                    // animation anyway; any failure is swallowed.
                    int w = 0;
                    while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", (NativeArgument)dict) && w++ < 100)
                        GameFiber.Sleep(10);
                    // Plays for 3000 ms; the other numeric arguments are passed as given.
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", (NativeArgument)p, (NativeArgument)dict, (NativeArgument)anim,
                        (NativeArgument)8f, (NativeArgument)(-8f), (NativeArgument)3000, (NativeArgument)48, (NativeArgument)0f,
                        (NativeArgument)false, (NativeArgument)false, (NativeArgument)false);
                } catch { }
            });
        }

        // =============================================================
        //  MITARBEITER-DIALOG
        // =============================================================
        private void RunEmployeeDialog()
        {
            // NPC schaut zum Officer und zeigt zum Grundstück
            if (OKT(_employee)) {
                // Clearing tasks immediately ends the idle scenario, so the turn task that follows
                // can take effect.
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", (NativeArgument)_employee); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY",
                    (NativeArgument)_employee, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            // Gives the 1.5 s turn time to finish before the first line. The whole exchange sleeps
            // about 23 s, so it must run on its own fiber and never on Process.
            GameFiber.Sleep(1800);
            PlayDialogGestureT(_employee, "point");
            Emp("Officer, over here! Thank God you came.");
            GameFiber.Sleep(4500);
            Off("What's the situation?");
            GameFiber.Sleep(4000);
            PlayDialogGestureT(_employee, "argue");
            // The only random line in the employee dialog; the rest of the exchange is fixed.
            Emp(EmployeeLines[_rndT.Next(EmployeeLines.Length)]);
            GameFiber.Sleep(5500);
            Off("Alright. I'll go speak with them.");
            GameFiber.Sleep(4000);
            PlayDialogGestureT(_employee, "plead");
            Emp("Please just get them out of here.");
            GameFiber.Sleep(3500);

            // NPC schaut Richtung Grundstück, dann Blip ändern
            if (OKT(_employee) && OKT(_suspect)) {
                // The employee looks toward the suspect for 30 s after the talk as a visual
                // pointer.
                try { NativeFunction.CallByName<uint>("TASK_LOOK_AT_ENTITY",
                    (NativeArgument)_employee, (NativeArgument)_suspect, (NativeArgument)30000,
                    (NativeArgument)2048, (NativeArgument)3); } catch { }
            }
            if (_suspectBlip != null && _suspectBlip.IsValid()) {
                // The suspect blip is recoloured through the native; the yellow route set below
                // then guides the player to the suspect.
                try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", (NativeArgument)_suspectBlip, (NativeArgument)2); } catch { }
            }
            // Mitarbeiter-Blip wird gelöscht: Aufgabe erfüllt
            if (_employeeBlip != null && _employeeBlip.IsValid()) { _employeeBlip.Delete(); _employeeBlip = null; }
            // Gelbe Route zum Grundstück als Navigationshilfe behalten
            if (_suspectBlip != null && _suspectBlip.IsValid())
                _suspectBlip.EnableRoute(Color.Yellow);
        }

        // =============================================================
        //  VERDÄCHTIGEN-DIALOG
        // =============================================================
        private void RunSuspectDialog()
        {
            // Suspekt schaut den Officer an
            if (OKT(_suspect)) {
                // Clears the suspect's scenario (for the homeless outcome, the slumped pose) so it
                // can turn to face the player.
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", (NativeArgument)_suspect); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY",
                    (NativeArgument)_suspect, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            // Matches the 1500 ms turn duration plus a short margin before the first line is
            // spoken.
            GameFiber.Sleep(1800);

            // The thresholds run in ascending order, so each branch covers the range from the
            // previous bound plus one. Example: 83 fails the checks for 34, 59 and 79, then passes
            // the check for 94 and leads to OutcomeFlees.
            if (_outcome <= 34) OutcomeLost();
            else if (_outcome <= 59) OutcomeHomeless();
            else if (_outcome <= 79) OutcomeRefuses();
            else if (_outcome <= 94) OutcomeFlees();
            else OutcomeArmed();  // Armed (95-99)
        }

        /// <summary>
        /// Used for rolls 35-59; the dialog always ends with the suspect agreeing to leave.
        /// </summary>
        private void OutcomeHomeless()
        {
            // Obdachlos (35-59)
            Off("Can you tell me why you're on this property?");
            // About 4.7 s, slightly longer than the default 4.5 s subtitle display, so the
            // officer's line is not cut off.
            GameFiber.Sleep(4700);
            PlayDialogGestureT(_suspect, "plead");
            Sus("I wasn't doing nothing wrong. Just needed somewhere safe to sit for a while.");
            GameFiber.Sleep(5500);
            Off("This is private property. The owners have asked you to leave.");
            GameFiber.Sleep(5000);
            PlayDialogGestureT(_suspect, "shrug");
            Sus("I wasn't bothering anyone. I just needed a quiet place.");
            GameFiber.Sleep(5000);
            Off("I understand. But you need to move on. Do you have somewhere to go?");
            GameFiber.Sleep(5000);
            Sus("...Yeah. I'll go.");
            GameFiber.Sleep(3500);
            // Blocking of events and task keeping are turned off before Wander, so the ped returns
            // to normal ambient behaviour and is not stuck with scripted tasks.
            if (OKT(_suspect)) {
                _suspect.BlockPermanentEvents = false;
                _suspect.KeepTasks = false;
                _suspect.Tasks.Wander();
            }

            Game.DisplayNotification(
                "~g~Situation resolved.~w~ Suspect is leaving. " +
                "No further action required, or arrest for trespassing at your discretion.");
            // Enables the end key while the suspect walks away; the player may still arrest at
            // will.
            ShowEndHint();
        }

        private void OutcomeLost()
        {
            // Verloren (0–34): Suspekt ist verwirrt / desorientiert
            Off("Excuse me – are you aware you're on private property?");
            GameFiber.Sleep(5000);

            // Next(4) gives 0-3. Branch 3 takes the default case, which is the only one without a
            // gesture.
            int branch = _rndT.Next(4);
            switch (branch)
            {
                case 0:
                    PlayDialogGestureT(_suspect, "shrug");
                    Sus("Oh – I had no idea. I was just waiting for my taxi. The app showed this address.");
                    break;
                case 1:
                    PlayDialogGestureT(_suspect, "talk");
                    Sus("Sorry, I'm looking for a friend who works here. I thought it was fine to wait inside.");
                    break;
                case 2:
                    PlayDialogGestureT(_suspect, "shrug");
                    Sus("I'm really sorry. My phone died and I got the address wrong. I'll leave right now.");
                    break;
                default:
                    Sus("I had no idea this was private. I just needed to find directions. I'll go.");
                    break;
            }
            GameFiber.Sleep(5500);
            Off("Alright. No harm done. I need you to leave the property now.");
            GameFiber.Sleep(5000);

            // Suspekt kooperiert immer, verlässt ruhig
            PlayDialogGestureT(_suspect, "talk");
            Sus("Of course, Officer. Really sorry about that.");
            GameFiber.Sleep(4000);
            // Same release as in the homeless outcome, so the ped wanders off as an ambient ped.
            if (OKT(_suspect)) {
                _suspect.BlockPermanentEvents = false;
                _suspect.KeepTasks = false;
                _suspect.Tasks.Wander();
            }

            Game.DisplayNotification(
                "~g~Situation resolved.~w~ Suspect is leaving voluntarily. No arrest required.");
            ShowEndHint();
        }

        private void OutcomeRefuses()
        {
            Off("Sir/Ma'am – you're on private property. The owners want you to leave.");
            GameFiber.Sleep(5000);

            // All three branches play the same "argue" gesture and differ only in the spoken line.
            int branch = _rndT.Next(3);
            switch (branch)
            {
                case 0:
                    PlayDialogGestureT(_suspect, "argue");
                    Sus("I'm not going anywhere. I'm not doing anything wrong.");
                    break;
                case 1:
                    PlayDialogGestureT(_suspect, "argue");
                    Sus("I have every right to be here. This is a public area.");
                    break;
                default:
                    PlayDialogGestureT(_suspect, "argue");
                    Sus("Make me leave. I dare you.");
                    break;
            }
            GameFiber.Sleep(5000);

            Off("This is not a public area. You're trespassing. I'm telling you one more time – leave now.");
            GameFiber.Sleep(5500);

            // Finale: Detain angeboten
            PlayDialogGestureT(_suspect, "argue");
            Sus("You can't make me do anything.");
            GameFiber.Sleep(4500);
            Off("You're giving me no choice. You're being detained for trespassing.");
            GameFiber.Sleep(5000);
            Sus("This is harassment. I know my rights.");
            GameFiber.Sleep(4500);

            // The ped is not released and keeps its blocking flags, so it stays in place for the
            // player to detain.
            Game.DisplayNotification(
                "~o~Suspect refuses to comply.~w~ Detain or arrest for trespassing at your discretion.");
            ShowEndHint();
        }

        private void OutcomeFlees()
        {
            // Flieht: Suspekt erkennt Officer sofort → Flucht
            Off("Hey – stop right there. Police. You're trespassing.");
            GameFiber.Sleep(4500);
            Sus("I'm not going back to jail – I'm out of here!");
            GameFiber.Sleep(2500);

            // Flucht via TASK_SMART_FLEE_PED (navigiert geometriebewusst aus dem Einzäunungsgelände)
            if (OKT(_suspect))
            {
                // The flags must be released first; otherwise the flee task could be overridden by
                // the kept earlier tasks.
                _suspect.BlockPermanentEvents = false;
                _suspect.KeepTasks = false;
                try {
                    // Flees from the player up to a distance of 100 for up to 60 s. If the native
                    // call throws, the suspect only wanders instead.
                    NativeFunction.CallByName<uint>("TASK_SMART_FLEE_PED",
                        (NativeArgument)_suspect, (NativeArgument)Game.LocalPlayer.Character,
                        (NativeArgument)100f, (NativeArgument)60000, (NativeArgument)false, (NativeArgument)false);
                }
                catch { _suspect.Tasks.Wander(); }
            }

            // Switches Process into the pursuit branch, which checks for the 2.5 m contact each
            // tick.
            _fleeing = true;
            Game.DisplayNotification(
                "~r~Suspect is fleeing on foot!~w~ Pursue and apprehend.");

            // Timeout fallback: 90 checks × 500 ms = 45 s. If the player has neither caught the
            // suspect nor ended the callout by then, the suspect gives up wherever it is.
            GameFiber.StartNew(() => {
                int w = 0;
                while (!_suspectCaught && !_ended && w < 90) { GameFiber.Sleep(500); w++; }
                if (!_suspectCaught && !_ended && OKT(_suspect))
                {
                    // Setting both flags first stops the Process contact branch from starting a
                    // second surrender.
                    _suspectCaught = true;
                    _fleeing = false;
                    try { _suspect.Tasks.Clear(); } catch { }
                    Sus("Alright, alright... I give up. I give up!");
                    GameFiber.Sleep(3500);
                    Off("On the ground. Hands where I can see them.");
                    GameFiber.Sleep(4000);
                    Game.DisplayNotification("~g~Suspect apprehended.~w~ Arrest for trespassing at your discretion.");
                    ShowEndHint();
                }
            });
        }

        private void OutcomeArmed()
        {
            Off("Hey – stop right there. I need to talk to you.");
            GameFiber.Sleep(4700);
            Sus("Yeah? What do you want? I'm not doing anything.");
            GameFiber.Sleep(4700);
            Off("You're on private property. I need you to come with me.");
            GameFiber.Sleep(4700);
            Sus("I'm not going anywhere with you, cop.");
            GameFiber.Sleep(3500);

            // Suspekt wird nervös
            if (OKT(_suspect))
            {
                // Only this outcome lifts the invulnerability set in SpawnScene, so the armed
                // suspect can be hurt.
                _suspect.BlockPermanentEvents = false;
                _suspect.KeepTasks = false;
                try {
                    NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", (NativeArgument)_suspect, (NativeArgument)false);
                } catch { }
                try {
                    NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", (NativeArgument)_suspect, (NativeArgument)true);
                } catch { }
                try {
                    // Gives the weapon with the hash and values as written; each native call is
                    // wrapped on its own so one failure does not skip the others.
                    NativeFunction.CallByName<uint>("GIVE_WEAPON_TO_PED",
                        (NativeArgument)_suspect, (NativeArgument)2578778090u,
                        (NativeArgument)30, (NativeArgument)false, (NativeArgument)true);
                } catch { }
                // A short pause before the frightened speech line after the weapon is given.
                GameFiber.Sleep(300);
                try {
                    NativeFunction.CallByName<uint>("PLAY_PED_AMBIENT_SPEECH_NATIVE",
                        (NativeArgument)_suspect, (NativeArgument)"GENERIC_FRIGHTENED_HIGH", (NativeArgument)"SPEECH_PARAMS_FORCE_LOUD");
                } catch { }
            }

            Sus("STAY BACK! Don't come any closer or I'll use this!");
            GameFiber.Sleep(5000);

            Off("DROP THE WEAPON! Drop it NOW!");
            GameFiber.Sleep(4000);

            Game.DisplayNotification(
                "~r~~h~WARNING:~h~ ~w~Armed suspect! Suspect has drawn a weapon. Exercise extreme caution.");

            if (OKT(_suspect)) {
                // Waffe auf Officer richten
                try { NativeFunction.CallByName<uint>("TASK_AIM_GUN_AT_ENTITY",
                    (NativeArgument)_suspect, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)8000, (NativeArgument)true); } catch { }

                // Waits 8 s, matching the aim duration. The choice is then made from the distance
                // at that moment; the fiber skips this when the callout has ended or the suspect
                // is gone.
                GameFiber.StartNew(() => {
                    GameFiber.Sleep(8000);
                    if (_ended || !OKT(_suspect)) return;
                    // Example: the player at 4 m leads to TASK_COMBAT_PED; at 10 m the suspect
                    // flees for 30 s instead.
                    float fd = Vector3.Distance(Game.LocalPlayer.Character.Position, _suspect.Position);
                    // Näher als 6m → Kampf; sonst → Flucht
                    if (fd < 6f) {
                        try { NativeFunction.CallByName<uint>("TASK_COMBAT_PED",
                            (NativeArgument)_suspect, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)0, (NativeArgument)16); } catch { }
                    } else {
                        try { NativeFunction.CallByName<uint>("TASK_SMART_FLEE_PED",
                            (NativeArgument)_suspect, (NativeArgument)Game.LocalPlayer.Character,
                            (NativeArgument)100f, (NativeArgument)30000, (NativeArgument)false, (NativeArgument)false); } catch { }
                    }
                });
            }

            // Unlike the other outcomes, the end key is enabled at once, while the aim and its
            // follow-up are still running.
            ShowEndHint();
        }

        /// <summary>
        /// Process reads both fields: the flag unlocks the end key, and the timestamp limits the
        /// prompt to 10 s.
        /// </summary>
        private void ShowEndHint()
        {
            _canEnd = true;
            _endHintStartT = DateTime.Now;
        }

        /// <summary>
        /// Checks for null first, then the handle's validity and existence, so a deleted or
        /// despawned ped is treated like one that was never spawned.
        /// </summary>
        private bool OKT(Ped p) => p != null && p.IsValid() && EntityExtensions.Exists(p);

        // =============================================================
        //  PROZESS
        // =============================================================
        public override void Process()
        {
            // The base Process runs every tick even after the callout has ended; only the
            // callout's own logic returns early.
            base.Process();
            if (_ended) return;

            Ped player = Game.LocalPlayer.Character;
            // 999 serves as "absent". It is larger than all thresholds (15, 10, 8, 5, 2.5), so a
            // missing ped triggers no hint and no interaction.
            float dE = OKT(_employee) ? Vector3.Distance(player.Position, _employee.Position) : 999f;
            float dS = OKT(_suspect)  ? Vector3.Distance(player.Position, _suspect.Position)  : 999f;

            // The branches are exclusive and checked in phase order, so at most one hint or action
            // runs per tick.
            if (!_employeeDone)
            {
                // Example: suspect at 6 m and employee at 12 m shows the "employee first" hint. At
                // 3 m from both, the first condition fails and the second shows the talk prompt.
                if (dS < 8f && dE > 10f)
                    Game.DisplayHelp("Speak with the ~g~employee~w~ first.");
                else if (dE < 15f)
                    Game.DisplayHelp($"Press ~b~{ChillConfig.IKS}~w~ to speak with the employee.");

                // The key is polled every tick; a press between 5 and 15 m only repeats the "get
                // closer" hint.
                if (Game.IsKeyDown(ChillConfig.InteractKey))
                {
                    if (dE < 5f) { _employeeDone = true; GameFiber.StartNew(RunEmployeeDialog); }
                    else if (dE < 15f) Game.DisplayHelp($"Get closer to the employee and press ~b~{ChillConfig.IKS}~w~.");
                }
            }
            else if (_employeeDone && !_suspectDialogStarted && !_fleeing)
            {
                // Only the hint text depends on the outcome; the same key and the same 5 m radius
                // apply in both cases.
                string hint = (_outcome >= 35 && _outcome <= 59)
                    ? $"Press ~b~{ChillConfig.IKS}~w~ to wake up the person."
                    : $"Press ~b~{ChillConfig.IKS}~w~ to approach the suspect.";
                if (dS < 15f) Game.DisplayHelp(hint);

                // Starting the dialog requires being within 5 m; the hint already appears at 15 m.
                if (Game.IsKeyDown(ChillConfig.InteractKey) && dS < 5f)
                {
                    _suspectDialogStarted = true;
                    // Runs on a fiber because both the wake pause and the dialog sleep.
                    GameFiber.StartNew(() => {
                        // Obdachlose: zuerst aufwachen (CLEAR_PED_TASKS_IMMEDIATELY im Dialog)
                        if (_outcome >= 35 && _outcome <= 59 && OKT(_suspect)) {
                            try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", (NativeArgument)_suspect); } catch { }
                            GameFiber.Sleep(1200);
                        }
                        RunSuspectDialog();
                    });
                }
            }
            else if (_fleeing && !_suspectCaught && OKT(_suspect))
            {
                // Officer-Jagd: Abstand halten während Flucht, Stellung wenn nah
                // (Das Flucht-Task läuft autonom – Officer kann normal folgen via FOOT)
                Game.DisplayHelp($"Pursue the suspect on foot!");
                // 2.5 m counts as contact. Without contact, the 45-second fallback in OutcomeFlees
                // ends the chase.
                if (dS < 2.5f)
                {
                    // Both flags are set synchronously before the fiber starts, so the next tick
                    // neither enters this branch again nor lets the timeout fiber trigger a second
                    // surrender.
                    _suspectCaught = true;
                    _fleeing = false;
                    GameFiber.StartNew(() => {
                        // Bei Kontakt: blockiert und kapituliert
                        try { _suspect.Tasks.Clear(); } catch { }
                        GameFiber.Sleep(500);
                        // The hands-up animation lasts 10 s, facing the player.
                        try { NativeFunction.CallByName<uint>("TASK_HANDS_UP",
                            (NativeArgument)_suspect, (NativeArgument)10000, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)(-1), (NativeArgument)false); } catch { }
                        GameFiber.Sleep(1000);
                        Sus("Okay! Okay! I'm done running!");
                        GameFiber.Sleep(4000);
                        Off("Stay down. Don't move.");
                        GameFiber.Sleep(3500);
                        Sus("I wasn't doing nothing, man...");
                        GameFiber.Sleep(3500);
                        Game.DisplayNotification("~g~Suspect apprehended.~w~ Arrest for trespassing at your discretion.");
                        ShowEndHint();
                    });
                }
            }
            else if (_canEnd)
            {
                // The prompt is only shown for the first 10 s, but the end key keeps working after
                // that.
                if ((DateTime.Now - _endHintStartT).TotalSeconds < 10)
                    Game.DisplayHelp($"Press ~b~{ChillConfig.EKS}~w~ to finish the callout.");

                if (Game.IsKeyDown(ChillConfig.EndKey))
                {
                    // The flag is set before End so Process returns early on the following ticks
                    // even if End fails.
                    _ended = true;
                    End();
                }
            }
        }

        public override void End()
        {
            // Set first so the background fibers in OutcomeFlees and OutcomeArmed see the end and
            // do nothing more.
            _ended = true;
            try {
                if (_areaBlip != null && _areaBlip.IsValid()) _areaBlip.Delete();
                if (_suspectBlip != null && _suspectBlip.IsValid()) _suspectBlip.Delete();
                if (_employeeBlip != null && _employeeBlip.IsValid()) _employeeBlip.Delete();
                // Only living, existing peds are dismissed; each call is wrapped on its own so one
                // failure does not skip the other ped.
                foreach (Ped p in new[] { _suspect, _employee })
                    if (OKT(p) && !p.IsDead) { try { p.Dismiss(); } catch { } }
            } catch { }
            // Called outside the try block, so LSPDFR's cleanup runs even when deleting blips
            // throws.
            base.End();
            Game.LogTrivial("[Trespassing] Cleanup done.");
        }
    }
}
