/*
 * Runs an LSPD First Response callout: a construction worker's body lies at one of three fixed
 * sites, and the player examines it, questions three witnesses and then ends the call.
 * OnBeforeCalloutDisplayed picks the scene at random. OnCalloutAccepted picks three distinct
 * witnesses and one dialogue line for each, spawns the witnesses, and starts a fiber that drops
 * the victim from height. Process is polled and moves the integer _phase from 0 (arriving) through
 * 1 (examine) and 2 (interviews) to 3 (summary and end prompt). The slow steps run on separate
 * GameFibers that write the same fields Process reads, and End deletes every blip and dismisses
 * every ped.
 */
using System;
using System.Drawing;
using Rage;
using Rage.Native;
using System.Threading;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace belteMex
{
    /// <summary>
    /// Registers the class with LSPDFR under this name and probability. The same text is reused as
    /// CalloutMessage when the callout is offered.
    /// </summary>
    [CalloutInfo("Construction Worker Found Dead", CalloutProbability.High)]
    public class WorkerCallout : Callout
    {
        /// <summary>
        /// One fixed incident location. VictimGround is the callout position, the route target and
        /// the distance fallback in Process. VictimHigh has the same X and Y but a larger Z, so a
        /// ped spawned there falls straight onto the ground point.
        /// </summary>
        private struct SceneDef
        {
            public Vector3 VictimGround;
            /// <summary>
            /// For the first scene the drop is 135.0 - 61.56, about 73.4 units; for the third it is
            /// 200.0 - 28.05, about 172 units.
            /// </summary>
            public Vector3 VictimHigh;
            /// <summary>
            /// Shown in the advisory text, and RunSummary also tests it for the word "billboard" to
            /// choose the cause sentence.
            /// </summary>
            public string DispatchNote;
            /// <summary>
            /// Pool the three interviewed witnesses are drawn from. OnCalloutAccepted reads indices
            /// 0 to 2 of a shuffled pool, so each scene needs at least three entries.
            /// </summary>
            public WitnessDef[] Witnesses;
        }

        /// <summary>
        /// Static description of one possible witness: spawn pose, idle and talking animations,
        /// preferred model, the role shown in help text, and alternative statements.
        /// </summary>
        private struct WitnessDef
        {
            public Vector3 Pos;
            public float   Hdg;
            public string  IdleDict;
            public string  IdleClip;
            /// <summary>
            /// Passed unchanged as the flag argument of the idle TASK_PLAY_ANIM call; every entry
            /// here uses 1.
            /// </summary>
            public int     IdleFlag;
            public string  TalkDict;
            public string  TalkClip;
            /// <summary>
            /// Tried first; SpawnWitnesses falls back to three generic models if this one is not
            /// valid.
            /// </summary>
            public string  PedModel;
            public string  Role;
            /// <summary>
            /// Alternative statements. One index per witness is chosen at accept time and used both
            /// in the on-screen subtitle and in the ChillNPCAI scenario text, so the two agree.
            /// Each array must be non-empty for Random.Next to return a usable index.
            /// </summary>
            public string[] Lines;
        }

        /// <summary>
        /// Three scenes, holding five, four and four witnesses. _sceneIdx indexes this array, and
        /// every later lookup goes through it instead of copying the data.
        /// </summary>
        private static readonly SceneDef[] Scenes = new SceneDef[]
        {
            new SceneDef {
                VictimGround  = new Vector3(290.5800f, -214.7744f,  61.5600f),
                VictimHigh    = new Vector3(290.5800f, -214.7744f, 135.0000f),
                DispatchNote  = "Construction billboard site",
                Witnesses = new WitnessDef[]
                {
                    new WitnessDef { Pos=new Vector3(280.1500f,-160.1000f, 63.6200f), Hdg=147.8600f,
                        IdleDict="timetable@gardener@smoking_joint", IdleClip="smoke_idle", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_shrug_brow",
                        PedModel="a_m_m_bevhills_01", Role="Neighbor",
                        Lines=new string[]{"I heard a loud bang outside. When I looked out he was already on the ground. I called 911 right away.", "I didn't see it happen directly. Just heard a horrible sound and then people started gathering."}
                    },
                    new WitnessDef { Pos=new Vector3(312.4500f,-273.7600f, 53.9200f), Hdg=18.1800f,
                        IdleDict="anim@mp_freemode_return@f@idle", IdleClip="idle_a", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_point",
                        PedModel="a_m_m_business_01", Role="Bystander",
                        Lines=new string[]{"I walked past about twenty minutes before. He was up there struggling with the equipment.", "I saw the whole thing. His platform shifted – he grabbed for it but couldn't hold on."}
                    },
                    new WitnessDef { Pos=new Vector3(347.6200f,-192.1600f, 57.1900f), Hdg=94.8400f,
                        IdleDict="amb@world_human_aa_smoke@male@idle_a", IdleClip="idle_b", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_shrug_hard",
                        PedModel="a_m_y_hipster_01", Role="Passerby",
                        Lines=new string[]{"I didn't see anything. Just noticed a crowd forming. I stayed away.", "Heard something like debris falling. Thought it was just construction noise."}
                    },
                    new WitnessDef { Pos=new Vector3(337.9100f,-220.5000f, 58.0000f), Hdg=115.2800f,
                        IdleDict="anim@amb@world_human_valet@formal_left@idle_f@", IdleClip="idle_p_a_m_y_vinewood_01", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_call_over",
                        PedModel="a_f_m_bevhills_01", Role="Resident",
                        Lines=new string[]{"I was on my balcony. His safety harness just snapped. He grabbed for the railing but missed.", "Those workers were rushing all morning. Cutting corners. Something like this was bound to happen."}
                    },
                    new WitnessDef { Pos=new Vector3(269.4900f, -197.9400f, 61.0000f), Hdg=317.3900f,
                        IdleDict="mp_common@cellphone", IdleClip="cellphone_call_listen_base", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_call_over",
                        PedModel="a_m_y_skater_01", Role="Skater",
                        Lines=new string[]{"We heard something hit the ground hard. Saw him lying there. We called 911.", "We saw him fall. His safety line just gave out. He didn't stand a chance from that height."}
                    },
                }
            },
            new SceneDef {
                VictimGround  = new Vector3(67.4939f,  6408.0000f, 31.2200f),
                VictimHigh    = new Vector3(67.4939f,  6408.0000f, 82.0000f),
                DispatchNote  = "Construction billboard site",
                Witnesses = new WitnessDef[]
                {
                    new WitnessDef { Pos=new Vector3( 71.4000f, 6383.8500f, 31.2300f), Hdg=42.5000f,
                        IdleDict="anim@mp_freemode_return@f@idle", IdleClip="idle_a", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_shrug_brow",
                        PedModel="s_m_y_construct_01", Role="Factory Worker",
                        Lines=new string[]{"I was heading back from the break room. I heard a bang and saw him on the ground. I don't know how long he'd been up there.", "We've had issues with that sign for months. Management knew the rigging was worn out. Nobody did anything about it."}
                    },
                    new WitnessDef { Pos=new Vector3( 23.0160f, 6432.1900f, 31.4200f), Hdg=49.1741f,
                        IdleDict="mini@repair", IdleClip="fixing_a_ped", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_point",
                        PedModel="a_m_m_construct_02", Role="Electrician",
                        Lines=new string[]{"I was at the junction box over there. I heard him shout once – then a crash. When I turned around he was already on the ground.", "He was checking the power connections on that sign. The access platform is not rated for solo work. You need a spotter."}
                    },
                    new WitnessDef { Pos=new Vector3(105.5500f, 6430.2400f, 31.7800f), Hdg=194.6900f,
                        IdleDict="amb@world_human_gardener_leaf_blower@male@idle_a", IdleClip="idle_a", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_shrug_hard",
                        PedModel="s_m_y_construct_01", Role="Worker",
                        Lines=new string[]{"I was around the corner. Just heard a loud crash – thought something fell off one of the trucks.", "He wasn't supposed to be up there on his own. Safety protocol requires a spotter on the ground at all times."}
                    },
                    new WitnessDef { Pos=new Vector3( 83.6746f, 6420.5800f, 31.7600f), Hdg=12.7950f,
                        IdleDict="amb@world_human_guard_patrol@male@idle_a", IdleClip="idle_a", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_point",
                        PedModel="s_m_y_security_01", Role="Security Guard",
                        Lines=new string[]{"I was at my post by the entrance. I heard the impact and called emergency services immediately. I couldn't see the top of the sign from here.", "That sign has been flagged in the safety log twice in the past six months. No follow-up from management either time."}
                    },
                }
            },
            new SceneDef {
                VictimGround  = new Vector3(-116.31f,  -949.23f,  28.05f),
                VictimHigh    = new Vector3(-116.31f,  -949.23f, 200.00f),
                DispatchNote  = "High-rise construction site",
                Witnesses = new WitnessDef[]
                {
                    new WitnessDef { Pos=new Vector3(-123.8400f, -941.0900f, 29.2800f), Hdg=265.8200f,
                        IdleDict="amb@world_human_guard_patrol@male@idle_a", IdleClip="idle_a", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_point",
                        PedModel="s_m_y_security_01", Role="Security Guard",
                        Lines=new string[]{"I was on patrol on the south side. I heard the impact. When I came around the corner he was already on the ground.", "I flagged the safety setup to management two weeks ago. The upper scaffold harness anchor points were not rated for that height."}
                    },
                    new WitnessDef { Pos=new Vector3(-119.4300f, -962.0300f, 27.2700f), Hdg=3.4200f,
                        IdleDict="amb@world_human_drinking@base", IdleClip="base", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_shrug_brow",
                        PedModel="s_m_y_construct_01", Role="Coworker",
                        Lines=new string[]{"We were on break down here. I saw him still up there working. The foreman had been pushing us to finish the floor before tonight.", "He was rushing. They all were. No time to double-check the harness clips. That's what happens when management sets unrealistic deadlines."}
                    },
                    new WitnessDef { Pos=new Vector3(-99.4800f, -945.7100f, 29.2200f), Hdg=114.2300f,
                        IdleDict="anim@mp_freemode_return@f@idle", IdleClip="idle_a", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_shrug_hard",
                        PedModel="a_m_y_hipster_01", Role="Passerby",
                        Lines=new string[]{"I was just walking past. I looked up and saw something fall from very high up. I didn't realise it was a person until I heard the impact.", "He fell from up near the top floors. I don't know what happened exactly – it was over in a second."}
                    },
                    new WitnessDef { Pos=new Vector3(-138.4400f, -931.1900f, 29.2200f), Hdg=353.1883f,
                        IdleDict="amb@world_human_aa_smoke@male@idle_a", IdleClip="idle_b", IdleFlag=1,
                        TalkDict="gestures@m@standing@casual", TalkClip="gesture_shrug_hard",
                        PedModel="a_m_m_tourist_01", Role="Bystander",
                        Lines=new string[]{"I was around the corner. I heard a very loud bang – thought it was something being dropped on the site. I had no idea what happened until people started running.", "I didn't see anything at all. Just heard the impact. It sounded like something heavy hitting concrete."}
                    },
                }
            },
        };

        /// <summary>
        /// Static, so every callout instance draws from the same sequence. The tick count mixed
        /// with a constant gives a seed that differs between sessions.
        /// </summary>
        private static readonly System.Random _rndW = new System.Random(Environment.TickCount ^ 40511);

        /// <summary>
        /// Set once in OnBeforeCalloutDisplayed (0 to 2) and read by every later method and fiber.
        /// </summary>
        private int       _sceneIdx;
        /// <summary>
        /// 0 = driving to the scene, 1 = may examine body, 2 = may interview witnesses, 3 = summary
        /// done or running. Fibers advance it as well as Process.
        /// </summary>
        private int       _phase;
        /// <summary>
        /// Stops repeated key presses during phase 1 from starting another RunExamineBody. _phase
        /// stays 1 for about 8.5 s until that fiber sets it to 2.
        /// </summary>
        private bool      _bodyExamined;
        /// <summary>
        /// Set by Process as soon as a talk starts, and again by RunWitnessDialog when it finishes.
        /// A running talk therefore already counts as done for the help text and for the
        /// next-witness search.
        /// </summary>
        private bool[]    _witnessDialogDone;
        private bool      _canEnd;
        private bool      _ended;
        /// <summary>
        /// Start of the 10-second window in which the end-key help text is shown.
        /// </summary>
        private DateTime  _endHintStartW;

        private Ped       _victim;
        private Ped[]     _witnesses;
        private Blip      _victimBlip;
        private Blip      _areaBlip;
        private Blip[]    _witnessBlips;
        /// <summary>
        /// Maps slot 0 to 2 to an index into the current scene's Witnesses array. _witnesses,
        /// _witnessBlips, _witnessDialogDone and _witnessDlgVariant use the same slot index.
        /// </summary>
        private int[]     _selectedWitnesses;
        private int[]     _witnessDlgVariant;  // chosen line index per narrative witness

        /// <summary>
        /// Officer subtitle: blue bold label, white text, shown for ms milliseconds.
        /// </summary>
        private void Off(string t, int ms = 4500)
        {
            Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~" + t, ms);
        }

        /// <summary>
        /// Witness subtitle: green bold label, with a longer default duration than Off.
        /// </summary>
        private void Wit(string t, int ms = 5000)
        {
            Game.DisplaySubtitle("~g~~h~Witness:~h~ ~w~" + t, ms);
        }

        /// <summary>
        /// Checks a ped before use, since the game can remove entities between ticks. The null test
        /// comes first so IsValid is never called on null.
        /// </summary>
        private bool OKW(Ped p) => p != null && p.IsValid() && p.Exists();

        public override bool OnBeforeCalloutDisplayed()
        {
            try
            {
                // Next(3) yields 0, 1 or 2, one per scene.
                _sceneIdx = _rndW.Next(Scenes.Length);
                CalloutPosition = Scenes[_sceneIdx].VictimGround;
                // Returning false here declines the offer before any blip, message or scanner
                // audio is set up.
                if (!ChillConfig.IsInRange(CalloutPosition)) return false;
                // Radius 40 around the ground point, shown only while the callout is being
                // offered.
                ShowCalloutAreaBlipBeforeAccepting(Scenes[_sceneIdx].VictimGround, 40f);
                CalloutMessage  = "Construction Worker Found Dead";
                CalloutAdvisory = "Reports of an unresponsive person near a " + Scenes[_sceneIdx].DispatchNote + ". Respond and investigate.";
                Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_DISTURBANCE_01", Scenes[_sceneIdx].VictimGround);
            }
            catch (Exception ex) { Game.LogTrivial("[WorkerCallout] OnBefore: " + ex.Message); return false; }
            // When nothing failed, the base implementation's result decides whether the callout is
            // shown.
            return base.OnBeforeCalloutDisplayed();
        }

        public override bool OnCalloutAccepted()
        {
            try
            {
                // The base call comes first; the return value is always true, even when setup
                // below throws and is only logged.
                base.OnCalloutAccepted();
                _areaBlip = new Blip(Scenes[_sceneIdx].VictimGround);
                // Each native call has its own try, so a failure setting colour or sprite still
                // lets the red route be enabled.
                try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", (NativeArgument)_areaBlip, (NativeArgument)1); } catch { }
                try { NativeFunction.CallByName<uint>("SET_BLIP_SPRITE", (NativeArgument)_areaBlip, (NativeArgument)1); } catch { }
                _areaBlip.EnableRoute(Color.Red);

                var ws = Scenes[_sceneIdx].Witnesses;
                var pool = new System.Collections.Generic.List<int>();
                for (int i = 0; i < ws.Length; i++) pool.Add(i);
                // Fisher–Yates shuffle of the witness indices. With five witnesses, i runs 4 down
                // to 1 and j is drawn from 0..i. Taking the first three slots then gives three
                // distinct witnesses in random order.
                for (int i = pool.Count - 1; i > 0; i--)
                {
                    int j = _rndW.Next(i + 1); int tmp = pool[i]; pool[i] = pool[j]; pool[j] = tmp;
                }
                // Needs at least three witnesses in the scene, or pool[2] is out of range.
                _selectedWitnesses = new int[] { pool[0], pool[1], pool[2] };
                _witnessDlgVariant = new int[3];
                // Chooses one statement per slot; with two lines per witness, Next(2) gives 0 or
                // 1.
                for (int k = 0; k < 3; k++)
                    _witnessDlgVariant[k] = _rndW.Next(Scenes[_sceneIdx].Witnesses[_selectedWitnesses[k]].Lines.Length);
                // Allocated before SpawnWitnesses, which writes into these arrays by slot.
                _witnesses        = new Ped[3];
                _witnessBlips     = new Blip[3];
                _witnessDialogDone = new bool[3];

                // Runs inline on this call, blocking on model loads. The victim gets its own fiber
                // because SpawnVictim sleeps for about 3.45 s.
                SpawnWitnesses();
                GameFiber.StartNew(SpawnVictim);
            }
            catch (Exception ex) { Game.LogTrivial("[WorkerCallout] OnAccepted: " + ex.Message); }
            return true;
        }

        /// <summary>
        /// Clears vehicles within 12 units of the ground point, spawns a worker at VictimHigh,
        /// ragdolls and kills it so the body falls and lands, then blips it. Process phase 0 waits
        /// for _victim to exist and be dead.
        /// </summary>
        private void SpawnVictim()
        {
            try
            {
                Vector3 scene = Scenes[_sceneIdx].VictimGround;
                try { NativeFunction.CallByName<uint>("CLEAR_AREA_OF_VEHICLES", (NativeArgument)scene.X, (NativeArgument)scene.Y, (NativeArgument)scene.Z, (NativeArgument)12.0f, (NativeArgument)false); } catch { }
                GameFiber.Sleep(300);

                // Tried in order; the first model that is valid and loads is used. If none is,
                // _victim stays null and no victim blip is made.
                string[] models = { "s_m_y_construct_01", "s_m_m_construct_01", "a_m_m_construct_02" };
                foreach (string mdl in models)
                {
                    Model m = new Model(mdl);
                    if (!m.IsValid) continue;
                    m.LoadAndWait();
                    if (!m.IsValid) continue;
                    // Heading 0; the spawn point is the high point, not the ground.
                    _victim = new Ped(m, Scenes[_sceneIdx].VictimHigh, 0f);
                    _victim.BlockPermanentEvents = false;
                    _victim.KeepTasks = false;
                    GameFiber.Sleep(100);
                    // 60000 is passed as both ragdoll time arguments, so the ped stays limp
                    // through the fall.
                    try { NativeFunction.CallByName<bool>("SET_PED_TO_RAGDOLL", (NativeArgument)_victim, (NativeArgument)60000, (NativeArgument)60000, (NativeArgument)0, (NativeArgument)false, (NativeArgument)false, (NativeArgument)false); } catch { }
                    GameFiber.Sleep(50);
                    // Health 0 kills the ped in mid-air, so it lands as a corpse and satisfies the
                    // IsDead check in Process.
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_HEALTH", (NativeArgument)_victim, (NativeArgument)0, (NativeArgument)0); } catch { }
                    // Only one victim is created; the remaining models are skipped.
                    break;
                }
                // About 3 s for the fall before the blip is attached.
                GameFiber.Sleep(3000);
                if (_victim != null && _victim.IsValid())
                {
                    _victimBlip = _victim.AttachBlip();
                    try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", (NativeArgument)_victimBlip, (NativeArgument)1); } catch { }
                    _victimBlip.Scale = 0.8f;
                }
            }
            catch (Exception ex) { Game.LogTrivial("[WorkerCallout] SpawnVictim: " + ex.Message); }
        }

        /// <summary>
        /// Started from Process on its own fiber. It plays the finding, then after about 8.5 s of
        /// sleeps removes the scene blips, reveals the hidden witness blips and routes to slot 0.
        /// _phase becomes 2 last, so interviews cannot start before the blips are shown.
        /// </summary>
        private void RunExamineBody()
        {
            GameFiber.Sleep(500);
            Off("Looks like multiple bones are broken. Cause of death unknown.", 5000);
            GameFiber.Sleep(5500);
            GameFiber.Sleep(1000);
            Game.DisplayNotification("~y~Speak with witnesses in the area to piece together what happened.");
            GameFiber.Sleep(1500);
            // The area blip may already be null, because Process deletes it on the move from phase
            // 0 to 1.
            if (_areaBlip  != null && _areaBlip.IsValid())  { _areaBlip.Delete();  _areaBlip  = null; }
            if (_victimBlip!= null && _victimBlip.IsValid()) { _victimBlip.Delete(); _victimBlip = null; }
            for (int i = 0; i < 3; i++)
                if (_witnessBlips[i] != null && _witnessBlips[i].IsValid())
                {
                    // SpawnWitnesses created these blips with alpha 0; 255 makes them visible.
                    _witnessBlips[i].Alpha = 255f;
                    // Only slot 0 gets a route here; RunWitnessDialog routes to later slots as
                    // talks finish.
                    if (i == 0) _witnessBlips[i].EnableRoute(Color.Green);
                }
            _phase = 2;
        }

        /// <summary>
        /// Called only after _selectedWitnesses, _witnessDlgVariant and the slot arrays are filled.
        /// For each slot it tries the witness's own model and then three generic models, makes an
        /// invincible ped that keeps its tasks, starts its idle animation on a fiber, adds a hidden
        /// blip, and sets up ChillNPCAI with the scene and the chosen statement.
        /// </summary>
        private void SpawnWitnesses()
        {
            for (int wi = 0; wi < 3; wi++)
            {
                WitnessDef def = Scenes[_sceneIdx].Witnesses[_selectedWitnesses[wi]];
                string[] models = { def.PedModel, "a_m_m_tourist_01", "a_m_y_hipster_01", "a_m_m_bevhills_01" };
                foreach (string mdl in models)
                {
                    Model m = new Model(mdl);
                    if (!m.IsValid) continue;
                    m.LoadAndWait();
                    if (!m.IsValid) continue;
                    _witnesses[wi] = new Ped(m, def.Pos, def.Hdg);
                    _witnesses[wi].BlockPermanentEvents = true;
                    _witnesses[wi].KeepTasks = true;
                    // Each protection native has its own try, so one failing does not stop the
                    // blip and AI setup below.
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", (NativeArgument)_witnesses[wi], (NativeArgument)true); } catch { }
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", (NativeArgument)_witnesses[wi], (NativeArgument)false); } catch { }

                    int capturedWi = wi; // captured per iteration — anonymous delegates capture loop variables by reference
                    GameFiber.StartNew(() =>
                    {
                        // Reads the definition through the shared fields by slot, instead of using
                        // the outer def.
                        WitnessDef d = Scenes[_sceneIdx].Witnesses[_selectedWitnesses[capturedWi]];
                        try
                        {
                            NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", (NativeArgument)d.IdleDict);
                            // Polls up to about 150 times at 10 ms (about 1.5 s). The animation
                            // call below runs whether or not the dictionary reported loaded.
                            int t = 0; while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", (NativeArgument)d.IdleDict) && t++ < 150) GameFiber.Sleep(10);
                            // The ped is checked again because this fiber runs after the spawn
                            // loop has moved on.
                            if (_witnesses[capturedWi] != null && _witnesses[capturedWi].IsValid())
                                NativeFunction.CallByName<uint>("TASK_PLAY_ANIM",
                                    (NativeArgument)_witnesses[capturedWi], (NativeArgument)d.IdleDict, (NativeArgument)d.IdleClip,
                                    (NativeArgument)8.0f, (NativeArgument)(-8.0f), (NativeArgument)(-1),
                                    (NativeArgument)d.IdleFlag, (NativeArgument)0f, (NativeArgument)false, (NativeArgument)false, (NativeArgument)false);
                        }
                        catch { }
                    });

                    // Alpha 0 keeps the blip on the ped but invisible until RunExamineBody raises
                    // it.
                    _witnessBlips[wi] = _witnesses[wi].AttachBlip();
                    _witnessBlips[wi].Color  = Color.Green;
                    _witnessBlips[wi].Scale  = 0.75f;
                    _witnessBlips[wi].Alpha  = 0f;
                    ChillNPCAI.Detail("FATAL WORKPLACE ACCIDENT. A construction worker has fallen to their death from height. The cause is unknown – possible equipment failure or safety breach. Police are on scene interviewing witnesses. Witnesses should answer questions honestly but may only know part of what happened.");
                    // Embeds the same line RunWitnessDialog will show as a subtitle, so the
                    // AI-driven answers and the scripted statement match.
                    ChillNPCAI.Scenario(_witnesses[wi], "ROLE: You are a witness to or bystander near a fatal workplace accident. A construction worker fell to their death from height at this location. Your role at this scene: " + def.Role + ". What you actually saw or heard: " + def.Lines[_witnessDlgVariant[wi]] + " A police officer is questioning you. Answer honestly based only on what you witnessed. Do not make up details you did not see. Do not discuss anything unrelated to this accident.");
                    ChillNPCAI.Mood(_witnesses[wi], "Remorseful");
                    // Stops after the first model that works. If none do, the slot's ped and blip
                    // stay null and Process skips that slot.
                    break;
                }
            }
        }

        /// <summary>
        /// Runs on its own fiber, started by Process with the slot already marked done. It turns
        /// the witness to face the player, plays a talking gesture on a further fiber while the
        /// subtitles run (about 16.8 s in all), then removes the blip and routes to the next slot.
        /// When no slot is left and the phase is still 2, it runs the summary.
        /// </summary>
        private void RunWitnessDialog(int wi)
        {
            WitnessDef def = Scenes[_sceneIdx].Witnesses[_selectedWitnesses[wi]];
            Ped p = _witnesses[wi];

            if (OKW(p))
            {
                // Clearing tasks stops the looping idle animation so the turn and the gesture can
                // play.
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", (NativeArgument)p); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", (NativeArgument)p, (NativeArgument)Game.LocalPlayer.Character, (NativeArgument)1500); } catch { }
            }
            // Gives the 1500 ms turn time to finish before the gesture starts.
            GameFiber.Sleep(1800);

            GameFiber.StartNew(() =>
            {
                try
                {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", (NativeArgument)def.TalkDict);
                    // Waits up to about 1 s for the dictionary; the gesture is attempted
                    // afterwards either way.
                    int t = 0; while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", (NativeArgument)def.TalkDict) && t++ < 100) GameFiber.Sleep(10);
                    // Uses p as captured before the sleep and is not rechecked; the surrounding
                    // try absorbs a failure.
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM",
                        (NativeArgument)p, (NativeArgument)def.TalkDict, (NativeArgument)def.TalkClip,
                        (NativeArgument)8.0f, (NativeArgument)(-8.0f), (NativeArgument)(-1),
                        (NativeArgument)48, (NativeArgument)0f, (NativeArgument)false, (NativeArgument)false, (NativeArgument)false);
                }
                catch { }
            });

            Off("Excuse me – did you see what happened to the worker over there?");
            GameFiber.Sleep(5000);
            // Same index as the ChillNPCAI scenario, so the subtitle repeats what the AI was told
            // the witness saw.
            Wit(def.Lines[_witnessDlgVariant[wi]]);
            GameFiber.Sleep(6500);
            Off("Thank you for your time.");
            GameFiber.Sleep(3500);

            // The blip is nulled after deletion so End and later searches skip it.
            if (_witnessBlips[wi] != null && _witnessBlips[wi].IsValid()) { _witnessBlips[wi].Delete(); _witnessBlips[wi] = null; }
            _witnessDialogDone[wi] = true;
            int next = -1;
            // Finds the lowest slot not yet marked. Slots whose talk is still running are already
            // marked, so they are passed over.
            for (int i = 0; i < 3; i++) if (!_witnessDialogDone[i]) { next = i; break; }
            // A slot whose ped failed to spawn has no blip, so no route is set for it.
            if (next >= 0 && _witnessBlips[next] != null && _witnessBlips[next].IsValid())
                _witnessBlips[next].EnableRoute(Color.Green);
            // With overlapping talks, the first one to finish after all three have started
            // triggers the summary, even if the others are still speaking.
            if (next < 0 && _phase == 2) // once, though the talks overlap
            { _phase = 3; RunSummary(); }
        }

        /// <summary>
        /// Runs on the fiber of the last witness dialog. Scenes 0 and 1 give the billboard sentence
        /// and scene 2 the high-rise one. After 2 s it opens the end window.
        /// </summary>
        private void RunSummary()
        {
            GameFiber.Sleep(1000);
            string cause = Scenes[_sceneIdx].DispatchNote.Contains("billboard") ? "Fatal fall from a roadside billboard." : "Fatal fall from a high-rise construction site.";
            Game.DisplayNotification("~b~~h~Investigation Summary~h~~w~\nVictim: Construction worker. " + cause +
                "\nEvidence points to ~y~equipment failure~w~ – possible harness/line snap." +
                "\nWitnesses report workers appeared rushed. ~r~Detectives will follow up~w~ on site safety.");
            GameFiber.Sleep(2000);
            ShowEndHint();
        }

        /// <summary>
        /// Allows ending and starts the 10-second help window. _phase is already 3 when called from
        /// RunSummary, so that assignment changes nothing.
        /// </summary>
        private void ShowEndHint()
        {
            _canEnd = true;
            _endHintStartW = DateTime.Now;
            _phase = 3;
        }

        /// <summary>
        /// Called every tick. Each phase branch reads the player's distance and key state; slow
        /// work is handed to fibers so this method never sleeps.
        /// </summary>
        public override void Process()
        {
            base.Process();
            // After End has been requested, no branch runs again.
            if (_ended) return;

            Ped p = Game.LocalPlayer.Character;
            Vector3 scene = Scenes[_sceneIdx].VictimGround;
            // Measures to the body while it exists, otherwise to the ground point. Early in the
            // fall this compares against the high body position.
            float d = OKW(_victim) ? Vector3.Distance(p.Position, _victim.Position) : Vector3.Distance(p.Position, scene);

            if (_phase == 0)
            {
                // The victim fiber must have spawned and killed the ped before phase 1 can begin;
                // distance alone is not enough.
                if (_victim != null && _victim.IsDead && d < 20f)
                {
                    if (_areaBlip != null && _areaBlip.IsValid()) { _areaBlip.Delete(); _areaBlip = null; }
                    _phase = 1;
                }
            }
            else if (_phase == 1 && !_bodyExamined)
            {
                // Help text appears within 10 units, and the key is accepted only within the same
                // distance.
                if (d < 10f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to examine the victim.");
                if (Game.IsKeyDown(ChillConfig.InteractKey) && d < 10f)
                {
                    // Set before the fiber starts, so the next tick's key check cannot start a
                    // second one.
                    _bodyExamined = true;
                    GameFiber.StartNew(new ThreadStart(RunExamineBody));
                }
            }
            else if (_phase == 2)
            {
                // Help shows within 15 units, but talking needs 5. When several witnesses are in
                // range, each help call replaces the previous one that tick.
                for (int wi = 0; wi < 3; wi++)
                {
                    if (_witnessDialogDone[wi] || !OKW(_witnesses[wi])) continue;
                    float wd = Vector3.Distance(p.Position, _witnesses[wi].Position);
                    if (wd < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to speak with the " + Scenes[_sceneIdx].Witnesses[_selectedWitnesses[wi]].Role + ".");
                    // The slot is marked before the fiber starts, and the return ends this tick.
                    // One key press therefore starts at most one talk, and the same witness is
                    // never started twice.
                    if (Game.IsKeyDown(ChillConfig.InteractKey) && wd < 5f)
                    { int captured = wi; _witnessDialogDone[wi] = true; GameFiber.StartNew(() => { RunWitnessDialog(captured); }); return; }
                }
            }
            else if (_canEnd)
            {
                // The help text shows only for the first 10 seconds after ShowEndHint; the end key
                // works at any time after that.
                if ((DateTime.Now - _endHintStartW).TotalSeconds < 10)
                    Game.DisplayHelp("Press ~b~" + ChillConfig.EKS + "~w~ to finish the callout.");

                // Reached only once _canEnd is set, which happens at the end of RunSummary.
                if (Game.IsKeyDown(ChillConfig.EndKey))
                {
                    // Set before End so the early return at the top stops any further handling on
                    // later ticks.
                    _ended = true;
                    End();
                }
            }
        }

        /// <summary>
        /// Called from Process or by LSPDFR at any point, so any field may still be null. All
        /// cleanup sits inside one outer try, and base.End runs afterwards even if cleanup throws.
        /// </summary>
        public override void End()
        {
            try
            {
                // A snapshot of the two single blips. They are deleted but the fields are not
                // cleared; IsValid guards any later use.
                Blip[] allBlips = { _victimBlip, _areaBlip };
                foreach (Blip b in allBlips)
                    if (b != null && b.IsValid()) b.Delete();
                // Null when the callout ends before it was accepted, since the arrays are created
                // only in OnCalloutAccepted.
                if (_witnessBlips != null)
                    foreach (Blip b in _witnessBlips)
                        if (b != null && b.IsValid()) b.Delete();

                // Dismiss hands the peds back to the game instead of deleting them, each call
                // guarded on its own so one failure does not skip the rest.
                if (OKW(_victim)) { try { _victim.Dismiss(); } catch { } }
                if (_witnesses != null)
                    foreach (Ped p in _witnesses) if (OKW(p)) { try { p.Dismiss(); } catch { } };
            }
            catch { }
            base.End();
            Game.LogTrivial("[WorkerCallout] Cleanup done.");
        }
    }
}
