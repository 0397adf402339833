/*
 * Runs a noise-disturbance callout for LSPD First Response at one of three preset spots, where a
 * small party crowd is spawned for the player to confront. OnBeforeCalloutDisplayed picks the spot
 * and the celebration text. OnCalloutAccepted places blips, spawns the peds and starts background
 * fibers for scenarios and ambient chatter. Process polls keys each tick: within 5 units of the
 * leader the interact key runs RunDialog on its own fiber, and that dialog ends with the group
 * leaving, refusing or fighting. The flags _dialogStarted, _canEnd and _ended coordinate these
 * fibers, and End removes blips and dismisses living peds that are not wanted.
 */
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;
using System;
using System.Collections.Generic;

namespace belteMex
{
    /// <summary>
    /// LSPDFR reads this attribute for the callout's display name and its selection weight.
    /// </summary>
    [CalloutInfo("Noise Disturbance", CalloutProbability.High)]
    public class ParkCallout : Callout
    {
        // ── Locations ─────────────────────────────────────────

        private struct SpawnLocation
        {
            /// <summary>
            /// Used as the callout position, the 40-unit blip center and the range-check point.
            /// </summary>
            public Vector3   Center;
            /// <summary>
            /// True selects the gang models, the gang event lines and the dispatch warning after
            /// acceptance.
            /// </summary>
            public bool      IsGang;
            /// <summary>
            /// One ped is spawned per entry, so the array length sets the crowd size.
            /// </summary>
            public Vector3[] Positions;
            /// <summary>
            /// Parallel to Positions and read with the same index, so it needs at least as many
            /// entries or SpawnCircle throws.
            /// </summary>
            public float[]   Headings;
        }

        /// <summary>
        /// Three spots, and only the second is a gang location. They hold 3, 5 and 4 positions, so
        /// up to 3, 5 or 4 peds spawn.
        /// </summary>
        private static readonly SpawnLocation[] Locations = new SpawnLocation[]
        {
            new SpawnLocation
            {
                Center   = new Vector3(1168.50f,  -719.70f, 57.40f),
                IsGang   = false,
                Positions = new[]
                {
                    new Vector3(1167.6f, -720.1561f, 57.3329f),
                    new Vector3(1168.7991f, -719.9294f, 57.4572f),
                    new Vector3(1168.948f, -718.9312f, 57.4878f)
                },
                Headings  = new[] { -43.2204f, 30f, 121.8661f }
            },
            new SpawnLocation
            {
                Center   = new Vector3(-266.53f,   -1618.061f, 31.8488f),
                IsGang   = true,
                Positions = new[]
                {
                    new Vector3(-264.5906f, -1617.834f, 31.85f),
                    new Vector3(-264.8617f, -1619.42f, 31.8441f),
                    new Vector3(-266.0665f, -1619.4868f, 31.8447f),
                    new Vector3(-266.9702f, -1618.9354f, 31.849f),
                    new Vector3(-266.7174f, -1617.2632f, 31.8488f)
                },
                Headings  = new[] {
                    122.1573f,
                    45.0393f,
                    -18f,
                    -76.9552f,
                    -131.7475f
                }
            },
            new SpawnLocation
            {
                Center   = new Vector3(-665.3179f,-575.6798f,31.5154f),
                IsGang   = false,
                Positions = new[]
                {
                    new Vector3(-664.4500f, -573.760f, 31.5521f),
                    new Vector3(-663.7100f, -576.0679f, 31.4985f),
                    new Vector3(-665.7006f, -577.5215f, 31.4600f),
                    new Vector3(-667.4112f, -575.3700f, 31.5510f)
                },
                Headings  = new[] { 145.21f, 83.02f, 27.6014f,-65.2544f }
            }
        };

        // ── Arrays ───────────────────────────────────────────

        private static readonly string[] FixedModels = new[]
        {
            "a_m_y_hipster_01", "a_m_m_business_01",
            "a_m_y_business_01", "a_f_y_tourist_01", "a_m_y_tourist_01"
        };

        /// <summary>
        /// Picked by position index modulo length. The gang spot has five positions, so each of the
        /// five entries is used once in order.
        /// </summary>
        private static readonly string[] GangModels = new[]
        {
            "s_m_y_prisoner_01", "g_m_y_ballaorig_01", "g_m_y_ballaeast_01", "g_m_y_ballasout_01", "g_m_y_ballaorig_01"
        };

