/*
 * Runs a "Sergeant Requested" callout as a phased scene. After acceptance it spawns a civilian and
 * an officer at the station, plus a patrol car at one of three preset spots. The player talks to
 * the officer, then the civilian, and Process advances the integer `_phase` while dialogs run on
 * their own game fibers. Near the car, a pre-rolled number picks one of three outcomes: an
 * abandoned car, a fleeing suspect, or an armed suspect. Each outcome ends by enabling the finish
 * key, and End tears down every blip and entity. The `_ended` flag is shared with the polling
 * fibers so they stop once the callout is over.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;

namespace belteMex
{
    [CalloutInfo("Sergeant Requested", CalloutProbability.High)]
    public class EquipmentCallout : Callout
    {
        /// <summary>
        /// Civilian spawn point; it is also the callout position and the centre of the pre-accept
        /// area blip.
        /// </summary>
        private static readonly Vector3 CitizenPos = new Vector3(431.47f, -975.30f, 30.7058f);
        private static readonly Vector3 Officer1Pos = new Vector3(430.5689f, -974.3900f, 30.7f);
        /// <summary>
        /// Candidate locations for the abandoned car. One is picked per callout. Area feeds the
        /// civilian's line and the second officer's dialog, and Landmark feeds the civilian's
        /// directions.
        /// </summary>
        private static readonly (Vector3 Pos, float Hdg, string Area, string Landmark)[] VehicleSpots =
        {
            (new Vector3(853.23f,   -893.49f, 25.0089f), 38.44f,  "near LSIA",              "by one of the freight buildings"),
            (new Vector3(-428.47f, -1713.666f,18.7f),    262.73f, "in south Los Santos",    "near a commercial lot off the highway"),
            (new Vector3(507.66f,  -2231.27f,  5.5079f), 172.98f, "near the La Puerta docks","close to the port access road"),
        };
        /// <summary>
        /// Where the second officer appears, only in the abandoned outcome, for the follow-up talk.
        /// </summary>
        private static readonly Vector3 Officer2PDPos = new Vector3(441.84f, -1000.0000f, 30.7179f);

        /// <summary>
        /// One generator shared by all instances, used for both the outcome roll and the spot
        /// choice.
        /// </summary>
        private static readonly System.Random _rndE = new System.Random();

        /// <summary>
        /// Copied from the chosen VehicleSpots entry in OnBeforeCalloutDisplayed, so spawning,
        /// blips, distance checks and dialog all use the same spot.
        /// </summary>
        private Vector3 _vehiclePos;
        private float   _vehicleHdg;
        private string  _vehicleArea;
        private string  _vehicleLandmark;

        /// <summary>
        /// Subtitle helpers that prefix a coloured speaker label and default to 4500 ms on screen.
        /// Each call replaces any subtitle still showing, which is why every line is followed by a
        /// matching sleep.
        /// </summary>
        private void Sgt(string t, int ms = 4500) => Game.DisplaySubtitle("~b~~h~Sergeant:~h~ ~w~" + t, ms);
        private void Cit(string t, int ms = 4500) => Game.DisplaySubtitle("~g~~h~Civilian:~h~ ~w~" + t, ms);
        private void Off1(string t, int ms = 4500) => Game.DisplaySubtitle("~y~~h~Officer:~h~ ~w~" + t, ms);
        /// <summary>
        /// Dispatch messages go to the notification feed instead of subtitles, so they don't cut
        /// off a speaker line.
        /// </summary>
        private void DispE(string t)               => Game.DisplayNotification("~b~~h~Dispatch:~h~ ~w~" + t);

        /// <summary>
        /// Dictionary and clip pairs for the idle loops that PlayAmbientAnim starts on the civilian
        /// and the first officer after spawning.
        /// </summary>
        private const string CitDict = "special_ped@mani@monologue_7@monologue_7d";
        private const string CitAnim = "soyunactor_3";
        private const string Off1Dict = "anim@miss@low@fin@vagos@";
        private const string Off1Anim = "idle_ped06";

        /// <summary>
        /// Scene stage: 0 means station dialogs, 1 means waiting to near the car, 2 means outcome
        /// running, 3 means waiting to talk to the second officer, and 4 means that talk has
        /// started. Process branches on it each tick.
        /// </summary>
        private int  _phase = 0;
        /// <summary>
        /// The done flags are set by Process before a dialog fiber starts, so the same dialog can't
        /// be started twice while it is still running.
        /// </summary>
        private bool _officer1Done = false, _citizenDone = false, _vehicleFired = false;
        private bool _dialogRunning = false;
        /// <summary>
        /// Value from 0 to 99 rolled before display. TriggerOutcome maps it to one of the three
        /// branches.
        /// </summary>
        private int  _outcome;
        /// <summary>
        /// `_canEnd` turns on the finish-key branch in Process. `_ended` is polled by the outcome
        /// fibers so they exit after End.
        /// </summary>
        private bool _canEnd = false, _ended = false;
        /// <summary>
        /// Set by ShowEndHint; the finish prompt is repeated for ten seconds after it.
        /// </summary>
        private DateTime _endHintStartE;

        private Ped     _citizen, _officer1, _officer2PD, _suspect;
        private Vehicle _policeVehicle;
        private Blip    _citizenBlip, _officer1Blip, _vehicleBlip, _officer2Blip, _areaBlip;

        /// <summary>
        /// Every native call on a ped is guarded by this check, because spawns can fail and
        /// entities can be removed by the game.
        /// </summary>
        private bool OKE(Ped p)    => p != null && p.IsValid() && p.Exists();
        private bool OKV(Vehicle v) => v != null && v.IsValid() && v.Exists();

        /// <summary>
        /// Rolls the outcome and the car spot before the callout is offered. Returning false, when
        /// ChillConfig.IsInRange rejects the station position or when any step throws, drops the
        /// callout before it is shown.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            try
            {
                // Next(100) yields 0 to 99. For example, 37 leads to the abandoned branch, 57 to
                // the chase and 88 to the armed branch.
                _outcome = _rndE.Next(100);
                var spot = VehicleSpots[_rndE.Next(VehicleSpots.Length)];
                _vehiclePos      = spot.Pos;
                _vehicleHdg      = spot.Hdg;
                _vehicleArea     = spot.Area;
                _vehicleLandmark = spot.Landmark;

                CalloutPosition = CitizenPos;
                if (!ChillConfig.IsInRange(CalloutPosition)) return false;

                ShowCalloutAreaBlipBeforeAccepting(CitizenPos, 30f);
                CalloutMessage   = "Sergeant Requested";
                CalloutAdvisory  = "A citizen is requesting to speak with a Sergeant. Head to Mission Row PD.";
                Functions.PlayScannerAudioUsingPosition("ATTENTION_CITIZEN_01 ASSISTANCE_REQUEST", CitizenPos);
            }
            catch (Exception ex) { Game.LogTrivial("[EquipmentCallout] OnBefore: " + ex.Message); return false; }
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Returns true even when setup throws, so the callout stays accepted with whatever part of
        /// the scene did spawn.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            try
            {
                base.OnCalloutAccepted();

                _areaBlip = new Blip(CitizenPos);
                // The colour native is wrapped on its own so a failure there doesn't skip the
                // route and scene spawn below.
                try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", (NativeArgument)_areaBlip, (NativeArgument)2); } catch { }
                _areaBlip.EnableRoute(Color.Green);
                SpawnScene();
            }
            catch (Exception ex) { Game.LogTrivial("[EquipmentCallout] OnAccepted: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Builds the station scene and the remote car. Each spawn may fail independently, and
        /// later code checks the fields for null or validity instead of assuming they exist.
        /// </summary>
        private void SpawnScene()
        {
            _citizen = SpawnE("a_m_m_business_01", CitizenPos, 49.1097f);
            if (_citizen != null)
            {
                // Both peds at the station are made undamageable so the talk sequence they drive
                // can't be broken by them dying.
                try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE",  (NativeArgument)_citizen, (NativeArgument)true); } catch { }
                try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", (NativeArgument)_citizen, (NativeArgument)false); } catch { }
                _citizenBlip = _citizen.AttachBlip();
                _citizenBlip.Color = Color.Green;
                _citizenBlip.Scale = 0.75f;
            }

            _officer1 = SpawnE("s_m_y_cop_01", Officer1Pos, 236f);
            if (_officer1 != null)
            {
                try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE",  (NativeArgument)_officer1, (NativeArgument)true); } catch { }
                try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", (NativeArgument)_officer1, (NativeArgument)false); } catch { }
                _officer1Blip = _officer1.AttachBlip();
                _officer1Blip.Color = Color.Yellow;
                _officer1Blip.Scale = 0.75f;
                // The route starts on the officer, because Process requires the officer dialog
                // before the civilian's.
                _officer1Blip.EnableRoute(Color.Yellow);
            }

            // Spawn the abandoned patrol vehicle at the reported location.
            string[] vehCandidates = { "police2", "police", "police3" };
            // Tries the models in order and keeps the first that loads and spawns. If a model is
            // invalid or throws it falls through to the next; if none works `_policeVehicle` stays
            // null, and the chase outcome checks for that.
            foreach (var vm in vehCandidates)
            {
                try
                {
                    var m = new Model(vm);
                    if (!m.IsValid) continue;
                    m.LoadAndWait();
                    if (!m.IsValid) continue;
                    _policeVehicle = new Vehicle(m, _vehiclePos, _vehicleHdg);
                    // Kept persistent so the game doesn't clean it up before the player reaches
                    // the spot.
                    _policeVehicle.IsPersistent = true;
                    try { NativeFunction.CallByName<uint>("SET_VEHICLE_DIRT_LEVEL", (NativeArgument)_policeVehicle, (NativeArgument)12.0f); } catch { }
                }
                catch (Exception ex) { Game.LogTrivial("[EquipmentCallout] VehicleSpawn: " + ex.Message); continue; }
                break;
            }

            // The anims start on a separate fiber after a delay, so SpawnScene returns at once and
            // the new peds have time to settle before being tasked.
            GameFiber.StartNew(() =>
            {
                GameFiber.Sleep(1200);
                PlayAmbientAnim(_citizen, CitDict, CitAnim);
                PlayAmbientAnim(_officer1, Off1Dict, Off1Anim);
            });
        }

        /// <summary>
        /// Requests the dictionary and polls up to 100 times at 10 ms, about one second, before
        /// playing the clip. The play call is made even if loading timed out, and any exception is
        /// swallowed so a missing anim never stops the scene.
        /// </summary>
        private void PlayAmbientAnim(Ped p, string dict, string anim)
        {
            if (!OKE(p)) return;
            GameFiber.StartNew(() =>
            {
                try
                {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", (NativeArgument)dict);
                    int d = 0;
                    while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", (NativeArgument)dict) && d++ < 100) GameFiber.Sleep(10);
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", (NativeArgument)p, (NativeArgument)dict, (NativeArgument)anim,
                        (NativeArgument)8f, (NativeArgument)(-8f), (NativeArgument)(-1), (NativeArgument)1, (NativeArgument)0f,
                        (NativeArgument)false, (NativeArgument)false, (NativeArgument)false);
                }
                catch { }
            });
        }

        /// <summary>
        /// Loads a model and creates a ped, returning null on an invalid model or an exception. It
        /// blocks permanent events and keeps tasks so spawned peds hold their scripted behaviour
        /// instead of reacting to the world.
        /// </summary>
        private Ped SpawnE(string mn, Vector3 pos, float hdg)
        {
            try
            {
                var m = new Model(mn);
                if (!m.IsValid) return null;
                m.LoadAndWait();
                if (!m.IsValid) return null;
                var p = new Ped(m, pos, hdg);
                p.BlockPermanentEvents = true;
                p.KeepTasks = true;
                return p;
            }
            catch (Exception ex) { Game.LogTrivial("[EquipmentCallout] SpawnE (" + mn + "): " + ex.Message); return null; }
        }

        // ── Dialog: Officer 1 -> Sergeant ────────────────────────
        private void RunOfficer1Dialog()
        {
            if (OKE(_officer1))
            {
                // The looping idle anim is cleared first, since a running task would stop the turn
                // toward the player.
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY",  (NativeArgument)_officer1); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", (NativeArgument)_officer1, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            // The sleep is a little longer than the 1500 ms turn, so the ped faces the player
            // before the first subtitle.
            GameFiber.Sleep(1800);

            Off1("Sergeant, glad you could make it."); GameFiber.Sleep(4700);
            Sgt("What's the situation?");              GameFiber.Sleep(4000);
            Off1("This civilian approached me about twenty minutes ago. Says he has information about stolen department property."); GameFiber.Sleep(6500);
            Sgt("And what did he tell you?");          GameFiber.Sleep(4000);
            Off1("That's the thing – he says he'll only talk to a Sergeant. Wouldn't give me anything else."); GameFiber.Sleep(5500);
            Sgt("Alright. I'll take it from here. Good work."); GameFiber.Sleep(4000);
            Off1("All yours, Sergeant."); GameFiber.Sleep(3000);

            // Once the officer is done, the route moves from the officer to the civilian to guide
            // the player to the next step.
            if (_officer1Blip != null && _officer1Blip.IsValid()) { _officer1Blip.Delete(); _officer1Blip = null; }
            if (OKE(_officer1))
            {
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", (NativeArgument)_officer1, (NativeArgument)_citizen, (NativeArgument)2000); } catch { }
            }
            if (_citizenBlip != null && _citizenBlip.IsValid()) _citizenBlip.EnableRoute(Color.Green);

            _officer1Done = true;
        }

        // ── Dialog: civilian -> Sergeant -> branch to outcome ─────
        private void RunCitizenDialog()
        {
            if (OKE(_citizen))
            {
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY",  (NativeArgument)_citizen); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", (NativeArgument)_citizen, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            GameFiber.Sleep(1800);

            // Swaps the civilian to a different idle clip on a side fiber while the dialog below
            // keeps its own timing.
            GameFiber.StartNew(() =>
            {
                try
                {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", (NativeArgument)"amb@world_human_hang_out_street@female_arm_side@idle_a");
                    int d = 0;
                    while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", (NativeArgument)"amb@world_human_hang_out_street@female_arm_side@idle_a") && d++ < 100) GameFiber.Sleep(10);
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", (NativeArgument)_citizen, (NativeArgument)"amb@world_human_hang_out_street@female_arm_side@idle_a", (NativeArgument)"idle_c",
                        (NativeArgument)8f, (NativeArgument)(-8f), (NativeArgument)(-1), (NativeArgument)1, (NativeArgument)0f,
                        (NativeArgument)false, (NativeArgument)false, (NativeArgument)false);
                }
                catch { }
            });

            Sgt("Sir, I'm a Sergeant here. What is it you wanted to discuss?"); GameFiber.Sleep(5500);
            Cit("Yeah – look, I found something today that I thought you should know about."); GameFiber.Sleep(5500);
            Sgt("Go ahead."); GameFiber.Sleep(3000);
            // The chosen spot's area and landmark strings are spliced into the lines, so the
            // directions match where the car actually spawned.
            Cit("I was walking through a parking area " + _vehicleArea + " and I found a police car. Just sitting there, abandoned."); GameFiber.Sleep(6500);
            Sgt("A police cruiser? On its own?"); GameFiber.Sleep(4000);
            Cit("Yeah. Trunk was wide open. Looked like someone had been through it – gear all over the place."); GameFiber.Sleep(6000);
            Sgt("Do you still remember the location?"); GameFiber.Sleep(4000);
            Cit("Yeah, I can give you the address. It's " + _vehicleLandmark + "."); GameFiber.Sleep(5000);
            Sgt("Good. Thank you. Stay here in case we need a statement."); GameFiber.Sleep(5000);
            Cit("Of course. Hope you catch whoever did this."); GameFiber.Sleep(4000);

            // The station blips are removed and a single blip with a route marks the car spot,
            // shifting the player's goal to the car.
            if (_areaBlip != null && _areaBlip.IsValid()) { _areaBlip.Delete(); _areaBlip = null; }
            if (_citizenBlip != null && _citizenBlip.IsValid()) { _citizenBlip.Delete(); _citizenBlip = null; }

            _vehicleBlip = new Blip(_vehiclePos);
            try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", (NativeArgument)_vehicleBlip, (NativeArgument)3); } catch { }
            try { NativeFunction.CallByName<uint>("SET_BLIP_SPRITE", (NativeArgument)_vehicleBlip, (NativeArgument)56); } catch { }
            _vehicleBlip.EnableRoute(Color.Blue);
            DispE("Vehicle reported. Proceed to the location.");

            _citizenDone = true;
            // Moving to phase 1 arms the car proximity check in Process.
            _phase = 1;
        }

        // ── Outcome ──
        private void TriggerOutcome()
        {
            // Drop the vehicle blip from the player map.
            if (_vehicleBlip != null && _vehicleBlip.IsValid()) { _vehicleBlip.Delete(); _vehicleBlip = null; }
            GameFiber.Sleep(800);

            // The station peds are released to the game and their fields nulled, so End won't
            // touch them again.
            foreach (var b in new[] { _citizenBlip, _officer1Blip })
                if (b != null && b.IsValid()) b.Delete();
            if (_citizen  != null && _citizen.IsValid()  && !_citizen.IsDead)  { try { _citizen.Dismiss();  } catch { } }
            if (_officer1 != null && _officer1.IsValid() && !_officer1.IsDead) { try { _officer1.Dismiss(); } catch { } }
            _citizenBlip = null; _officer1Blip = null;

            // Splits the 0 to 99 roll into bands: below 40 is the abandoned car (40 values), 40 to
            // 74 is the chase (35 values), and 75 to 99 is the armed suspect (25 values).
            if      (_outcome < 40) RunOutcomeAbandoned();
            else if (_outcome < 75) RunOutcomeChase();
            else                    RunOutcomeArmed();
        }

        /// <summary>
        /// Waits for the player to press the interact key within 8 m of the car, plays the tow
        /// exchange, then spawns the second officer back at the station and moves to phase 3. It is
        /// also the fallback when a suspect fails to spawn.
        /// </summary>
        private void RunOutcomeAbandoned()
        {
            Game.DisplayNotification("~y~Patrol vehicle located.~w~ Investigate the area and arrange a tow.");

            bool iDone = false;
            bool showedPromptE = false;
            // Polls every 100 ms and exits early if End has run, so an ended callout doesn't keep
            // playing lines.
            while (!iDone && !_ended)
            {
                GameFiber.Sleep(100);
                float dE = Vector3.Distance(Game.LocalPlayer.Character.Position, _vehiclePos);
                // The prompt is shown only once, but the key check runs on every pass while the
                // player is within 8 m.
                if (!showedPromptE && dE < 8f) { Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to investigate the vehicle."); showedPromptE = true; }
                if (Game.IsKeyDown(ChillConfig.InteractKey) && dE < 8f) iDone = true;
            }
            if (_ended) return;

            Sgt("Vehicle confirmed. Trunk has been forced open – equipment disturbed or removed."); GameFiber.Sleep(5500);
            Sgt("Requesting tow truck for this patrol unit."); GameFiber.Sleep(4500);
            DispE("Copy Sergeant. Tow truck is en route. Return to Mission Row and speak with the reporting officer."); GameFiber.Sleep(5500);

            // The officer spawns on a separate fiber, and `_phase` is set to 3 right away. Process
            // acts in phase 3 only once the officer exists.
            GameFiber.StartNew(() =>
            {
                _officer2PD = SpawnE("s_m_y_cop_01", Officer2PDPos, 138.1795f);
                if (_officer2PD != null)
                {
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE",       (NativeArgument)_officer2PD, (NativeArgument)true); } catch { }
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED",   (NativeArgument)_officer2PD, (NativeArgument)false); } catch { }
                    try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE", (NativeArgument)_officer2PD, (NativeArgument)"WORLD_HUMAN_COP_IDLES", (NativeArgument)0, (NativeArgument)true); } catch { }
                    _officer2Blip = _officer2PD.AttachBlip();
                    _officer2Blip.Color = Color.Green;
                    _officer2Blip.Scale = 0.75f;
                    _officer2Blip.EnableRoute(Color.Green);
                }
            });
            _phase = 3;
        }

        private void RunOutcomeChase()
        {
            Game.DisplayNotification("~r~Suspect spotted at vehicle!~w~ He's making a run for it!");
            GameFiber.Sleep(500);

            // The suspect is placed at an offset of -5 on X and +5 on Y from the car, facing
            // heading 180.
            _suspect = SpawnE("g_m_y_lost_01", new Vector3(_vehiclePos.X - 5f, _vehiclePos.Y + 5f, _vehiclePos.Z), 180f);
            // If the suspect can't spawn, the scene falls back to the abandoned branch, which
            // leaves the phase at 3.
            if (!OKE(_suspect)) { RunOutcomeAbandoned(); return; }

            // Undoes SpawnE's event blocking and task keeping so the AI tasks and the pursuit
            // below can take over the ped.
            _suspect.BlockPermanentEvents = false;
            _suspect.KeepTasks = false;
            GameFiber.Sleep(800);

            // Suspect gets into the patrol vehicle, then drives off.
            if (OKV(_policeVehicle))
            {
                // The enter task has a 15000 ms timeout, and the 4000 ms sleep after it gives the
                // ped time to get in before the drive task is given.
                try { NativeFunction.CallByName<uint>("TASK_ENTER_VEHICLE",        (NativeArgument)_suspect, (NativeArgument)_policeVehicle, (NativeArgument)15000, (NativeArgument)(-1), (NativeArgument)1.5f, (NativeArgument)1, (NativeArgument)0); } catch { }
            }
            GameFiber.Sleep(4000);

            if (OKV(_policeVehicle))
            {
                // Drive tasks are issued only if the car exists. Without it, the suspect is still
                // added to the pursuit on foot.
                try { NativeFunction.CallByName<uint>("TASK_VEHICLE_DRIVE_WANDER",   (NativeArgument)_suspect, (NativeArgument)_policeVehicle, (NativeArgument)60f, (NativeArgument)786603); } catch { }
                try { NativeFunction.CallByName<uint>("SET_DRIVE_TASK_DRIVING_STYLE", (NativeArgument)_suspect, (NativeArgument)786603); } catch { }
                try { NativeFunction.CallByName<uint>("SET_PED_CONFIG_FLAG",         (NativeArgument)_suspect, (NativeArgument)229, (NativeArgument)true); } catch { }
            }

            GameFiber.Sleep(1000);

            // Initiate an LSPD pursuit against the fleeing suspect so the player can arrest them normally.
            try
            {
                // The LSPDFR pursuit takes over chasing and arresting. A failure here is only
                // logged, and the monitor fiber below still runs.
                LHandle pursuit = Functions.CreatePursuit();
                Functions.AddPedToPursuit(pursuit, _suspect);
                Functions.SetPursuitIsActiveForPlayer(pursuit, true);
                Game.DisplayNotification("~r~Police pursuit initiated!~w~ Pursue and apprehend the suspect!");
            }
            catch (Exception ex) { Game.LogTrivial("[EquipmentCallout] Pursuit: " + ex.Message); }

            // After a five-second grace period, checks every two seconds. The end hint is enabled
            // once the suspect is gone, dead or arrested, and the loop stops when End runs.
            GameFiber.StartNew(() =>
            {
                GameFiber.Sleep(5000);
                while (!_ended)
                {
                    GameFiber.Sleep(2000);
                    if (!OKE(_suspect) || _suspect.IsDead) { ShowEndHint(); return; }
                    try { if (Functions.IsPedArrested(_suspect)) { ShowEndHint(); return; } }
                    catch { }
                }
            });
        }

        private void RunOutcomeArmed()
        {
            Game.DisplayNotification("~r~~h~ARMED SUSPECT!~h~~w~ Shots fired at the vehicle location! Extreme caution!");
            GameFiber.Sleep(800);

            // The suspect is placed at an offset of +5 on X and +5 on Y from the car, facing
            // heading 220.
            _suspect = SpawnE("g_m_y_armymech_01", new Vector3(_vehiclePos.X + 5f, _vehiclePos.Y + 5f, _vehiclePos.Z), 220f);
            if (!OKE(_suspect)) { RunOutcomeAbandoned(); return; }

            // Arms the suspect with the weapon given by this hash, with 300 rounds.
            try { NativeFunction.CallByName<uint>("GIVE_WEAPON_TO_PED", (NativeArgument)_suspect, (NativeArgument)0x83BF0278u, (NativeArgument)300, (NativeArgument)false, (NativeArgument)true); } catch { }
            // MaxHealth is set before Health so the raised health value fits within the new
            // maximum.
            _suspect.MaxHealth = 600;
            _suspect.Health    = 600;
            try { NativeFunction.CallByName<uint>("SET_PED_COMBAT_ATTRIBUTES", (NativeArgument)_suspect, (NativeArgument)2,  (NativeArgument)true); } catch { }
            try { NativeFunction.CallByName<uint>("SET_PED_COMBAT_ATTRIBUTES", (NativeArgument)_suspect, (NativeArgument)0,  (NativeArgument)true); } catch { }
            try { NativeFunction.CallByName<uint>("SET_PED_COMBAT_RANGE",      (NativeArgument)_suspect, (NativeArgument)2); } catch { }

            _suspect.BlockPermanentEvents = false;
            _suspect.KeepTasks = false;
            GameFiber.Sleep(500);

            // Sends the suspect straight into combat against the player character.
            try { NativeFunction.CallByName<uint>("TASK_COMBAT_PED", (NativeArgument)_suspect, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)0, (NativeArgument)16); } catch { }

            // Polls every 500 ms until the suspect dies or disappears. It enables the end hint two
            // seconds later unless End ran in the meantime.
            GameFiber.StartNew(() =>
            {
                while (!_ended && OKE(_suspect) && _suspect.IsAlive) GameFiber.Sleep(500);
                if (!_ended)
                {
                    GameFiber.Sleep(2000);
                    Game.DisplayNotification("~g~Threat neutralized.~w~ Secure the scene.");
                    ShowEndHint();
                }
            });
        }

        /// <summary>
        /// The follow-up talk with the second officer in the abandoned outcome. It reuses the Off1
        /// label, so both officers show as "Officer", and it ends by enabling the finish key.
        /// </summary>
        private void RunOfficer2Dialog()
        {
            if (OKE(_officer2PD))
            {
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY",  (NativeArgument)_officer2PD); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", (NativeArgument)_officer2PD, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            GameFiber.Sleep(1800);

            // The sleep after each subtitle is slightly longer than the display time, so lines
            // don't overwrite each other.
            Off1("Sergeant – is that my unit you found?"); GameFiber.Sleep(4700);
            Sgt("Abandoned " + _vehicleArea + ". Trunk was open. Your equipment may have been taken."); GameFiber.Sleep(6000);
            Off1("Damn... I parked it at the impound this morning. Someone must have gotten to it."); GameFiber.Sleep(6000);
            Sgt("We'll need a full inventory of what was in that vehicle."); GameFiber.Sleep(4500);
            Off1("Understood. I'll have it ready within the hour."); GameFiber.Sleep(4500);
            Sgt("Detectives are being notified. You did the right thing not touching anything."); GameFiber.Sleep(5500);
            Off1("Thank you, Sergeant."); GameFiber.Sleep(3500);

            if (_officer2Blip != null && _officer2Blip.IsValid()) { _officer2Blip.Delete(); _officer2Blip = null; }
            ShowEndHint();
        }

        /// <summary>
        /// Only turns on the finish-key branch and timestamps it. The callout ends when the player
        /// presses the key in Process.
        /// </summary>
        private void ShowEndHint()
        {
            _canEnd = true;
            _endHintStartE = DateTime.Now;
        }

        /// <summary>
        /// Called every tick; it reads distances and keys and starts work on fibers, so it never
        /// sleeps itself.
        /// </summary>
        public override void Process()
        {
            base.Process();
            if (_ended) return;

            var player = Game.LocalPlayer.Character;
            // A missing ped gets a 999 m distance, so every proximity test against it fails
            // instead of throwing.
            float distO1 = OKE(_officer1)   ? Vector3.Distance(player.Position, _officer1.Position)   : 999f;
            float distCit = OKE(_citizen)    ? Vector3.Distance(player.Position, _citizen.Position)    : 999f;
            float distVeh = Vector3.Distance(player.Position, _vehiclePos);
            float distO2  = OKE(_officer2PD) ? Vector3.Distance(player.Position, _officer2PD.Position) : 999f;

            if (_phase == 0)
            {
                // While a dialog fiber runs, no prompts or key presses are handled in phase 0.
                if (_dialogRunning) return;

                if (!_officer1Done)
                {
                    // Warns the player off the civilian only when they stand near the civilian and
                    // away from the officer. Otherwise the talk prompt shows within 15 m, but the
                    // key works only within 5 m.
                    if (distCit < 8f && distO1 > 8f) Game.DisplayHelp("Speak with the ~y~Officer~w~ first.");
                    else if (distO1 < 15f)           Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to speak with the Officer.");
                    if (Game.IsKeyDown(ChillConfig.InteractKey) && distO1 < 5f)
                    {
                        // Both flags are set before the fiber starts, because the key is still
                        // held on the next tick and would otherwise start the dialog again.
                        _officer1Done = true; _dialogRunning = true;
                        GameFiber.StartNew(() => { RunOfficer1Dialog(); _dialogRunning = false; });
                    }
                }
                else if (!_citizenDone)
                {
                    // Reached only after the officer dialog, which enforces the talk order.
                    if (distCit < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to speak with the civilian.");
                    if (Game.IsKeyDown(ChillConfig.InteractKey) && distCit < 5f)
                    {
                        _citizenDone = true; _dialogRunning = true;
                        GameFiber.StartNew(() => { RunCitizenDialog(); _dialogRunning = false; });
                    }
                }
            }
            else if (_phase == 1)
            {
                // Fires once, within 50 m of the car spot. Moving to phase 2 before the fiber
                // starts keeps later ticks from firing the outcome again.
                if (distVeh < 50f && !_vehicleFired)
                {
                    _vehicleFired = true;
                    _phase = 2;
                    GameFiber.StartNew(TriggerOutcome);
                }
            }
            else if (_phase == 3)
            {
                // Waits for the second officer, who spawns on a separate fiber, before offering
                // the talk.
                if (OKE(_officer2PD))
                {
                    if (distO2 < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to speak with the Officer.");
                    if (Game.IsKeyDown(ChillConfig.InteractKey) && distO2 < 5f)
                    {
                        // Phase 4 is set before the dialog starts so a held key can't restart it,
                        // and it lets the finish branch run once ShowEndHint fires.
                        _phase = 4;
                        GameFiber.StartNew(RunOfficer2Dialog);
                    }
                }
            }
            else if (_canEnd)
            {
                // The finish branch is an else to the phase checks, so it works only in phases 2
                // and 4. The prompt repeats for ten seconds, but the key stays active after that.
                if ((DateTime.Now - _endHintStartE).TotalSeconds < 10)
                    Game.DisplayHelp("Press ~b~" + ChillConfig.EKS + "~w~ to finish the callout.");
                if (Game.IsKeyDown(ChillConfig.EndKey)) { _ended = true; End(); }
            }
        }

        /// <summary>
        /// Can be reached from the finish key or from the framework. `_ended` is set first so the
        /// polling fibers stop.
        /// </summary>
        public override void End()
        {
            _ended = true;
            try
            {
                // Deletes every blip field that is still valid, whichever outcome was reached.
                foreach (var b in new[] { _citizenBlip, _officer1Blip, _vehicleBlip, _officer2Blip, _areaBlip })
                    if (b != null && b.IsValid()) b.Delete();
                // Only live peds are dismissed, which hands them back to the game instead of
                // deleting them.
                foreach (var p in new[] { _citizen, _officer1, _officer2PD, _suspect })
                    if (OKE(p) && !p.IsDead) { try { p.Dismiss(); } catch { } }
                if (OKV(_policeVehicle))
                    try { _policeVehicle.Dismiss(); } catch { }
            }
            catch { }
            // The base End runs after the local cleanup, even if that cleanup threw, because the
            // outer catch only swallows the error.
            base.End();
            Game.LogTrivial("[EquipmentCallout] Cleanup done.");
        }
    }
}
