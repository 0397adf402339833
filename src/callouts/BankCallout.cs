/*
 * Runs a bank-disturbance callout with a customer and an employee ped. OnBeforeCalloutDisplayed
 * randomly picks a bank spot, what the employee wants done and how the customer will react, and
 * acceptance spawns both peds there. Process is polled every tick and works as a three-phase state
 * machine: first the employee dialogue, then the customer dialogue, then an end prompt. Each
 * dialogue runs on its own fiber and reports back through the shared flags _empDone, _custDone,
 * _dlgRunning and _canEnd. When reaction 3 is rolled, the customer attacks instead, and a watcher
 * fiber enables the end prompt once that ped dies, disappears or is arrested.
 */
using System;
using System.Drawing;
using LSPD_First_Response.Mod.Callouts;
using Rage;
using Rage.Native;

namespace belteMex
{
    [CalloutInfo("Bank Needs Assistance", CalloutProbability.Medium)]
    public class BankCallout : Callout
    {
        private Vector3 _custSpawnPos, _empSpawnPos;
        private float   _custSpawnHdg, _empSpawnHdg;

        /// <summary>
        /// Drawn once in OnBeforeCalloutDisplayed with Next(3). RunEmpDialog uses it to pick the
        /// employee's final line, and RunCustDialog uses it to pick the notification text.
        /// </summary>
        private int  _empOutcome;   // 0=trespass 1=escort 2=arrest
        /// <summary>
        /// Drawn with Next(4). Values 0 to 2 keep the customer invulnerable and lead to
        /// RunCustomerExit at the end, while 3 makes the customer attack.
        /// </summary>
        private int  _custReaction; // 0=angry 1=emotional 2=refuses 3=attacks
        /// <summary>
        /// Set in order by the dialogue fibers: _empDone first, then _custDone. Process reads them
        /// together with _dlgRunning to decide which prompt is active.
        /// </summary>
        private bool _empDone   = false;
        private bool _custDone  = false;
        /// <summary>
        /// Process sets this to true before starting a dialogue fiber, and the fiber clears it as
        /// its last step. While it is true, neither interaction branch in Process can start another
        /// dialogue.
        /// </summary>
        private bool _dlgRunning = false;
        /// <summary>
        /// Set only by ShowEndHintB. It unlocks the third branch of Process, where the end key is
        /// honoured.
        /// </summary>
        private bool _canEnd    = false;
        /// <summary>
        /// Once true, Process returns right after base.Process, and the attack watcher loop stops
        /// polling.
        /// </summary>
        private bool _ended     = false;
        /// <summary>
        /// Holds the moment ending became possible, so the end help text is shown for only 10
        /// seconds. The key keeps working after that.
        /// </summary>
        private DateTime _endHintB = DateTime.MinValue;

        private Ped  _cust, _emp;
        private Blip _sceneBlip;
        private Blip _custBlip;

        // customer position, customer heading, employee position, employee heading
        private static readonly (Vector3, float, Vector3, float)[] BankSpots = {
            (new Vector3( 148.58f, -1040.30f, 29.37f), 171.21f,  new Vector3( 148.02f, -1041.72f, 29.36f),    3.58f),
            (new Vector3( 1176.41f, 2706.80f, 38.09f),   2.544f, new Vector3( 1176.25f, 2708.45f, 38.08f),  186.7719f),
            (new Vector3(-2962.54f,   483.10f, 15.70f), 284.38f, new Vector3(-2961.176f, 482.9344f, 15.68f), 102.02f),
            (new Vector3(-1212.755f,-330.62f, 37.78f), 211.681f, new Vector3(-1211.91f, -332.13f, 37.78f),   41.5393f)
        };
        /// <summary>
        /// Shared by every instance and seeded from the tick count combined with a fixed constant,
        /// so the seed differs between runs.
        /// </summary>
        private static readonly Random _rndBnk = new Random(Environment.TickCount ^ 20268);

