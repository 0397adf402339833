/*
 * Runs an LSPD First Response callout in which the player meets a truck driver whose fuel tanker
 * was stolen, hears his account, and then chases the tanker until the suspect is stopped or the
 * tanker explodes. Process drives the flow on each tick through _phase. In phase 0 it waits for
 * the player to reach the caller and starts RunCallerDialog on a fiber, which sets phase 1 when it
 * finishes. In phase 1, coming within 2 km of _suspectPos spawns the tanker, and coming within 1
 * km starts the pursuit. StartPursuit launches fibers for the helicopter, an explosion timer and a
 * suspect watcher, which share the entity fields and flags with Process; _ended is their common
 * stop signal.
 */
using System;
using System.Drawing;
using System.Threading;
using LSPD_First_Response.Mod.Callouts;
using LSPD_First_Response.Mod.API;
using Rage;
using Rage.Native;

namespace belteMex
{
    /// <summary>
    /// Registers the callout with LSPDFR under the name "Stolen Tanker" at high probability.
    /// </summary>
    [CalloutInfo("Stolen Tanker", CalloutProbability.High)]
    public class StolenTankerCallout : Callout
    {
        /// <summary>
        /// Each caller spot is paired with the heading the caller spawns with.
        /// OnBeforeCalloutDisplayed picks the index and SpawnScene reads the heading through the
        /// same index.
        /// </summary>
        private static readonly (Vector3 pos, float hdg)[] CallerSpots = {
            (new Vector3(-2300f,  550f, 23f),  90f), // Pier eingang
            (new Vector3( 2000f, 3550f, 32f), 270f), // lakeshore
            (new Vector3(  600f, 2900f, 45f),  90f), // zwischen felsen
            (new Vector3(-1000f, 2680f, 42f),  90f), // zwischen felsen 2
            (new Vector3( 1850f, 4650f, 35f), 180f), // ufer sw see
            (new Vector3( -700f, 5500f, 34f),  90f), // zwischen felsen 3
            (new Vector3( -450f, 5700f, 34f), 180f), // krater ufer
            (new Vector3( 2900f, 2400f, 48f), 270f), // berg nordwest
            (new Vector3(  480f,-1700f, 30f),  90f), // wald
            (new Vector3(-2600f, 2950f, 16f),  90f), // wald 2
        };
        /// <summary>
        /// The generator is static, so all instances share it, and it is seeded from the tick count
        /// mixed with a fixed constant.
        /// </summary>
        private static readonly Random _rndK = new Random(Environment.TickCount ^ 62369);

        /// <summary>
        /// Holds 0 until RunCallerDialog finishes and 1 afterwards; no other value is ever
        /// assigned.
        /// </summary>
        private int _phase;
        /// <summary>
        /// Set while RunCallerDialog runs, so that repeated key presses do not start a second
        /// dialog fiber.
        /// </summary>
        private bool _dialogRunningK;
        /// <summary>
        /// Ensures the wave animation fiber is started only once.
        /// </summary>
        private bool _callerWaving;
        /// <summary>
        /// Set before the SpawnTanker fiber starts, so the 2 km check in Process fires only once.
        /// </summary>
        private bool _tankerSpawned;
        private bool _pursuitStarted;
        /// <summary>
        /// Set by ShowEndHint; from then on Process accepts the end key.
        /// </summary>
        private bool _canEnd;
        /// <summary>
        /// Polled by the background fibers as their stop signal, and set both by End and by the
        /// end-key path in Process.
        /// </summary>
        private bool _ended;
        /// <summary>
        /// Marks when the end hint started; the help text stays up for 10 seconds after this time.
        /// </summary>
        private DateTime _endHintStartK;
        private int _callerSpotIdx;

        /// <summary>
        /// Holds the pursuit handle from Functions.CreatePursuit; it stays null if creating the
        /// pursuit throws.
        /// </summary>
        private LHandle _pursuit;
        private Ped _caller;
        private Ped _suspect;
        private Ped _heliPilot;
        private Vehicle _tankerCab;
        private Vehicle _tankerTrailer;
        private Vehicle _heli;
        private Blip _callerBlip;
        private Blip _tankerBlip;

        private Vector3 _callerPos;
        /// <summary>
        /// This is the fixed spawn spot of the tanker. Process measures distance to this spot, not
        /// to the moving truck, and the helicopter spawns above it.
        /// </summary>
        private Vector3 _suspectPos;