        /// <summary>
        /// Indexed by _gangScenario, which is 0 or 1, so it must keep at least two entries.
        /// </summary>
        private static readonly string[] GangEvents = new[]
        {
            "Marcus getting out of prison", "Tyrone beating the case"
        };

        /// <summary>
        /// Repeated entries weight the random pick in the ambient loop: three of five draws give
        /// the partying scenario and two give drinking.
        /// </summary>
        private static readonly string[] FixedScenarios = new[]
        {
            "WORLD_HUMAN_PARTYING_WITH_BEER", "WORLD_HUMAN_PARTYING_WITH_BEER",
            "WORLD_HUMAN_DRINKING", "WORLD_HUMAN_PARTYING_WITH_BEER", "WORLD_HUMAN_DRINKING"
        };

        /// <summary>
        /// A zero means no weapon is given. Three of the seven entries are zero, so about 3/7 of
        /// the peds fight unarmed, and the repeated second value is drawn 2/7 of the time.
        /// </summary>
        private static readonly uint[] WeaponPool = new uint[]
        {
            0, 0, 0, 0x99B507EA, 0x99B507EA, 0x1B06D571, 0x958A4A8F
        };

        /// <summary>
        /// Speech names passed to PLAY_PED_AMBIENT_SPEECH_NATIVE in the ambient loop.
        /// </summary>
        private static readonly string[] SpeechClips = new[]
        {
            "GENERIC_HI", "GENERIC_HOWS_IT_GOING", "LAUGHTER",
            "CHAT_STATE", "GENERIC_CURSE_HIGH", "GENERIC_INSULT_HIGH"
        };

        /// <summary>
        /// The celebration text for non-gang spots, inserted into some Leave, Stay and Aggressive
        /// lines.
        /// </summary>
        private static readonly string[] Events = new[]
        {
            "a birthday", "a graduation", "an engagement",
            "the end of the semester", "a promotion", "a bachelor party",
            "someone returning from vacation", "a team victory",
            "finishing a big project", "a reunion with old friends"
        };

        /// <summary>
        /// One static generator serves every instance and fiber, so instances created in quick
        /// succession do not share the same time-based seed.
        /// </summary>
        private static readonly Random _rnd = new Random();

        // ── State ────────────────────────────────────────────

        private SpawnLocation _currentLocation;
        /// <summary>
        /// Copied from the chosen location so later code does not have to reread the struct.
        /// </summary>
        private bool          _isGangLocation;
        /// <summary>
        /// Either 0 or 1. It only matters at gang spots, where it picks the GangEvents line.
        /// </summary>
        private int           _gangScenario;
        /// <summary>
        /// Holds every successfully spawned ped except the leader.
        /// </summary>
        private List<Ped>     _crowd         = new List<Ped>();
        /// <summary>
        /// Set once when talking starts. It stops the ambient loop and blocks a second dialog.
        /// </summary>
        private bool          _dialogStarted = false;
        /// <summary>
        /// Set by ShowEndHint, and it enables the end-key check in Process.
        /// </summary>
        private bool          _canEnd        = false;
        /// <summary>
        /// Set by the end key or by End. The ambient fiber and Process both stop acting once it is
        /// true.
        /// </summary>
        private bool          _ended         = false;
        /// <summary>
        /// Start of the 10-second window in which the finish prompt is shown.
        /// </summary>
        private DateTime      _endHintStart;
        private Vector3       _spawn;
        private string        _event;
        /// <summary>
        /// The first ped that spawns successfully. It carries the blip and anchors the talk
        /// distance checks.
        /// </summary>
        private Ped           _leader;
        private Blip          _areaBlip;
        private Blip          _leaderBlip;

        // ── Helpers ──────────────────────────────────────────