        /// <summary>
        /// Each helper prefixes a coloured speaker label to a subtitle. The ms value only sets how
        /// long the subtitle stays on screen, so the calling dialogue must still sleep on its own
        /// to pace the conversation.
        /// </summary>
        private void Off(string t, int ms = 4500) => Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~" + t, ms);
        private void Emp(string t, int ms = 5000) => Game.DisplaySubtitle("~g~~h~Bank Employee:~h~ ~w~" + t, ms);
        private void Cust(string t, int ms = 5000) => Game.DisplaySubtitle("~r~~h~Customer:~h~ ~w~"     + t, ms);

        /// <summary>
        /// Guard used before acting on a ped that may be null or already deleted from the world.
        /// </summary>
        private bool OKBnk(Ped p) => p != null && p.IsValid() && p.Exists();

        /// <summary>
        /// Starts an animation without blocking the caller, by loading the dictionary and starting
        /// the task on a new fiber. Any exception is swallowed, so a bad dictionary or clip name
        /// just results in no animation.
        /// </summary>
        private void PlayBnk(Ped p, string dict, string clip, int flag = 1, int dur = -1)
        {
            if (!OKBnk(p)) return;
            GameFiber.StartNew(delegate
            {
                try
                {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", dict);
                    // The t++ < 120 condition allows at most 120 sleeps of 10 ms, roughly 1.2 s.
                    // After that the animation is requested even if the dictionary never reported
                    // loaded.
                    int t = 0;
                    while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", dict) && t++ < 120)
                        GameFiber.Sleep(10);
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM",
                        p, dict, clip, 8.0f, -8.0f, dur, flag, 0.0f, false, false, false);
                }
                catch { }
            });
        }

        /// <summary>
        /// Blocking version that runs on the caller's fiber. It plays the clip for waitMs and then
        /// sleeps waitMs + 300, so a following call starts after this one finishes. For example,
        /// 2500 ms gives a 2800 ms pause. The caller must be a fiber that is allowed to sleep.
        /// </summary>
        private void PlayBnkSync(Ped p, string dict, string clip, int flag = 0, int waitMs = 3000)
        {
            if (!OKBnk(p)) return;
            try
            {
                NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", dict);
                int t = 0;
                while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", dict) && t++ < 120)
                    GameFiber.Sleep(10);
                NativeFunction.CallByName<uint>("TASK_PLAY_ANIM",
                    p, dict, clip, 8.0f, -8.0f, waitMs, flag, 0.0f, false, false, false);
                GameFiber.Sleep(waitMs + 300);
            }
            catch { }
        }

        public BankCallout() { }