        /// <summary>
        /// Each helper adds a coloured speaker label. The ms argument is only the display time; the
        /// dialog pacing comes from the separate sleeps in RunCallerDialog.
        /// </summary>
        private void Sgt(string t, int ms = 4500)
            => Game.DisplaySubtitle("~b~~h~Sergeant:~h~ ~w~" + t, ms);
        private void Cal(string t, int ms = 4500)
            => Game.DisplaySubtitle("~g~~h~Driver:~h~ ~w~" + t, ms);
        private void DispK(string t)
            => Game.DisplayNotification("~b~~h~Dispatch:~h~ ~w~" + t);

        /// <summary>
        /// These return true only for a non-null entity that is both valid and existing. They are
        /// used before touching entities that may have been deleted by the game or by End.
        /// </summary>
        private bool OKK(Ped p) => p != null && p.IsValid() && p.Exists();
        private bool OKW(Vehicle v) => v != null && v.IsValid() && v.Exists();

        /// <summary>
        /// Picks a random caller spot and shows its area. Returning false rejects this offer, which
        /// happens when the spot is out of range or when an exception is thrown.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            try
            {
                _callerSpotIdx = _rndK.Next(CallerSpots.Length);
                _callerPos = CallerSpots[_callerSpotIdx].pos;
                CalloutPosition = _callerPos;

                // The range check uses ChillConfig.IsInRange, and a failed check rejects the
                // callout before any blip or audio is created.
                if (!ChillConfig.IsInRange(CalloutPosition)) return false;

                // The area blip before acceptance has a radius of 40 metres around the caller
                // spot.
                ShowCalloutAreaBlipBeforeAccepting(_callerPos, 40f);
                CalloutMessage = "Stolen Tanker";
                CalloutAdvisory = "Reports of a stolen petroleum tanker. A witness is requesting police assistance.";

                Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_GRAND_THEFT_AUTO",
                    _callerPos);
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[StolenTanker] OnBefore: " + ex.Message);
                return false;
            }
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            // The method returns true even if SpawnScene throws; the exception is only logged, and
            // whatever spawned so far is kept.
            try { base.OnCalloutAccepted(); SpawnScene(); }
            catch (Exception ex) { Game.LogTrivial("[StolenTanker] OnAccepted: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Spawns the caller with blip and AI role text, then chooses _suspectPos. The tanker
        /// itself is not spawned until phase 1.
        /// </summary>
        private void SpawnScene()
        {
            float heading = CallerSpots[_callerSpotIdx].hdg;

            // Anrufer
            foreach (var m in new[] { "a_m_m_trucker_01", "s_m_m_trucker_01", "a_m_y_construct_01" })
            {
                // Tries the models in order and keeps the first ped that spawns, because SpawnK
                // returns null for an invalid model or a failed spawn.
                _caller = SpawnK(m, _callerPos, heading);
                if (_caller != null) break;
            }
            if (_caller != null)
            {
                // Each native call has its own try, so one failure does not skip the calls after
                // it.
                try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", (NativeArgument)_caller, (NativeArgument)true); } catch { }
                try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", (NativeArgument)_caller, (NativeArgument)false); } catch { }

                // Passes the background text, the caller's role and a mood to ChillNPCAI.
                ChillNPCAI.Detail("STOLEN TANKER EMERGENCY. A petroleum tanker truck carrying highly flammable fuel "
                    + "has been stolen. The truck driver stopped on the roadside to check his vehicle and returned "
                    + "to find it gone. The tanker is now being driven by an unknown suspect and poses a serious "
                    + "explosion risk. Police are in pursuit. This is an active emergency.");

                ChillNPCAI.Scenario(_caller,
                    "ROLE: You are a truck driver. Your petroleum tanker was just stolen while you were on the roadside. "
                    + "You are in SHOCK and PANIC. You are very worried about the dangerous cargo – if that tanker "
                    + "crashes it could explode. You called police immediately. A police officer has just arrived. "
                    + "Tell them: what happened, which direction the truck went, and warn them about the explosive "
                    + "cargo. You are frantic, urgent, and scared. This is a genuine emergency for you.");
                ChillNPCAI.Mood(_caller, "Nervous");

                // Runs on its own fiber so that SpawnScene returns at once. It waits 800 ms before
                // grounding the caller and another 100 ms before starting the impatient-standing
                // scenario.
                GameFiber.StartNew(delegate
                {
                    GameFiber.Sleep(800);
                    try { NativeFunction.CallByName<bool>("SET_ENTITY_ON_GROUND_PROPERLY", (NativeArgument)_caller); } catch { }
                    GameFiber.Sleep(100);
                    try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE", (NativeArgument)_caller,
                        (NativeArgument)"WORLD_HUMAN_STAND_IMPATIENT", (NativeArgument)0, (NativeArgument)true); } catch { }
                });

                // The green route blip guides the player to the caller; RunCallerDialog deletes it
                // once the talk ends.
                _callerBlip = _caller.AttachBlip();
                _callerBlip.Color = Color.Green;
                _callerBlip.Scale = 0.8f;
                _callerBlip.EnableRoute(Color.Green);
            }

            // Plausibler LS-Punkt zwischen 1,5 und 3,2 km vom Anrufer.
            Vector3[] sceneSpots =
            {
                new Vector3( 2150f, 2890f, 100f),  // Straße nordwestlich Chiliad
                new Vector3(  600f, 2800f, 100f),  // Straße zw. Chiliad und Küste
                new Vector3( 2000f, 3700f, 100f),  // nördliches Hinterland
                new Vector3( 2400f, -400f, 100f),  // Trevor-Feldweg
                new Vector3(  400f, -2450f, 100f), // Great Ocean Hwy
                new Vector3(  750f, -2200f, 100f), // Küstenstraße Pink Cage
                new Vector3( -200f, -1800f, 100f), // unten links Richtung Küste
                new Vector3( -800f, -1500f, 100f), // Küste Vespucci-Buchten
                new Vector3(-2000f,  -700f, 100f), // Straße zur Westküste
                new Vector3(-1400f,  -400f, 100f), // westl. Verbindungsstraße
                new Vector3( 1000f,  1000f, 100f), // zentrale Waldstraße
                new Vector3( -300f,  5200f, 100f), // nördlicher Waldbogen
                new Vector3(-2500f,  1100f, 100f), // nördlicher Küstenweg
                new Vector3(  900f,  -900f, 100f), // zentraler Wald
                new Vector3(  100f,   200f, 100f), // nördliche Nebenstraße
            };

            // 1) bevorzugt weit weg (> 1.5 km)
            Vector3 bestFar = sceneSpots[0];
            // Among the spots 1500 to 3200 m from the caller, this picks the one whose distance is
            // closest to 2000 m. For example, spots at 1600 m and 2900 m give differences of 400
            // and 900, so the 1600 m spot wins. All spots use Z 100, and SpawnTanker later lowers
            // the cab to the ground.
            float bestFarDiff = float.MaxValue;
            foreach (var s in sceneSpots)
            {
                float d = Vector3.Distance(s, _callerPos);
                if (d < 1500f || d > 3200f) continue;
                float diff = Math.Abs(d - 2000f); // ideal ~2 km
                if (diff < bestFarDiff) { bestFarDiff = diff; bestFar = s; }
            }
            // If no spot fell in the range, bestFarDiff is still MaxValue and a random spot is
            // used instead.
            if (bestFarDiff == float.MaxValue) bestFar = sceneSpots[_rndK.Next(sceneSpots.Length)];
            _suspectPos = bestFar;
        }