        private void Du  (string t, int ms = 4500) { Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~" + t, ms); }
        /// <summary>
        /// The helpers prefix a colored speaker tag: ~r~/~b~/~w~ set the color and ~h~ toggles
        /// highlighting. The millisecond value is how long the subtitle stays on screen.
        /// </summary>
        private void Gr  (string t, int ms = 4500) { Game.DisplaySubtitle("~r~~h~Group:~h~ ~w~"   + t, ms); }
        /// <summary>
        /// Narrator lines carry no speaker tag and use a shorter default duration.
        /// </summary>
        private void Inf (string t, int ms = 3500) { Game.DisplaySubtitle("~w~"                    + t, ms); }

        // ── OnBeforeCalloutDisplayed ──────────────────────────

        public override bool OnBeforeCalloutDisplayed()
        {
            // An exception in setup is logged and returns false, so the callout is not offered.
            try
            {
                // Chooses a location uniformly from the three in Locations.
                _currentLocation = Locations[_rnd.Next(Locations.Length)];
                _spawn           = _currentLocation.Center;
                _isGangLocation  = _currentLocation.IsGang;
                // Drawn even at non-gang spots, where it is ignored.
                _gangScenario    = _rnd.Next(2);
                // For example, at the gang spot with _gangScenario 1 the event is the second
                // GangEvents line, while elsewhere a random Events entry is used.
                _event           = _isGangLocation ? GangEvents[_gangScenario] : Events[_rnd.Next(Events.Length)];

                // Must be set before the range check, which reads CalloutPosition.
                CalloutPosition = _spawn;

                // Rejecting here happens before any blip or scanner audio is created.
                if (!ChillConfig.IsInRange(CalloutPosition))
                    return false;

                // The 40-unit radius matches the persistent area blip created on acceptance.
                ShowCalloutAreaBlipBeforeAccepting(_spawn, 40f);

                CalloutMessage  = "Noise Disturbance";
                CalloutAdvisory = "Residents reporting noise. Head to the group's location.";
                // Scanner audio is positioned at the spot's center.
                Functions.PlayScannerAudioUsingPosition(
                    "WE_HAVE CRIME_DISTURBING_THE_PEACE_01", _spawn);
            }
            catch (Exception ex)
            {
                // Logs the failure reason with the plugin tag, then declines the callout.
                Game.LogTrivial("[belteMex] Fehler OnBefore: " + ex.Message);
                return false;
            }
            // If setup succeeded, the base implementation decides the final result.
            return base.OnBeforeCalloutDisplayed();
        }

        // ── OnCalloutAccepted ────────────────────────────────

        public override bool OnCalloutAccepted()
        {
            // Errors here are only logged, and true is still returned, so the callout can run with
            // fewer peds or no blip.
            try
            {
                // The base acceptance runs before any world objects are created.
                base.OnCalloutAccepted();

                // Area blip persistent mit Route
                _areaBlip       = new Blip(_spawn, 40f);
                // A yellow, half-transparent 40-unit circle with a GPS route shows the player
                // where to drive.
                _areaBlip.Color = System.Drawing.Color.Yellow;
                _areaBlip.Alpha = 0.5f;
                _areaBlip.EnableRoute(System.Drawing.Color.Yellow);

                // Dispatch-Info für Gang-ORTE
                if (_isGangLocation)
                {
                    // A separate fiber lets the 2.5-second delay pass without blocking acceptance.
                    GameFiber.StartNew(delegate
                    {
                        GameFiber.Sleep(2500);
                        Game.DisplayNotification(
                            "~r~~h~Dispatch:~h~ ~w~HIGH RISK AREA – You are entering known gang " +
                            "territory. Suspects may be armed. Consider requesting backup.");
                    });
                }

                // Spawns synchronously, because each model is loaded with LoadAndWait before the
                // ped is created.
                SpawnCircle();

                // After 900 ms the peds are placed in scenarios, then the chatter loop is started
                // on its own fiber. ApplyScenarios adds another 700 ms, so chatter begins roughly
                // 1.6 seconds plus the per-ped time.
                GameFiber.StartNew(delegate
                {
                    GameFiber.Sleep(900);
                    ApplyScenarios();
                    StartAmbientLife();
                });
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[belteMex] Fehler OnAccepted: " + ex.Message);
            }
            return true;
        }

        // ── SpawnCircle ──────────────────────────────────────

        private void SpawnCircle()
        {
            // Gang spots use gang models and other spots use the fixed civilians.
            string[] models = _isGangLocation ? GangModels : FixedModels;
            SpawnLocation loc = _currentLocation;
            for (int i = 0; i < loc.Positions.Length; i++)
            {
                // The modulo wraps the index, so a sixth position with five models would reuse
                // index 0.
                string model = models[i % models.Length];
                float  h     = loc.Headings[i];

                // A failed spawn is logged and skipped, so the crowd can be smaller than the
                // position count.
                Ped p = SpawnPed(model, loc.Positions[i], h);
                if (p == null)
                {
                    Game.LogTrivial("[belteMex] Ped " + i + " fehlgeschlagen.");
                    continue;
                }

                // If ped 0 fails, ped 1 becomes the leader. Only the leader gets a blip.
                if (_leader == null)
                {
                    _leader      = p;
                    _leaderBlip       = p.AttachBlip();
                    _leaderBlip.Color = System.Drawing.Color.Yellow;
                    _leaderBlip.Scale = 0.8f;
                }
                else
                    _crowd.Add(p);
            }

            // Logs whether a leader exists and how many crowd peds spawned.
            Game.LogTrivial("[belteMex] Leader=" +
                (_leader != null ? "OK" : "NULL") +
                " | Crowd=" + _crowd.Count);
        }

        // ── SpawnPed ─────────────────────────────────────────

        private Ped SpawnPed(string modelName, Vector3 pos, float heading)
        {
            // Any exception while loading or creating the ped yields null, which the caller skips.
            try
            {
                Model m = new Model(modelName);
                // Validity is checked both before and after loading, and null is returned on
                // either failure.
                if (!m.IsValid) return null;
                m.LoadAndWait();
                if (!m.IsValid) return null;

                Ped ped = new Ped(m, pos, heading);
                // These flags make the peds ignore ambient events and hold scripted tasks until
                // the aggressive branch clears them.
                ped.BlockPermanentEvents = true;
                ped.KeepTasks            = true;
                return ped;
            }
            catch (Exception ex)
            {
                Game.LogTrivial("[belteMex] SpawnPed Fehler (" + modelName + "): " + ex.Message);
                return null;
            }
        }

        // ── ApplyScenarios ───────────────────────────────────

        private void ApplyScenarios()
        {
            // Adds to the 900 ms the caller already waited.
            GameFiber.Sleep(700);
            // Works on a snapshot, so peds added later are not affected.
            List<Ped> all = AllPeds();
            foreach (Ped p in all)
            {
                if (!OK(p)) continue;

                // Errors from the native are swallowed so that one bad ped does not stop the loop.
                try { NativeFunction.CallByName<bool>("SET_ENTITY_ON_GROUND_PROPERLY",
                    (NativeArgument)p); } catch { }
                GameFiber.Sleep(100);

                // Every ped gets the same partying scenario, with a task clear before each start.
                // Counting the ground snap, each ped takes about 100 + 2 × (80 + 150) = 560 ms, so
                // five peds take about 2.8 s.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY",
                        (NativeArgument)p); } catch { }
                    GameFiber.Sleep(80);
                    try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE",
                        (NativeArgument)p, "WORLD_HUMAN_PARTYING_WITH_BEER",
                        (NativeArgument)0, (NativeArgument)true); } catch { }
                    GameFiber.Sleep(150);
                }
            }
        }

        // ── StartAmbientLife ─────────────────────────────────

        private void StartAmbientLife()
        {
            // The loop runs on its own fiber until the dialog starts or the callout ends.
            GameFiber.StartNew(delegate
            {
                while (!_ended && !_dialogStarted)
                {
                    // The wait is 3000–6999 ms because the upper bound of Next is exclusive. The
                    // flags are checked again afterward because they may have changed while
                    // sleeping.
                    GameFiber.Sleep(_rnd.Next(3000, 7000));
                    if (_ended || _dialogStarted) break;

                    // The list is rebuilt each round so the leader is left out if it is gone.
                    // Crowd entries are filtered by OK below.
                    List<Ped> live = AllPeds();
                    if (live.Count == 0) continue;

                    // A random living ped speaks a random clip, forced loud.
                    Ped talker = live[_rnd.Next(live.Count)];
                    if (OK(talker) && !talker.IsDead)
                    {
                        try { NativeFunction.CallByName<uint>("PLAY_PED_AMBIENT_SPEECH_NATIVE",
                            (NativeArgument)talker,
                            SpeechClips[_rnd.Next(SpeechClips.Length)],
                            "SPEECH_PARAMS_FORCE_LOUD"); } catch { }
                    }

                    // A 0.5–1.5 s gap passes before a second speaker. A reply needs at least two
                    // peds.
                    GameFiber.Sleep(_rnd.Next(500, 1500));
                    if (_ended || _dialogStarted || live.Count < 2) continue;

                    Ped second = live[_rnd.Next(live.Count)];
                    // If the same ped is drawn again, the reply is skipped. With two peds that
                    // happens about half the time.
                    if (OK(second) && !second.IsDead && second != talker)
                    {
                        try { NativeFunction.CallByName<uint>("PLAY_PED_AMBIENT_SPEECH_NATIVE",
                            (NativeArgument)second,
                            SpeechClips[_rnd.Next(SpeechClips.Length)],
                            "SPEECH_PARAMS_FORCE_LOUD"); } catch { }
                    }

                    // There is a one-in-three chance per round to restart a random ped in a
                    // weighted random scenario.
                    if (_rnd.Next(3) == 0)
                    {
                        Ped anim = live[_rnd.Next(live.Count)];
                        try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE",
                            (NativeArgument)anim,
                            FixedScenarios[_rnd.Next(FixedScenarios.Length)],
                            (NativeArgument)0, (NativeArgument)true); } catch { }
                    }
                }
            });
        }

        // ── TurnAllToPlayer ───────────────────────────────────

        private void TurnAllToPlayer()
        {
            // Each living ped is cleared and told to face the player for 1500 ms.
            foreach (Ped p in AllPeds())
            {
                if (!OK(p) || p.IsDead) continue;
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY",
                    (NativeArgument)p); } catch { }
                GameFiber.Sleep(50);
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY",
                    (NativeArgument)p, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            // The 1600 ms wait lets the 1500 ms turns finish before the first dialog line.
            GameFiber.Sleep(1600);
        }

        // ── Dialog ───────────────────────────────────────────

        private void RunDialog()
        {
            // Runs on the fiber started by Process, so the sleeps here pace the subtitles without
            // freezing the game.
            TurnAllToPlayer();
            Du("Good evening, police. We've received noise complaints from local residents.");
            GameFiber.Sleep(4700);

            // style (0–2) picks the wording. chosen (0–9) picks the outcome: 0–3 leave (40%), 4–7
            // stay (40%) and 8–9 aggressive (20%).
            int style = _rnd.Next(3);
            int chosen = _rnd.Next(10);

            if      (chosen <= 3) RunLeave(style);
            else if (chosen <= 7) RunStay(style);
            else                   RunAggressive(style);
        }

        /// <summary>
        /// Each line is followed by a sleep close to its display time so that subtitles do not
        /// overwrite each other.
        /// </summary>
        private void RunLeave(int style)
        {
            switch (style)
            {
                case 0:
                    Gr("Oh, we're so sorry! We didn't realize how loud we were being.");
                    GameFiber.Sleep(4700);
                    Du("No problem. Would you mind keeping it down a bit?");
                    GameFiber.Sleep(4700);
                    Gr("Of course, Officer. We'll keep it down – promise.");
                    GameFiber.Sleep(4200);
                    Du("Thank you. Enjoy the rest of your evening.");
                    GameFiber.Sleep(4200);
                    Gr("Thanks. We'll keep it down.");
                    GameFiber.Sleep(4000);
                    break;
                case 1:
                    // _event here is a gang event line at the gang spot, and a random celebration
                    // elsewhere.
                    Gr("We're celebrating " + _event + " for our friend – things got a bit loud, sorry.");
                    GameFiber.Sleep(4700);
                    Du("Understandable. But the noise level here is unacceptable. I'm asking you to keep it down.");
                    GameFiber.Sleep(4700);
                    Gr("Got it. We'll be moving on soon anyway, Officer.");
                    GameFiber.Sleep(4200);
                    Du("Good to hear. Everything else alright?");
                    GameFiber.Sleep(4200);
                    Gr("Yeah, all good. Thanks for understanding.");
                    GameFiber.Sleep(4000);
                    break;
                default:
                    Gr("Honestly I didn't think we were that loud... but alright.");
                    GameFiber.Sleep(4700);
                    Du("The neighbors see it differently. Could you tone it down a bit?");
                    GameFiber.Sleep(4700);
                    Gr("Alright, Officer, if you say so. We'll keep it down.");
                    GameFiber.Sleep(4200);
                    Du("I appreciate that. Thank you.");
                    GameFiber.Sleep(4200);
                    Gr("No worries. Sorry again for the disturbance.");
                    GameFiber.Sleep(4000);
                    break;
            }

            // The leader and crowd wander off, so the party disperses before the finish prompt
            // appears.
            if (OK(_leader)) _leader.Tasks.Wander();
            foreach (Ped p in _crowd) if (OK(p)) p.Tasks.Wander();
            ShowEndHint();
        }

        /// <summary>
        /// The group stays where it is with its tasks unchanged. Only the narrator line and the end
        /// hint follow.
        /// </summary>
        private void RunStay(int style)
        {
            switch (style)
            {
                case 0:
                    Gr("Complaints?! We're in a public park – we have every right to be here!");
                    GameFiber.Sleep(4700);
                    Du("You're disturbing the peace. I'm asking you to keep it down.");
                    GameFiber.Sleep(4700);
                    Gr("We're just talking – have we actually done anything illegal?");
                    GameFiber.Sleep(4700);
                    Du("I'm asking you one last time.");
                    GameFiber.Sleep(4200);
                    Gr("We're not going to do that. We know our rights.");
                    GameFiber.Sleep(4000);
                    Inf("The group refuses to comply with your request.");
                    GameFiber.Sleep(3500);
                    break;
                case 1:
                    Gr("Why don't you go deal with real crimes, Officer.");
                    GameFiber.Sleep(4700);
                    Du("I do. But right now I'm here. Please keep it down.");
                    GameFiber.Sleep(4700);
                    Gr("We're not doing anything wrong. Just leave us alone.");
                    GameFiber.Sleep(4700);
                    Du("This is my final warning.");
                    GameFiber.Sleep(4200);
                    Gr("Keep talking then – we're not going anywhere.");
                    GameFiber.Sleep(4000);
                    Inf("The group ignores your instruction.");
                    GameFiber.Sleep(3500);
                    break;
                default:
                    Gr("Of all days – we're celebrating " + _event + "... typical.");
                    GameFiber.Sleep(4700);
                    Du("I understand, but this level of noise is not acceptable.");
                    GameFiber.Sleep(4700);
                    Gr("Yeah, yeah... we'll keep it down.");
                    GameFiber.Sleep(3500);
                    Du("I expect you to take that seriously.");
                    GameFiber.Sleep(4200);
                    Gr("[turns away] Of course...");
                    GameFiber.Sleep(3500);
                    Inf("The group doesn't take your request seriously.");
                    GameFiber.Sleep(3500);
                    break;
            }
            ShowEndHint();
        }

        /// <summary>
        /// Each wording ends with a short sleep, then the whole group is set to fight.
        /// </summary>
        private void RunAggressive(int style)
        {
            switch (style)
            {
                case 0:
                    Gr("Back off! We don't want trouble – but if you're looking for some...");
                    GameFiber.Sleep(4700);
                    Du("I'm not looking for trouble. Calm down right now.");
                    GameFiber.Sleep(4200);
                    Gr("Then GET OUT OF HERE!");
                    GameFiber.Sleep(1800);
                    break;
                case 1:
                    Gr("Are you serious?! We're celebrating " + _event + " and you're ruining it?!");
                    GameFiber.Sleep(4700);
                    Du("This is no joke. Calm down.");
                    GameFiber.Sleep(4200);
                    Gr("Don't touch me! You have no authority over us!");
                    GameFiber.Sleep(4200);
                    Du("This is your final warning.");
                    GameFiber.Sleep(2500);
                    Gr("GET LOST!");
                    GameFiber.Sleep(1800);
                    break;
                default:
                    Gr("So what? What are you gonna do about it?");
                    GameFiber.Sleep(4200);
                    Du("I'm asking you to keep it down.");
                    GameFiber.Sleep(4200);
                    Gr("Or what? Gonna arrest us? Go ahead and try!");
                    GameFiber.Sleep(4200);
                    Du("There will be consequences for this.");
                    GameFiber.Sleep(3500);
                    Gr("Get him, boys!");
                    GameFiber.Sleep(1800);
                    break;
            }

            foreach (Ped p in AllPeds())
            {
                if (!OK(p)) continue;
                // Clears the flags set in SpawnPed so the combat AI and event reactions can take
                // over.
                p.BlockPermanentEvents = false;
                p.KeepTasks            = false;
                // A zero draw skips the weapon. The ped still attacks, just unarmed.
                uint w = WeaponPool[_rnd.Next(WeaponPool.Length)];
                if (w != 0)
                    NativeFunction.CallByName<uint>("GIVE_WEAPON_TO_PED",
                        (NativeArgument)p, w, (NativeArgument)999, (NativeArgument)false, (NativeArgument)true);
                // Every valid ped is tasked to fight the player character.
                NativeFunction.CallByName<uint>("TASK_COMBAT_PED",
                    (NativeArgument)p, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)0, (NativeArgument)16);
            }
            // The end hint appears as the fight begins, so the player can finish while peds are
            // still hostile.
            ShowEndHint();
        }

        /// <summary>
        /// Enables the end key and restarts the 10-second prompt window. It is the shared ending of
        /// all three outcome branches.
        /// </summary>
        private void ShowEndHint()
        {
            _canEnd        = true;
            _endHintStart  = DateTime.Now;
        }

        // ── Helpers ──────────────────────────────────────────

        private bool OK(Ped p) =>
            p != null && p.IsValid() && p.Exists();

        /// <summary>
        /// Returns a new list of the crowd plus the leader, if valid, at the end. Callers still
        /// check each crowd entry with OK.
        /// </summary>
        private List<Ped> AllPeds()
        {
            List<Ped> all = new List<Ped>(_crowd);
            if (OK(_leader)) all.Add(_leader);
            return all;
        }

        // ── Process ──────────────────────────────────────────

        public override void Process()
        {
            // The base processing runs first. After the callout ends, no further input is handled.
            base.Process();
            if (_ended) return;

            // Mit Gruppe reden
            if (!_dialogStarted
                && Game.IsKeyDown(ChillConfig.InteractKey)
                && OK(_leader) && !_leader.IsDead)
            {
                // The key press counts only within 5 units of a living leader. Farther away it
                // shows an approach prompt instead.
                float d = Vector3.Distance(
                    Game.LocalPlayer.Character.Position, _leader.Position);
                if (d < 5f)
                {
                    // The flag is set before the fiber starts, so a key still held on the next
                    // tick cannot start a second dialog.
                    _dialogStarted = true;
                    GameFiber.StartNew(RunDialog);
                }
                else
                    Game.DisplayHelp(
                        "Approach the group and press ~b~" + ChillConfig.IKS + "~w~ to speak.");
            }

            // Callout sofort beenden
            if (_canEnd)
            {
                // The prompt shows only during the first 10 seconds, for example until 10 s after
                // the hint starts. The key keeps working after that.
                if ((DateTime.Now - _endHintStart).TotalSeconds < 10)
                    Game.DisplayHelp(
                        "Press ~b~" + ChillConfig.EKS + "~w~ to finish the callout.");

                // Marks the callout ended before calling End and returns so nothing else runs this
                // tick.
                if (Game.IsKeyDown(ChillConfig.EndKey))
                { _ended = true; End(); return; }
            }

            // The passive prompt appears within 15 units while no dialog has started, and it
            // covers the ring between 5 and 15 units.
            if (!_dialogStarted && OK(_leader) && !_leader.IsDead)
                if (Vector3.Distance(Game.LocalPlayer.Character.Position,
                                     _leader.Position) < 15f)
                    Game.DisplayHelp(
                        "Press ~b~" + ChillConfig.IKS + "~w~ to speak with the group.");
        }

        // ── End ───────────────────────────────────────────────

        public override void End()
        {
            // Setting _ended first stops the ambient fiber and the input handling in Process.
            _ended = true;
            try
            {
                // Alle Blips löschen
                if (_areaBlip  != null && _areaBlip.IsValid())  _areaBlip.Delete();
                // Each blip is deleted only if it still exists.
                if (_leaderBlip != null && _leaderBlip.IsValid()) _leaderBlip.Delete();

                // Peds nur despawnen wenn kein Wanted-Status
                foreach (Ped p in AllPeds())
                {
                    // Dead or invalid peds are skipped and left as they are.
                    if (!OK(p) || p.IsDead) continue;
                    try
                    {
                        // Peds that LSPDFR marks as wanted stay in the world. Others are
                        // dismissed, and a failure on one ped is swallowed so the rest are still
                        // handled.
                        bool wanted = Functions.GetPersonaForPed(p).Wanted;
                        if (!wanted) p.Dismiss();
                    }
                    catch { }
                }
            }
            catch { }
            // The base End runs after local cleanup, whether or not that cleanup threw.
            base.End();
            Game.LogTrivial("[belteMex] Cleanup fertig.");
        }
    }
}