        /// <summary>
        /// Rolls the whole scenario before the callout is offered, drawing the employee outcome,
        /// the customer reaction and the spot index in that fixed order. It returns false, so the
        /// callout is not offered, when ChillConfig.IsInRange rejects the position or when any step
        /// throws.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            try
            {
                _empOutcome   = _rndBnk.Next(3);
                _custReaction = _rndBnk.Next(4);
                // Next(BankSpots.Length) yields an index from 0 to 3. Each tuple supplies a
                // matched customer and employee placement.
                var (custPos, custHdg, empPos, empHdg) = BankSpots[_rndBnk.Next(BankSpots.Length)];
                _custSpawnPos = custPos; _custSpawnHdg = custHdg;
                _empSpawnPos  = empPos;  _empSpawnHdg  = empHdg;
                // Must be assigned before the range check, because that check reads
                // CalloutPosition.
                CalloutPosition = _custSpawnPos;
                if (!ChillConfig.IsInRange(CalloutPosition)) return false;
                ShowCalloutAreaBlipBeforeAccepting(_custSpawnPos, 30f);
                CalloutMessage  = "Bank Needs Assistance";
                CalloutAdvisory = "Reports of a disturbance inside a bank. A customer is causing a scene.";
                LSPD_First_Response.Mod.API.Functions.PlayScannerAudioUsingPosition(
                    "ATTENTION_CITIZEN_01 ASSISTANCE_REQUEST", _custSpawnPos);
            }
            catch (Exception e)
            {
                Game.LogTrivial("[BankCallout] OnBefore: " + e.Message);
                return false;
            }
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Creates the route blip and spawns the scene, and returns true even if setup throws. In
        /// that case any missing ped makes Process fall back to a distance of 999, so the prompts
        /// for that ped never appear.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            try
            {
                base.OnCalloutAccepted();
                _sceneBlip = new Blip(_custSpawnPos);
                // Wrapped on its own so a failure to set the colour still lets the route and the
                // spawning go ahead.
                try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", _sceneBlip, 3); } catch { }
                _sceneBlip.EnableRoute(Color.Blue);
                SpawnScene();
            }
            catch (Exception e)
            {
                Game.LogTrivial("[BankCallout] OnAccepted: " + e.Message);
            }
            return true;
        }

        /// <summary>
        /// For each role, tries the candidate models in order and uses the first one that loads.
        /// The break means at most one ped is created per role, and if no model is valid the field
        /// stays null.
        /// </summary>
        private void SpawnScene()
        {
            string[] custModels = { "a_m_m_business_01", "a_m_y_business_02", "a_m_m_bevhills_01" };
            foreach (var mName in custModels)
            {
                Model m = new Model(mName);
                // Validity is checked both before and after LoadAndWait, and a model that still
                // fails is skipped in favour of the next candidate.
                if (!m.IsValid) continue;
                m.LoadAndWait();
                if (!m.IsValid) continue;

                _cust = new Ped(m, _custSpawnPos, _custSpawnHdg);
                _cust.BlockPermanentEvents = true;
                _cust.KeepTasks = true;
                // realistic bank dispute context
                ChillNPCAI.Detail(
                    "BANK DISPUTE. A customer transferred money to a bank account two weeks ago. " +
                    "The bank claims they have no record of receiving it. The customer does not accept " +
                    "this and believes the bank made an error or is lying. The customer has been arguing " +
                    "loudly with staff for 20+ minutes. Police have been called. The customer and employee " +
                    "are NOT friends – this is a hostile customer-business dispute.");

                // roleplay for angry customer
                ChillNPCAI.Scenario(_cust,
                    "ROLE: You are a very angry bank customer. You transferred $3,000 two weeks ago " +
                    "and the bank says they never received it. That money has vanished from your account. " +
                    "You believe the bank made a serious error or is covering something up. " +
                    "You have been arguing with bank staff for 20 minutes and are getting nowhere. " +
                    "A police officer has now arrived. You want justice and your money back. " +
                    "You are ANGRY and FRUSTRATED. Do not calm down easily. " +
                    "Do not call bank staff your friends. " +
                    "If asked to leave: react based on your character – you may refuse or reluctantly comply.");
                // Customers with reactions 0 to 2 cannot be hurt during the dispute. Reaction 3 is
                // left damageable because that customer will fight, and RunAttackOutcome clears
                // these settings again in any case.
                if (_custReaction < 3)
                {
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", _cust, true); }    catch { }
                    try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", _cust, false); } catch { }
                }

                PlayBnk(_cust, "anim@amb@casino@brawl@fights@argue@", "arguement_loop_mp_m_brawler_01");
                // This yellow blip stays on the customer until End, even after the scene blip has
                // been removed.
                _custBlip = _cust.AttachBlip();
                _custBlip.Color = Color.Yellow; _custBlip.Scale = 0.8f;
                break;
            }

            string[] empModels = { "s_f_y_bank_01", "a_f_y_business_02", "a_f_m_business_02" };
            foreach (var mName in empModels)
            {
                Model m = new Model(mName);
                if (!m.IsValid) continue;
                m.LoadAndWait();
                if (!m.IsValid) continue;

                _emp = new Ped(m, _empSpawnPos, _empSpawnHdg);
                _emp.BlockPermanentEvents = true;
                _emp.KeepTasks = true;
                // The employee is made invulnerable regardless of which outcome was drawn.
                try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", _emp, true); }    catch { }
                try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", _emp, false); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE", _emp, "WORLD_HUMAN_CLIPBOARD", 0, true); } catch { }
                // employee roleplay
                ChillNPCAI.Scenario(_emp,
                    "ROLE: You are a bank employee (teller or manager). A customer has been verbally " +
                    "aggressive toward you and your colleagues for 20+ minutes over a disputed transfer. " +
                    "You have explained multiple times that the transaction was declined at source and " +
                    "never reached your bank, but the customer refuses to accept this. " +
                    "You called police because the situation escalated. " +
                    "You are STRESSED but professional. Cooperate fully with the police officer. " +
                    "The customer is NOT your friend – they are a hostile member of the public causing a scene. " +
                    "Be clear about what happened and what you need the officer to do.");
                ChillNPCAI.Mood(_emp, "Nervous");
                break;
            }
        }

        private void RunEmpDialog()
        {
            if (OKBnk(_emp))
            {
                // Clears the clipboard scenario first, so the turn-to-face task is not blocked by
                // it.
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _emp); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _emp, Game.LocalPlayer.Character, 1500); } catch { }
            }
            GameFiber.Sleep(1800);
            Off("What's going on here?");
            GameFiber.Sleep(4500);
            Emp("Thank goodness. This gentleman has been causing a scene for the last twenty minutes.");
            GameFiber.Sleep(6000);
            Off("What's the dispute about?");
            GameFiber.Sleep(4000);
            Emp("He claims he transferred money to us that was never credited. We have no record of any such transaction – it was declined at source.", 7000);
            GameFiber.Sleep(7500);
            Off("Has he made any threats?");
            GameFiber.Sleep(4000);
            Emp("Shouting, swearing at my colleagues. We've asked him to leave multiple times.");
            GameFiber.Sleep(6000);
            // Has no default case, since _empOutcome only ever holds 0 to 2.
            switch (_empOutcome)
            {
                case 0:
                    Emp("I want him issued a formal trespass warning. He is no longer welcome at this branch.", 6000);
                    GameFiber.Sleep(6500); break;
                case 1:
                    Emp("I just need him out of here, Officer. Please make sure he leaves.", 5500);
                    GameFiber.Sleep(6000); break;
                case 2:
                    Emp("He threatened one of my junior staff earlier. I want him arrested for harassment.", 6000);
                    GameFiber.Sleep(6500); break;
            }
            _empDone = true; _dlgRunning = false;
        }

        /// <summary>
        /// Mirrors RunEmpDialog for the customer. Reactions 0 to 2 end with the employee's request
        /// as a notification and the end prompt unlocked. Reaction 3 returns early without either,
        /// and leaves enabling the end prompt to the watcher inside RunAttackOutcome.
        /// </summary>
        private void RunCustDialog()
        {
            if (OKBnk(_cust))
            {
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _cust); } catch { }
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _cust, Game.LocalPlayer.Character, 1500); } catch { }
            }
            GameFiber.Sleep(1800);
            // Non-blocking, so the monologue animation plays while the subtitles run.
            PlayBnk(_cust,
                "special_ped@pamela@monologue_12@monologue_12d",
                "pamela_ig_1_p12_nowonderthisplaceis_3");
            Off("Sir, I need to speak with you.");
            GameFiber.Sleep(4500);
            Cust("About time! Maybe you can get some answers out of these people!");
            GameFiber.Sleep(6000);
            Off("Tell me what happened from your side.");
            GameFiber.Sleep(4000);
            Cust("I wired three thousand dollars two weeks ago. They say they have no record. The money left my account – so where did it go?!", 7500);
            GameFiber.Sleep(8000);
            Off("I understand you're frustrated. But you need to stay calm.");
            GameFiber.Sleep(5000);
            switch (_custReaction)
            {
                case 0:
                    Cust("Calm down?! They stole my money and you're telling me to calm down?!", 5500);
                    GameFiber.Sleep(6000); break;
                case 1:
                    Cust("I know it's not your fault, Officer. I've just been fighting this for weeks.", 6000);
                    GameFiber.Sleep(6500); break;
                case 2:
                    Cust("I am not leaving this building until someone tells me where my money went.", 5500);
                    GameFiber.Sleep(6000); break;
                case 3:
                    Cust("You're all the same! Get out of my way!", 4000);
                    GameFiber.Sleep(4500);
                    GameFiber.StartNew(RunAttackOutcome);  // _ended stays false; Process loop handles End()
                    // Both flags are set so Process leaves the interaction branches. _canEnd is
                    // still false at this point, so no branch is active until the watcher calls
                    // ShowEndHintB.
                    _custDone = true; _dlgRunning = false;
                    return;
            }

            // Maps 0 to the trespass text and 1 to the escort text, and any other value, meaning
            // 2, to the arrest text.
            string reqMsg = _empOutcome == 0
                ? "The employee is requesting a ~y~trespass warning~w~."
                : _empOutcome == 1
                    ? "The employee wants the customer ~y~escorted out~w~."
                    : "The employee is requesting ~r~arrest~w~ for harassment.";
            Game.DisplayNotification(reqMsg + " ~w~Your call, Officer.");

            // The scene blip may already have been deleted when the employee talk started, and the
            // null check covers that case.
            if (_sceneBlip != null && _sceneBlip.IsValid()) { _sceneBlip.Delete(); _sceneBlip = null; }
            _custDone = true; _dlgRunning = false;
            ShowEndHintB();
        }

        /// <summary>
        /// Waits 500 ms, then turns the customer hostile. It removes invulnerability and event
        /// blocking so the ped can both fight and be harmed, and clears its tasks before the combat
        /// task is given so that task takes effect.
        /// </summary>
        private void RunAttackOutcome()
        {
            GameFiber.Sleep(500);
            if (OKBnk(_cust))
            {
                try { NativeFunction.CallByName<uint>("SET_ENTITY_INVINCIBLE", _cust, false); }   catch { }
                try { NativeFunction.CallByName<uint>("SET_ENTITY_CAN_BE_DAMAGED", _cust, true); } catch { }
                _cust.BlockPermanentEvents = false;
                _cust.KeepTasks = false;
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _cust); } catch { }
                GameFiber.Sleep(300);
                try { NativeFunction.CallByName<uint>("TASK_COMBAT_PED", _cust, Game.LocalPlayer.Character, 0, 16); } catch { }
            }
            Game.DisplayNotification("~r~~h~WARNING:~h~~w~ Customer is becoming violent!");
            // Watcher that polls every 1.5 s until _ended becomes true. It calls ShowEndHintB once
            // when the customer is gone, dead or arrested, and then exits.
            GameFiber.StartNew(delegate
            {
                while (!_ended)
                {
                    GameFiber.Sleep(1500);
                    if (!OKBnk(_cust) || _cust.IsDead) { ShowEndHintB(); return; }
                    // The arrest check sits in its own try block, so a throw from the API just
                    // lets the loop keep polling.
                    try { if (LSPD_First_Response.Mod.API.Functions.IsPedArrested(_cust)) { ShowEndHintB(); return; } } catch { }
                }
            });
        }

        /// <summary>
        /// Runs only on the end fiber started by Process, and only for reactions 0 to 2, which is
        /// why the switch has no case 3. Each reaction gets its own farewell, and the ped is then
        /// released to wander.
        /// </summary>
        private void RunCustomerExit()
        {
            if (!OKBnk(_cust))
                return;

            try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _cust); } catch { }
            try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _cust, Game.LocalPlayer.Character, 1000); } catch { }
            GameFiber.Sleep(1200);

            // Muttering react based on character
            switch (_custReaction)
            {
                case 0: // Angry
                    Cust("This isn't over. You'll be hearing from my lawyer.", 5000);
                    GameFiber.Sleep(1500);
                    // misscommon@response bring_it_on + optional middle finger
                    PlayBnkSync(_cust, "misscommon@response", "bring_it_on", 0, 2500);
                    // Gives a 50% chance of an extra gesture after the bring_it_on animation.
                    if (_rndBnk.Next(2) == 0)
                        PlayBnkSync(_cust, "anim@mp_player_intcelebrationfemale@finger", "finger", 0, 2000);
                    break;
                case 1: // Emotional
                    Cust("Fine. I'll deal with this through the proper channels.", 4500);
                    GameFiber.Sleep(5000);
                    break;
                case 2: // Refuses
                    Cust("...Fine. But this is completely wrong.", 4000);
                    GameFiber.Sleep(4500);
                    PlayBnkSync(_cust, "misscommon@response", "bring_it_on", 0, 2500);
                    if (_rndBnk.Next(2) == 0)
                        PlayBnkSync(_cust, "anim@mp_player_intcelebrationfemale@finger", "finger", 0, 2000);
                    break;
            }

            // Walk away
            if (OKBnk(_cust))
            {
                _cust.BlockPermanentEvents = false;
                _cust.KeepTasks = false;
                try { NativeFunction.CallByName<uint>("TASK_WANDER_STANDARD", _cust, 0.0f, 0); } catch { }
            }
        }

        /// <summary>
        /// Records the current time as well, so Process can limit the end help text to the
        /// following 10 seconds.
        /// </summary>
        private void ShowEndHintB() { _canEnd = true; _endHintB = DateTime.Now; }

        /// <summary>
        /// Called every tick. Distances fall back to 999 when a ped is missing, which keeps both
        /// the 15 m help prompt and the 5 m key range out of reach.
        /// </summary>
        public override void Process()
        {
            base.Process();
            if (_ended) return;
            Ped p = Game.LocalPlayer.Character;
            float dEmp  = OKBnk(_emp)  ? Vector3.Distance(p.Position, _emp.Position)  : 999f;
            float dCust = OKBnk(_cust) ? Vector3.Distance(p.Position, _cust.Position) : 999f;

            if (!_empDone && !_dlgRunning)
            {
                if (dEmp < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to speak with the bank employee.");
                // IsKeyDown can stay true across several ticks. Setting _dlgRunning before
                // starting the fiber makes this branch fail on the next tick, so the dialogue
                // starts only once.
                if (Game.IsKeyDown(ChillConfig.InteractKey) && dEmp < 5f)
                {
                    _dlgRunning = true;
                    if (_sceneBlip != null && _sceneBlip.IsValid()) { _sceneBlip.Delete(); _sceneBlip = null; }
                    GameFiber.StartNew(RunEmpDialog);
                }
            }
            else if (_empDone && !_custDone && !_dlgRunning)
            {
                if (dCust < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to speak with the customer.");
                if (Game.IsKeyDown(ChillConfig.InteractKey) && dCust < 5f)
                {
                    _dlgRunning = true;
                    GameFiber.StartNew(RunCustDialog);
                }
            }
            else if (_canEnd)
            {
                // Before any ending, _endHintB is MinValue, but this branch is reached only after
                // ShowEndHintB has stamped a real time.
                if ((DateTime.Now - _endHintB).TotalSeconds < 10.0) Game.DisplayHelp("Press ~b~" + ChillConfig.EKS + "~w~ to finish the callout.");
                if (Game.IsKeyDown(ChillConfig.EndKey))
                {
                    // Set before the exit fiber starts, so Process returns early during the 9 s
                    // wait and the end key cannot fire twice.
                    _ended = true;
                    // Customer reacts before the callout ends
                    if (_custReaction != 3 && OKBnk(_cust))
                        GameFiber.StartNew(delegate
                        {
                            // The customer plays its exit reaction and starts walking away, and
                            // the 9000 ms sleep gives the player time to watch before End runs.
                            RunCustomerExit();
                            GameFiber.Sleep(9000);
                            End();
                        });
                    else
                        End();
                }
            }
        }

        /// <summary>
        /// Can be reached directly from Process or from the exit fiber. Setting _ended first stops
        /// the attack watcher loop. Only peds that are still valid and alive are dismissed, and the
        /// outer try ensures base.End still runs if cleanup throws.
        /// </summary>
        public override void End()
        {
            _ended = true;
            try {
                if (_sceneBlip != null && _sceneBlip.IsValid()) _sceneBlip.Delete();
                if (_custBlip  != null && _custBlip.IsValid())  _custBlip.Delete();
                if (OKBnk(_cust)  && !_cust.IsDead)  { try { _cust.Dismiss(); }  catch { } }
                if (OKBnk(_emp)   && !_emp.IsDead)   { try { _emp.Dismiss(); }   catch { } }
            } catch { }
            base.End();
            Game.LogTrivial("[BankCallout] Cleanup done.");
        }
    }
}