        /// <summary>
        /// Runs on a fiber because it sleeps for about 46 seconds in total. Phase 1 is set only
        /// after the last dispatch line, so no tanker logic can start earlier.
        /// </summary>
        private void RunCallerDialog()
        {
            if (OKK(_caller))
            {
                // Clears the standing scenario or wave first, then turns the caller toward the
                // player for 1500 ms. The 1800 ms sleep lets the turn finish before the first line
                // is spoken.
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", (NativeArgument)_caller); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", (NativeArgument)_caller,
                    (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            GameFiber.Sleep(1800);

            // Truck-Fahrer: nervöse Animation
            GameFiber.StartNew(delegate
            {
                try
                {
                    // Polls the dictionary at most 100 times, 10 ms apart (about one second), then
                    // plays the animation whether or not it has loaded. The duration of -1 keeps
                    // it running until it is replaced.
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT",
                        (NativeArgument)"amb@world_human_bum_standing@twitchy@base");
                    int i = 0;
                    while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED",
                        (NativeArgument)"amb@world_human_bum_standing@twitchy@base") && i++ < 100)
                        GameFiber.Sleep(10);
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", (NativeArgument)_caller,
                        (NativeArgument)"amb@world_human_bum_standing@twitchy@base", (NativeArgument)"base",
                        (NativeArgument)8.0f, (NativeArgument)(-8.0f), (NativeArgument)(-1),
                        (NativeArgument)1, (NativeArgument)0.0f, (NativeArgument)false,
                        (NativeArgument)false, (NativeArgument)false);
                }
                catch { }
            });

            Cal("Thank God you're here! Someone stole my tanker!");
            GameFiber.Sleep(5000);
            Sgt("Calm down. Tell me what happened.");
            GameFiber.Sleep(4500);
            Cal("I pulled over to check the rear lights. Came back – gone. Just gone.");
            GameFiber.Sleep(6000);
            Sgt("Which direction did it go?");
            GameFiber.Sleep(4000);
            Cal("East. It went east. Full petroleum load. Officer, that cargo is highly flammable!");
            GameFiber.Sleep(6000);
            Sgt("Understood. Stay here. We'll find it.");
            GameFiber.Sleep(4500);
            Cal("Please hurry. If that thing crashes...");
            GameFiber.Sleep(4500);

            // The caller blip is removed once the caller is no longer the objective.
            if (_callerBlip != null && _callerBlip.IsValid()) { _callerBlip.Delete(); _callerBlip = null; }

            DispK("Units, BOLO issued for a stolen petroleum tanker. Last known heading east from your position. Stand by.");
            GameFiber.Sleep(6000);
            DispK("Air-1 has visual on the vehicle. Transmitting coordinates now. Proceed code three.");
            GameFiber.Sleep(4000);
            _phase = 1;
        }

        /// <summary>
        /// Called on its own fiber from Process. It spawns the cab, attaches a trailer, puts the
        /// cab on the ground and seats a wandering driver in it.
        /// </summary>
        private void SpawnTanker()
        {
            // 1. etwas warten falls gerade ein anderer Fiber räumt
            GameFiber.Sleep(1000);

            // 2. Cab spawnen, Trailer dahinter spawnen und anhängen
            float heading = (float)(_rndK.NextDouble() * 360.0);
            // The trailer is placed 14 m behind the cab along the offset (sin, -cos) of the
            // heading. For example, heading 0 gives (0, -14) and heading 90 gives (+14, 0).
            float rad = heading * (float)Math.PI / 180f;
            // Falls back to a second cab model, and later a second trailer model, when the first
            // spawn fails; a trailer is tried only if a cab exists.
            _tankerCab = SpawnVehK("phantom", _suspectPos, heading);
            if (!OKW(_tankerCab))
                _tankerCab = SpawnVehK("packer", _suspectPos, heading);

            if (OKW(_tankerCab))
            {
                Vector3 trailerSpawn = new Vector3(
                    _suspectPos.X + (float)Math.Sin(rad) * 14f,
                    _suspectPos.Y - (float)Math.Cos(rad) * 14f,
                    _suspectPos.Z);
                _tankerTrailer = SpawnVehK("tanker2", trailerSpawn, heading);
                if (!OKW(_tankerTrailer))
                    _tankerTrailer = SpawnVehK("tanker", trailerSpawn, heading);
            }

            // 3. Trailer anhängen
            if (OKW(_tankerCab) && OKW(_tankerTrailer))
            {
                try { NativeFunction.CallByName<uint>("ATTACH_VEHICLE_TO_TRAILER",
                    (NativeArgument)_tankerCab, (NativeArgument)_tankerTrailer, (NativeArgument)3.0f); } catch { }
            }
            GameFiber.Sleep(600);

            // 4. Cab von oben schrittweise absenken, bis es auf dem Boden steht.
            if (OKW(_tankerCab))
            {
                // Freezes the cab and tries heights 100, 92, 84 and so on, 25 ms apart, until
                // grounding reports success or the height drops below -50. That is at most 19
                // attempts, ending at -44. The cab is unfrozen afterwards whether or not it
                // settled; the trailer is not lowered.
                try { NativeFunction.CallByName<uint>("FREEZE_ENTITY_POSITION",
                    (NativeArgument)_tankerCab, (NativeArgument)true); } catch { }
                bool settled = false;
                float z = 100f;
                while (z >= -50f && !settled)
                {
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_COORDS_NO_OFFSET",
                        (NativeArgument)_tankerCab, (NativeArgument)_tankerCab.Position.X,
                        (NativeArgument)_tankerCab.Position.Y, (NativeArgument)z,
                        (NativeArgument)false, (NativeArgument)false, (NativeArgument)false); } catch { }
                    GameFiber.Sleep(25);
                    try { settled = NativeFunction.CallByName<bool>("SET_ENTITY_ON_GROUND_PROPERLY",
                        (NativeArgument)_tankerCab); } catch { }
                    z -= 8f;
                }
                try { NativeFunction.CallByName<uint>("FREEZE_ENTITY_POSITION",
                    (NativeArgument)_tankerCab, (NativeArgument)false); } catch { }
            }

            // 5. Ped am groben _suspectPos spawnen und ins Cab setzen.
            GameFiber.Sleep(200);
            // SpawnK sets BlockPermanentEvents and KeepTasks to true, and the lines below turn
            // both back off for the driver.
            _suspect = SpawnK("g_m_y_lost_01", _suspectPos, heading);
            if (OKK(_suspect) && OKW(_tankerCab))
            {
                _suspect.BlockPermanentEvents = false;
                _suspect.KeepTasks = false;
                // Seat -1 is the driver seat, so the suspect can be given the wander task with the
                // cab.
                try { _suspect.WarpIntoVehicle(_tankerCab, -1); } catch { }
                try { NativeFunction.CallByName<uint>("SET_PED_CONFIG_FLAG",
                    (NativeArgument)_suspect, (NativeArgument)229, (NativeArgument)true); } catch { }
                try { NativeFunction.CallByName<uint>("SET_PED_CONFIG_FLAG",
                    (NativeArgument)_suspect, (NativeArgument)226, (NativeArgument)true); } catch { }
                GameFiber.Sleep(200);
                // Wanders at speed 45 with the given driving-style flags. The 200 ms sleep before
                // it gives the warp time to complete.
                try { NativeFunction.CallByName<uint>("TASK_VEHICLE_DRIVE_WANDER",
                    (NativeArgument)_suspect, (NativeArgument)_tankerCab,
                    (NativeArgument)45.0f, (NativeArgument)(786602 | 1));
                } catch { }
            }

            // 6. Blip am Treffpunkt
            _tankerBlip = new Blip(_suspectPos);
            try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR",
                (NativeArgument)_tankerBlip, (NativeArgument)1); } catch { }
            try { NativeFunction.CallByName<uint>("SET_BLIP_SPRITE",
                (NativeArgument)_tankerBlip, (NativeArgument)56); } catch { }
            _tankerBlip.EnableRoute(Color.Red);
        }

        /// <summary>
        /// Called directly from Process, so its 500 ms sleep delays that tick. The pursuit itself
        /// is created inside a try, and failures are only logged.
        /// </summary>
        private void StartPursuit()
        {
            if (_tankerBlip != null && _tankerBlip.IsValid()) { _tankerBlip.Delete(); _tankerBlip = null; }
            DispK("~r~CAUTION~w~ – vehicle may be carrying explosive material. Stop the suspect before something happens!");
            GameFiber.Sleep(500);
            try
            {
                _pursuit = Functions.CreatePursuit();
                Functions.AddPedToPursuit(_pursuit, _suspect);
                Functions.SetPursuitIsActiveForPlayer(_pursuit, true);
            }
            catch (Exception ex) { Game.LogTrivial("[StolenTanker] Pursuit: " + ex.Message); }

            // The helicopter spawns on a separate fiber, because it waits 2 s and loads models.
            GameFiber.StartNew(delegate { SpawnPursuitHeli(); });

            // Explosion nach 100-200s.
            // Stop implizit wenn der Suspect verlässt und verhaftet ist.
            GameFiber.StartNew(new ThreadStart(delegate
            {
                // Next(100, 201) gives a whole number of seconds from 100 to 200. Each pass counts
                // one second.
                int explodeAt = _rndK.Next(100, 201);
                Game.LogTrivial("[StolenTanker] Explosion in " + explodeAt + "s");
                int elapsed = 0;
                while (elapsed < explodeAt && !_ended)
                {
                    GameFiber.Sleep(1000);
                    elapsed++;
                    // Early-Stop: Suspect verlässt Cab + ist verhaftet/tot
                    if (OKK(_suspect) && OKW(_tankerCab) && !_suspect.IsInVehicle(_tankerCab, false))
                    {
                        GameFiber.Sleep(5000);
                        elapsed += 5;
                        if (_ended) return;
                        bool exited = OKK(_suspect) && !_suspect.IsInVehicle(_tankerCab, false);
                        // Starts as true when the suspect no longer exists or is dead, and is then
                        // ORed with the LSPDFR arrest state.
                        bool arrested = !OKK(_suspect) || _suspect.IsDead;
                        try { arrested = arrested || Functions.IsPedArrested(_suspect); } catch { }
                        if (exited && arrested)
                        {
                            Game.LogTrivial("[StolenTanker] Suspect verlassen + verhaftet/tot – Timer gestoppt.");
                            return;
                        }
                    }
                }
                // If End ran during the countdown, nothing explodes.
                if (_ended) return;

                // Explodes the cab and the trailer separately, then waits 3 s before offering the
                // end.
                if (OKW(_tankerCab))
                { try { NativeFunction.CallByName<uint>("EXPLODE_VEHICLE", (NativeArgument)_tankerCab, (NativeArgument)true, (NativeArgument)false); } catch { } }
                if (OKW(_tankerTrailer))
                { try { NativeFunction.CallByName<uint>("EXPLODE_VEHICLE", (NativeArgument)_tankerTrailer, (NativeArgument)true, (NativeArgument)false); } catch { } }
                Game.DisplayNotification("~r~~h~EXPLOSION!~h~~w~ The tanker has detonated. Secure the perimeter.");
                GameFiber.Sleep(3000);
                ShowEndHint();
            }));

            // Beendigung trotzdem – wenn Suspect tot/verhaftet → End-Hint zeigen
            GameFiber.StartNew(delegate
            {
                GameFiber.Sleep(5000);
                while (!_ended)
                {
                    GameFiber.Sleep(2000);
                    if (!OKK(_suspect) || _suspect.IsDead)
                    {
                        ShowEndHint();
                        return;
                    }
                    try { if (Functions.IsPedArrested(_suspect)) { ShowEndHint(); return; } }
                    catch { }
                }
            });
            // Process calls this synchronously, so the flag is set before any later tick can reach
            // the check again.
            _pursuitStarted = true;
        }

        /// <summary>
        /// Spawns a police helicopter 150 m above the tanker spot with a cop pilot, and tasks it to
        /// follow the cab if the cab exists. Missing models make it return silently, and exceptions
        /// are logged.
        /// </summary>
        private void SpawnPursuitHeli()
        {
            try
            {
                GameFiber.Sleep(2000);

                Vector3 heliSpawn = new Vector3(_suspectPos.X, _suspectPos.Y, _suspectPos.Z + 150f);
                _heli = SpawnVehK("polmav", heliSpawn, 0f);
                if (!OKW(_heli)) return; // kein air coverage wenn polmav fehlt
                Model piloteModel = new Model("s_m_y_cop_01");
                if (!piloteModel.IsValid) return;
                piloteModel.LoadAndWait();
                // The pilot is created directly rather than through SpawnK, so it does not get the
                // persistent event-blocking that SpawnK sets.
                _heliPilot = new Ped(piloteModel, heliSpawn, 0f);
                _heliPilot.WarpIntoVehicle(_heli, -1);
                _heliPilot.BlockPermanentEvents = false;
                _heliPilot.KeepTasks = false;

                if (OKW(_tankerCab))
                {
                    try { NativeFunction.CallByName<uint>("TASK_HELI_MISSION",
                        (NativeArgument)_heliPilot, (NativeArgument)_heli, (NativeArgument)0, (NativeArgument)_tankerCab,
                        (NativeArgument)0f, (NativeArgument)0f, (NativeArgument)0f, (NativeArgument)4,
                        (NativeArgument)40.0f, (NativeArgument)30.0f, (NativeArgument)(-1f), (NativeArgument)80f,
                        (NativeArgument)130f, (NativeArgument)(-1), (NativeArgument)0); } catch { }
                }
            }
            catch (Exception ex) { Game.LogTrivial("[StolenTanker] Heli: " + ex.Message); }
        }

        /// <summary>
        /// Both the explosion fiber and the watcher may call this; a second call only restarts the
        /// 10 second help window.
        /// </summary>
        private void ShowEndHint()
        {
            _canEnd = true;
            _endHintStartK = DateTime.Now;
        }

        /// <summary>
        /// Returns null for an invalid model or on any exception, so callers can simply try the
        /// next model. Each returned ped ignores ambient events and keeps its tasks.
        /// </summary>
        private Ped SpawnK(string mn, Vector3 pos, float hdg)
        {
            try { Model m = new Model(mn); if (!m.IsValid) return null; m.LoadAndWait(); if (!m.IsValid) return null;
                Ped p = new Ped(m, pos, hdg); p.BlockPermanentEvents = true; p.KeepTasks = true; return p; } catch { return null; }
        }
        /// <summary>
        /// Spawned vehicles are persistent so the game does not remove them; End dismisses them.
        /// </summary>
        private Vehicle SpawnVehK(string mn, Vector3 pos, float hdg)
        {
            try { Model m = new Model(mn); if (!m.IsValid) return null; m.LoadAndWait(); if (!m.IsValid) return null;
                Vehicle v = new Vehicle(m, pos, hdg); v.IsPersistent = true; return v; } catch { return null; }
        }

        public override void Process()
        {
            base.Process();
            // After End, every remaining tick does nothing.
            if (_ended) return;
            Ped player = Game.LocalPlayer.Character;
            // A missing caller yields 999 m, which keeps all the caller distance checks false.
            float dCaller = OKK(_caller) ? Vector3.Distance(player.Position, _caller.Position) : 999f;
            float dSuspect = Vector3.Distance(player.Position, _suspectPos);

            if (_phase == 0)
            {
                // While the dialog fiber runs, no other phase-0 input is handled.
                if (_dialogRunningK) return;
                // The caller waves once, when the player first comes within 50 m.
                if (!_callerWaving && dCaller < 50f && OKK(_caller))
                {
                    _callerWaving = true;
                    GameFiber.StartNew(delegate
                    {
                        try
                        {
                            NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", (NativeArgument)"friends@frj@ig_1");
                            int i = 0; while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", (NativeArgument)"friends@frj@ig_1") && i++ < 100) GameFiber.Sleep(10);
                            NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", (NativeArgument)_caller);
                            NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", (NativeArgument)_caller, (NativeArgument)"friends@frj@ig_1", (NativeArgument)"wave_a", (NativeArgument)8.0f, (NativeArgument)(-8.0f), (NativeArgument)(-1), (NativeArgument)1, (NativeArgument)0.0f, (NativeArgument)false, (NativeArgument)false, (NativeArgument)false);
                        }
                        catch { }
                    });
                }
                // The help text appears within 15 m, but the key is accepted only within 5 m.
                if (dCaller < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to speak with the truck driver.");
                if (Game.IsKeyDown(ChillConfig.InteractKey) && dCaller < 5f)
                {
                    _dialogRunningK = true;
                    GameFiber.StartNew(delegate { RunCallerDialog(); _dialogRunningK = false; });
                }
            }
            else
            {
                if (_phase == 1)
                {
                    // The tanker spawns within 2 km of its spot, and the pursuit starts within 1
                    // km. The pursuit check needs only the spawn flag, not a finished spawn.
                    if (!_tankerSpawned && dSuspect < 2000f) { _tankerSpawned = true; GameFiber.StartNew(delegate { SpawnTanker(); }); }
                    if (_tankerSpawned && !_pursuitStarted && dSuspect < 1000f) StartPursuit();
                }

                if (_canEnd)
                {
                    // The prompt shows for 10 seconds after the hint, but the end key keeps
                    // working afterwards.
                    if ((DateTime.Now - _endHintStartK).TotalSeconds < 10.0)
                        Game.DisplayHelp("Press ~b~" + ChillConfig.EKS + "~w~ to finish the callout.");
                    if (Game.IsKeyDown(ChillConfig.EndKey)) { _ended = true; End(); }
                }
            }
        }

        public override void End()
        {
            // Set first so that every background fiber sees the stop signal before any entity is
            // dismissed.
            _ended = true;
            try
            {
                foreach (var b in new Blip[] { _callerBlip, _tankerBlip })
                    if (b != null && b.IsValid()) b.Delete();
                foreach (var p in new Ped[] { _caller, _suspect, _heliPilot })
                    if (OKK(p) && !p.IsDead) { try { p.Dismiss(); } catch { } }
                foreach (var v in new Vehicle[] { _tankerCab, _tankerTrailer, _heli })
                    if (OKW(v)) { try { v.Dismiss(); } catch { } }
            }
            catch { }
            base.End();
            Game.LogTrivial("[StolenTanker] Cleanup done.");
        }
    }
}
