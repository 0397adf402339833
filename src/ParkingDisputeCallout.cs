/*
 * Runs an LSPD First Response callout in which two civilians argue over a parking space at one of
 * a fixed table of locations. OnBeforeCalloutDisplayed picks a random ParkSpot. OnCalloutAccepted
 * rolls escalation and outcome, builds the scene with SpawnScene, and starts a background fiber
 * for idle animations and, on open spots, a looping argument. Process runs every tick and drives a
 * two-stage conversation: the player first talks to the complainant, then to the other driver, and
 * SpotType decides which scripted dialog runs on its own fiber at each stage. Shared bool flags
 * hand control back and forth between those fibers and Process, and End deletes the blips and
 * dismisses the peds and vehicles.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using Rage;
using Rage.Native;
using LSPD_First_Response.Mod.API;
using LSPD_First_Response.Mod.Callouts;

namespace belteMex
{
    /// <summary>
    /// Registers the class with LSPDFR as the "Parking Dispute" callout at medium probability.
    /// </summary>
    [CalloutInfo("Parking Dispute", CalloutProbability.Medium)]
    public class ParkingDisputeCallout : Callout
    {
        /// <summary>
        /// Scene table; one entry is picked at random for each callout. SpotType defaults to 0 when
        /// omitted and ContextTag to null, which matches neither "beach" nor "bank" and so selects
        /// the generic wording. Entries with SpotType 2 give VehAPos and VehBPos the same value,
        /// which makes SpawnScene create only one car. VehCPos left unset stays Vector3.Zero, which
        /// means no third car.
        /// </summary>
        private static readonly ParkSpot[] Spots = new ParkSpot[]
        {
            new ParkSpot
            {
                // Center is where the callout and its 30-unit area blip are placed. On types 0 and
                // 1 the A slots are the parked offender and their car, and the B slots are the
                // complainant and their car. On type 2, PedA is the complainant and PedB owns the
                // single car at VehAPos. Headings are in degrees.
                Center = new Vector3(43.3813f, -1308.968f, 28.6404f),
                VehAPos = new Vector3(44.9189f, -1312.47f, 28.6496f), VehAHdg = 181.164f,
                VehBPos = new Vector3(41.8437f, -1305.466f, 28.6312f), VehBHdg = 228.4608f,
                PedAPos = new Vector3(43.8426f, -1310.0186f, 28.6496f), PedAHdg = 336.2955f,
                PedBPos = new Vector3(42.92f, -1307.9174f, 28.6312f), PedBHdg = 156.2955f
            },
            new ParkSpot
            {
                Center = new Vector3(-973.4396f, -277.2555f, 37.6147f),
                VehAPos = new Vector3(-972.8313f, -273.6111f, 37.6466f), VehAHdg = 29.8146f,
                VehBPos = new Vector3(-974.0479f, -280.8999f, 37.5828f), VehBHdg = 322.9518f,
                PedAPos = new Vector3(-973.2571f, -276.1622f, 37.6466f), PedAHdg = 189.4761f,
                PedBPos = new Vector3(-973.6221f, -278.3488f, 37.5828f), PedBHdg = 9.4761f
            },
            new ParkSpot
            {
                Center = new Vector3(-1685.5485f, 44.4994f, 63.5414f),
                VehAPos = new Vector3(-1682.537f, 46.6989f, 63.3427f), VehAHdg = 342.2147f,
                VehBPos = new Vector3(-1688.56f, 42.3f, 63.74f), VehBHdg = 248.5388f,
                PedAPos = new Vector3(-1684.6451f, 45.1593f, 63.4818f), PedAHdg = 233.8575f,
                PedBPos = new Vector3(-1686.4519f, 43.8396f, 63.6009f), PedBHdg = 53.8575f
            },
            new ParkSpot
            {
                Center = new Vector3(-1640.918f, -235.1419f, 54.189f),
                VehAPos = new Vector3(-1644.556f, -236.0037f, 54.31f), VehAHdg = 69.7284f,
                VehBPos = new Vector3(-1637.28f, -234.28f, 54.068f), VehBHdg = 140.4323f,
                PedAPos = new Vector3(-1642.0094f, -235.4004f, 54.2253f), PedAHdg = 76.6722f,
                PedBPos = new Vector3(-1639.8267f, -234.8833f, 54.1527f), PedBHdg = 256.6722f
            },
            new ParkSpot
            {
                Center = new Vector3(-1528.0425f, -430.35f, 34.95f),
                VehAPos = new Vector3(-1528.305f, -427.25f, 34.95f), VehAHdg = 231.8153f,
                VehBPos = new Vector3(-1527.78f, -433.45f, 34.95f), VehBHdg = 324.0074f,
                PedAPos = new Vector3(-1528.1213f, -429.42f, 34.95f), PedAHdg = 175.1599f,
                PedBPos = new Vector3(-1527.9637f, -431.28f, 34.95f), PedBHdg = 355.1599f
            },
            new ParkSpot
            {
                SpotType = 1,
                Center = new Vector3(214.85f, -1371.56f, 30f),
                VehAPos = new Vector3(210.8f, -1370.5f, 30.17f), VehAHdg = 48.74f,
                VehBPos = new Vector3(218.87f, -1373.5f, 29.82f), VehBHdg = 125.01f,
                PedAPos = new Vector3(208.5f,  -1368f,  30.17f), PedAHdg = 138.74f,
                PedBPos = new Vector3(219.5f,  -1373.8f, 29.82f), PedBHdg = 125.01f
            },
            new ParkSpot
            {
                SpotType = 2,
                Center = new Vector3(247.03f, -1498f, 28.38f),
                VehAPos = new Vector3(247.03f, -1498f, 28.38f), VehAHdg = 313.75f,
                VehBPos = new Vector3(247.03f, -1498f, 28.38f), VehBHdg = 0f,
                PedAPos = new Vector3(241.5f, -1494.5f, 28.4f), PedAHdg = 180f,
                PedBPos = new Vector3(252f, -1503f, 28.4f), PedBHdg = 90f
            },
            new ParkSpot
            {
                SpotType = 2,
                Center = new Vector3(125.29f, -1472.95f, 28.39f),
                VehAPos = new Vector3(125.29f, -1472.95f, 28.39f), VehAHdg = 268.88f,
                VehBPos = new Vector3(125.29f, -1472.95f, 28.39f), VehBHdg = 0f,
                PedAPos = new Vector3(120f, -1468.5f, 28.4f), PedAHdg = 200f,
                PedBPos = new Vector3(131f, -1477f, 28.4f), PedBHdg = 90f
            },
            new ParkSpot
            {
                SpotType = 0,
                ContextTag = "beach",
                Center = new Vector3(-1730.7f, -715.44f, 9.52f),
                VehAPos = new Vector3(-1736f, -713.2f, 9.52f), VehAHdg = 53.81f,
                VehBPos = new Vector3(-1725.5f, -717.8f, 9.47f), VehBHdg = 107.97f,
                PedAPos = new Vector3(-1735.17f, -714f, 9.52f), PedAHdg = 233.81f,
                PedBPos = new Vector3(-1726.23f, -716.87f, 9.47f), PedBHdg = 287.97f
            },
            new ParkSpot
            {
                SpotType = 1,
                ContextTag = "bank",
                Center = new Vector3(-2957f, 461f, 14.6f),
                VehAPos = new Vector3(-2960.02f, 462.15f, 14.6f), VehAHdg = 209.42f,
                VehBPos = new Vector3(-2954.5f, 459.5f, 14.6f), VehBHdg = 30f,
                PedAPos = new Vector3(-2959.5f, 462.5f, 14.6f), PedAHdg = 29.42f,
                PedBPos = new Vector3(-2954f, 460.5f, 14.6f), PedBHdg = 210f
            },
            new ParkSpot
            {
                SpotType = 1,
                ContextTag = "default",
                Center = new Vector3(-1887.22f, 2028f, 140.08f),
                VehAPos = new Vector3(-1888.28f, 2032.22f, 140.11f), VehAHdg = 340.788f,
                VehBPos = new Vector3(-1886.156f, 2023.79f, 140.04f), VehBHdg = 29.5579f,
                PedAPos = new Vector3(-1891.1f, 2031.24f, 140.11f), PedAHdg = 160.79f,
                PedBPos = new Vector3(-1890.5f, 2026.27f, 140.04f), PedBHdg = 209.56f,
                VehCPos = new Vector3(-1891.86f, 2032.81f, 140.114f), VehCHdg = 159.6676f
            },
            new ParkSpot
            {
                SpotType = 0,
                ContextTag = "default",
                Center = new Vector3(1423.54f, 3622.14f, 34.23f),
                VehAPos = new Vector3(1420.64f, 3623.91f, 34.23f), VehAHdg = 15.069f,
                VehBPos = new Vector3(1426.44f, 3621.5f, 34.23f), VehBHdg = 195f,
                PedAPos = new Vector3(1422.57f, 3623.11f, 34.23f), PedAHdg = 195f,
                PedBPos = new Vector3(1424.51f, 3622.3f, 34.23f), PedBHdg = 15f
            },
            new ParkSpot
            {
                SpotType = 2,
                Center = new Vector3(-640.83f, -1221.83f, 10.69f),
                VehAPos = new Vector3(-640.83f, -1221.83f, 10.69f), VehAHdg = 229.99f,
                VehBPos = new Vector3(-640.83f, -1221.83f, 10.69f), VehBHdg = 0f,
                PedAPos = new Vector3(-635f, -1217.5f, 10.7f), PedAHdg = 270f,
                PedBPos = new Vector3(-647f, -1226f, 10.7f), PedBHdg = 45f
            },
            new ParkSpot
            {
                SpotType = 0,
                Center = new Vector3(-344.72f, 2626.51f, 44.01f),
                VehAPos = new Vector3(-349.2f, 2623.8f, 44.01f), VehAHdg = 214.47f,
                VehBPos = new Vector3(-341.8f, 2629.4f, 44.01f), VehBHdg = 284.54f,
                PedAPos = new Vector3(-347.96f, 2625.42f, 44.01f), PedAHdg = 35f,
                PedBPos = new Vector3(-341.48f, 2627.6f, 44.01f), PedBHdg = 215f
            },
            new ParkSpot
            {
                SpotType = 0,
                Center = new Vector3(570.43f, 2731.85f, 41.57f),
                VehAPos = new Vector3(567.5f, 2736.3f, 41.57f), VehAHdg = 9.69f,
                VehBPos = new Vector3(574.2f, 2729.8f, 41.57f), VehBHdg = 54.99f,
                PedAPos = new Vector3(568.02f, 2734.75f, 41.57f), PedAHdg = 200f,
                PedBPos = new Vector3(572.84f, 2728.95f, 41.57f), PedBHdg = 20f
            },
            new ParkSpot
            {
                Center = new Vector3(-1269.745f, -1222.691f, 4.123f),
                VehAPos = new Vector3(-1267.89f, -1218.191f, 4.3299f), VehAHdg = 311.5061f,
                VehBPos = new Vector3(-1271.6f, -1227.191f, 3.9161f), VehBHdg = 3.9019f,
                PedAPos = new Vector3(-1269.1885f, -1221.341f, 4.1851f), PedAHdg = 202.4025f,
                PedBPos = new Vector3(-1270.3015f, -1224.041f, 4.0609f), PedBHdg = 22.4025f
            },
        };

        /// <summary>
        /// SpawnScene draws both dispute cars from here and keeps redrawing the second until it
        /// differs from the first, so the list needs at least two distinct names or that loop never
        /// finishes.
        /// </summary>
        private static readonly string[] VehicleModels = {
            "asea","premier","sultan","issi2","stratum","ingot","primo","tailgater","fugitive","surge","oracle"
        };
        /// <summary>
        /// The same redraw rule applies to the two peds, so at least two distinct names are needed;
        /// the a_f_ prefix is what SpawnScene reads as female.
        /// </summary>
        private static readonly string[] CivilianPeds = {
            "a_m_m_business_01","a_m_y_hipster_01","a_m_m_tourist_01","a_m_y_business_01","a_m_y_skater_01",
            "a_f_m_bevhills_01","a_f_y_vinewood_01","a_f_y_tourist_01","a_f_y_beach_01"
        };
        /// <summary>
        /// Ambient speech names for the argue loop: this calm set is used at escalation 0.
        /// </summary>
        private static readonly string[] SpeechCalm = { "CHAT_STATE","COMPLAIN","GENERIC_INSULT_HIGH" };
        /// <summary>
        /// The loud set is used at escalation 1 and 2.
        /// </summary>
        private static readonly string[] SpeechLoud = { "GENERIC_INSULT_HIGH","GENERIC_CURSE_HIGH","GENERIC_SHOCKED_HIGH" };

        // fields
        private bool _dialogActive   = false;
        /// <summary>
        /// _dialogActive, declared above, is true while a dialog fiber runs and stops Process from
        /// starting another one. _callerDone is set when the complainant dialog finishes; it moves
        /// Process to its second stage and stops the argue loop.
        /// </summary>
        private bool _callerDone     = false;
        /// <summary>
        /// Set by Process at the moment the second dialog starts rather than by the dialog itself,
        /// so that stage can be entered only once.
        /// </summary>
        private bool _snatcherDone   = false;
        /// <summary>
        /// Set by ShowEndHint or ShowEndHintD at the end of a branch; only then does Process show
        /// the finish prompt and accept the end key.
        /// </summary>
        private bool _canEnd         = false;
        /// <summary>
        /// Set by Process on the end key and by End; the argue loop and the attack watcher check it
        /// so they stop once the callout is over.
        /// </summary>
        private bool _ended          = false;
        /// <summary>
        /// Ensures the re-facing fiber in Process runs once, the first time the player comes within
        /// 20 units of either ped.
        /// </summary>
        private bool _playerArrivedNear = false;
        private DateTime _endHintStartD = DateTime.MinValue;

        /// <summary>
        /// Both are rolled once in OnCalloutAccepted and each ends up 0, 1 or 2.
        /// </summary>
        private int _escalation, _outcome;
        /// <summary>
        /// Copy of the chosen table entry, since ParkSpot is a struct; it is set in
        /// OnBeforeCalloutDisplayed and only read afterwards.
        /// </summary>
        private ParkSpot _spot;
        /// <summary>
        /// Cached SpotType: 0 is an open public space, 1 a reserved bay (disabled or bank
        /// customer), 2 one car across several spaces. Every branch in Process and in the animation
        /// setup switches on it.
        /// </summary>
        private int      _spotType   = 0;
        /// <summary>
        /// Either ped can be null when its model fails to load, because SpawnDisputePed returns
        /// null on failure; most uses check OKP first.
        /// </summary>
        private Ped      _pedA, _pedB;
        /// <summary>
        /// _vehB stays null on type 2 spots, and _vehC is only set on spots that have a VehCPos.
        /// </summary>
        private Vehicle  _vehA, _vehB, _vehC;
        /// <summary>
        /// The ped blips are attached in SpawnScene. _pedBBlip may be deleted early by
        /// RunCallerDialog. All remaining blips are deleted in End.
        /// </summary>
        private Blip     _sceneBlip, _pedABlip, _pedBBlip;
        /// <summary>
        /// Set from the model prefix so PlayGesture can choose the female or male gesture
        /// dictionary.
        /// </summary>
        private bool     _pedAFemale = false;
        private bool     _pedBFemale = false;
        /// <summary>
        /// Single generator shared by every instance of the callout and by all of its fibers.
        /// </summary>
        private static readonly Random _rndD = new Random();

        /// <summary>
        /// Subtitle helpers that add a coloured speaker label; ms is the display time. The dialog
        /// methods sleep between calls so each line is shown before the next subtitle replaces it.
        /// </summary>
        private void Off(string t, int ms=4500) => Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~" + t, ms);
        private void Caller(string t, int ms=4500) => Game.DisplaySubtitle("~r~~h~Caller:~h~ ~w~" + t, ms);
        private void Driver(string t, int ms=4500) => Game.DisplaySubtitle("~y~~h~Driver:~h~ ~w~" + t, ms);

        /// <summary>
        /// Picks a spot uniformly from Spots. Declines the callout by returning false when
        /// ChillConfig.IsInRange rejects the spot centre or when any step throws. Otherwise it
        /// shows a 30-unit area blip, sets the texts, plays scanner audio and returns the base
        /// class result.
        /// </summary>
        public override bool OnBeforeCalloutDisplayed()
        {
            try {
                // _spot must be chosen here, because OnCalloutAccepted and SpawnScene read it
                // later without choosing again.
                _spot = Spots[_rndD.Next(Spots.Length)];
                CalloutPosition = _spot.Center;
                if (!ChillConfig.IsInRange(CalloutPosition)) return false;
                ShowCalloutAreaBlipBeforeAccepting(_spot.Center, 30f);
                CalloutMessage = "Parking Dispute"; CalloutAdvisory = "Two civilians in a parking dispute. No weapons reported.";
                Functions.PlayScannerAudioUsingPosition("WE_HAVE CRIME_DISTURBING_THE_PEACE_01", _spot.Center);
            } catch(Exception ex) { Game.LogTrivial("[ParkingDispute] OnBefore: " + ex.Message); return false; }
            return base.OnBeforeCalloutDisplayed();
        }

        /// <summary>
        /// Builds the scene and returns true even when setup throws. In that case the error is only
        /// logged, and Process carries on with whatever entities exist, treating missing peds as
        /// 999 units away.
        /// </summary>
        public override bool OnCalloutAccepted()
        {
            try {
                base.OnCalloutAccepted();
                // Semi-transparent yellow area blip with a GPS route; it stays until End deletes
                // it.
                _sceneBlip = new Blip(_spot.Center, 30f) { Color = Color.Yellow, Alpha = 0.45f };
                _sceneBlip.EnableRoute(Color.Yellow);
                // The dispatch notification runs on its own fiber so its 2-second delay does not
                // hold up spawning.
                GameFiber.StartNew(delegate { GameFiber.Sleep(2000); Game.DisplayNotification("~b~~h~Dispatch:~h~ ~w~Reports of a parking dispute between two civilians. No weapons reported."); });
                _spotType = _spot.SpotType;
                // Escalation weights from a roll of 0–9: 0–6 gives 0 (70%), 7–8 gives 1 (20%), 9
                // gives 2 (10%). For example, eroll 8 fails the first test and passes eroll <= 8,
                // so escalation is 1.
                int eroll = _rndD.Next(10);
                _escalation = eroll <= 6 ? 0 : eroll <= 8 ? 1 : 2;
                // On type 0 spots _outcome picks the scripted ending after the player declines to
                // act (peaceful, driver leaves, de-escalation). On type 2 it picks how the owner
                // reacts (moves the car, refuses, attacks). Type 1 never reads it.
                _outcome    = _rndD.Next(3);
                // Runs synchronously and sleeps inside ClearVehiclesAt and SpawnVehicle, so the
                // behaviour fiber below starts only after every entity exists.
                SpawnScene();
                // After an 800 ms delay, ApplyBehavior runs for every spot type. On types 1 and 2
                // its impatient scenario is then replaced by the type-specific animations; the
                // argue loop only runs on type 0.
                GameFiber.StartNew(delegate {
                    GameFiber.Sleep(800);
                    ApplyBehavior();
                    if (_spotType > 0) ApplyReservedAndBlockerAnimations();
                    if (_spotType == 0) StartArgueLoop();
                });
            } catch (Exception ex) { Game.LogTrivial("[ParkingDispute] OnAccepted: " + ex.Message); }
            return true;
        }

        private void SpawnScene()
        {
            string model1 = VehicleModels[_rndD.Next(VehicleModels.Length)];
            // The do-while redraws until model2 differs from model1, so the two cars are always
            // different models.
            string model2; do { model2 = VehicleModels[_rndD.Next(VehicleModels.Length)]; } while (model2 == model1);

            // Each area is cleared before anything spawns there, and each call sleeps 400 ms, so
            // SpawnScene must run on a fiber.
            ClearVehiclesAt(_spot.VehAPos);
            ClearVehiclesAt(_spot.VehBPos);
            if (_spot.VehCPos != Vector3.Zero) ClearVehiclesAt(_spot.VehCPos);

            _vehA = SpawnVehicle(model1, _spot.VehAPos, _spot.VehAHdg);
            if (_spot.VehBPos != _spot.VehAPos) _vehB = SpawnVehicle(model2, _spot.VehBPos, _spot.VehBHdg); // spot type 2: one car across the spaces

            string ped1 = CivilianPeds[_rndD.Next(CivilianPeds.Length)];
            string ped2; do { ped2 = CivilianPeds[_rndD.Next(CivilianPeds.Length)]; } while (ped2 == ped1);
            // Gender comes from the model name prefix: a_f_ counts as female, and every other name
            // uses the male gesture set.
            _pedAFemale = ped1.StartsWith("a_f_");
            _pedBFemale = ped2.StartsWith("a_f_");

            _pedA = SpawnDisputePed(ped1, _spot.PedAPos, _spot.PedAHdg);
            _pedB = SpawnDisputePed(ped2, _spot.PedBPos, _spot.PedBHdg);

            // spots with a third position: spawn a third car
            if (_spot.VehCPos != Vector3.Zero)
            {
                // A second, native clear with a 6-unit radius around the third position. It runs
                // after the peds were spawned and right before the third car is created.
                try { NativeFunction.CallByName<uint>("CLEAR_AREA_OF_VEHICLES", _spot.VehCPos.X, _spot.VehCPos.Y, _spot.VehCPos.Z, 6f, false); } catch {}
                string cMdl = VehicleModels[_rndD.Next(VehicleModels.Length)];
                _vehC = SpawnVehicle(cMdl, _spot.VehCPos, _spot.VehCHdg);
                // Marked persistent; End dismisses it along with the other two cars.
                if (_vehC != null) _vehC.IsPersistent = true;
            }

            // Blips go only on peds that exist. PedB gets the green, slightly larger blip; on
            // types 0 and 1 PedB is the first person the player talks to.
            if (OKP(_pedB)) { _pedBBlip = _pedB.AttachBlip(); _pedBBlip.Color = Color.Green;  _pedBBlip.Scale = 0.85f; }
            if (OKP(_pedA)) { _pedABlip = _pedA.AttachBlip(); _pedABlip.Color = Color.Yellow; _pedABlip.Scale = 0.80f; }

            // Location phrase for the AI prompts. Type 1 with the bank tag gives the bank wording,
            // any other type 1 the disabled bay, and other types the beach wording or a generic
            // public space. Type 2 spots therefore always get "a public parking space".
            string spotContext = _spot.SpotType == 1 && _spot.ContextTag == "bank"
                ? "a bank customer-only parking space near a bank"
                : _spot.SpotType == 1
                    ? "a designated disabled parking bay"
                    : _spot.ContextTag == "beach"
                        ? "a public parking space near the beach"
                        : "a public parking space";

            // Passes a shared scene description to ChillNPCAI, then role text and a mood for each
            // ped. The text always casts PedA as the parked driver and PedB as the complainant,
            // whatever the SpotType.
            ChillNPCAI.Detail(
                "PARKING DISPUTE. " +
                "Location: " + spotContext + ". " +
                "Two strangers are in a heated argument. One driver (PedA) parked their vehicle in a spot that another driver (PedB) was waiting for or is entitled to. A police officer has arrived to mediate. " +
                "These two people do NOT know each other. They are NOT friends. PedA and PedB are strangers in conflict over a parking space. Do not say anything positive about the other person. Do not call the situation relaxing or chill.");

            // The role text branches on the same SpotType and ContextTag tests as spotContext, so
            // each ped's story matches the location phrase.
            ChillNPCAI.Scenario(_pedA,
                "ROLE: You are the driver who is currently parked in " + spotContext + ". " +
                (_spot.SpotType == 1 && _spot.ContextTag == "bank" ? "You are NOT a bank customer. You parked here anyway because it was convenient. " :
                 _spot.SpotType == 1 ? "You do NOT have a disabled badge. You parked here because there was nowhere else. " :
                 "You parked here legally – there is no reserved sign. ") +
                "The other driver (a complete stranger standing nearby) is furious at you and has called the police. A police officer is now questioning you. You are DEFENSIVE. You may feel you did nothing wrong. " +
                "DO NOT call the other driver your friend or use their name. They are a stranger you are in conflict with. " +
                "DO NOT say you are relaxing, chilling, or enjoying yourself. This is a tense dispute.");
            ChillNPCAI.Mood(_pedA, "Defiant");

            ChillNPCAI.Scenario(_pedB,
                "ROLE: You are the driver who called police because someone took " + spotContext + " that you needed. " +
                (_spot.SpotType == 1 && _spot.ContextTag == "bank" ? "You are a bank customer and need to use the bank. " :
                 _spot.SpotType == 1 ? "You have a disabled badge and need this space due to your disability. " :
                 "You were waiting for this spot and the other driver pulled in ahead of you. ") +
                "You are FRUSTRATED and UPSET. You want this resolved by the police officer. The other person (a stranger parked nearby) is the one who took your spot. " +
                "DO NOT call the other driver your friend. They are a stranger you are in a dispute with. " +
                "DO NOT describe the situation as fine or relaxed. You are angry about this.");
            ChillNPCAI.Mood(_pedB, "Nervous");
        }

        /// <summary>
        /// Deletes vehicles within radius (8 by default) of pos. Invalid and persistent vehicles
        /// and the player's current vehicle are skipped. Every failure, inside the loop or around
        /// it, is swallowed, and the 400 ms sleep runs whether or not anything was deleted.
        /// </summary>
        private void ClearVehiclesAt(Vector3 pos, float radius = 8f)
        {
            // Delete non-persistent vehicles near the spawn point, except the player's
            try {
                Vehicle playerVeh = Game.LocalPlayer.Character.CurrentVehicle;
                foreach (Vehicle v in World.GetAllVehicles())
                {
                    // Entities returned by GetAllVehicles can become invalid before they are
                    // visited, so each one is checked before use.
                    if (v == null || !v.IsValid() || !v.Exists()) continue;
                    if (v.IsPersistent) continue;
                    if (v == playerVeh) continue;
                    if (Vector3.Distance(v.Position, pos) < radius)
                    {
                        try { v.Delete(); } catch {}
                    }
                }
            } catch {}
            GameFiber.Sleep(400);
        }

        /// <summary>
        /// Returns null when the model name is not valid, when it is still not valid after loading,
        /// or when anything throws, so callers check the result with OKV. The car is created 1 unit
        /// above pos, frozen, put on the ground by the native, unfrozen, and left with the engine
        /// off and the handbrake on.
        /// </summary>
        private Vehicle SpawnVehicle(string mn, Vector3 pos, float hdg)
        {
            try {
                Model m = new Model(mn);
                if (!m.IsValid) return null;
                m.LoadAndWait();
                if (!m.IsValid) return null;
                // The extra unit on Z lifts the spawn point; SET_VEHICLE_ON_GROUND_PROPERLY then
                // places the car on the surface below.
                Vehicle v = new Vehicle(m, new Vector3(pos.X, pos.Y, pos.Z + 1f), hdg);
                // Freeze, place on the ground, then unfreeze
                try { NativeFunction.CallByName<uint>("FREEZE_ENTITY_POSITION", v, true); } catch {}
                GameFiber.Sleep(100);
                try { NativeFunction.CallByName<bool>("SET_VEHICLE_ON_GROUND_PROPERLY", v); } catch {}
                try { NativeFunction.CallByName<uint>("FREEZE_ENTITY_POSITION", v, false); } catch {}
                try { NativeFunction.CallByName<uint>("SET_VEHICLE_ENGINE_ON", v, false, false, false); } catch {}
                try { NativeFunction.CallByName<uint>("SET_VEHICLE_HANDBRAKE", v, true); } catch {}
                return v;
            } catch (Exception ex) { Game.LogTrivial("[ParkingDispute] SpawnVehicle: " + ex.Message); return null; }
        }

        /// <summary>
        /// Same null-on-failure contract as SpawnVehicle. BlockPermanentEvents is set so the ped
        /// does not react to world events and drop its scripted tasks. KeepTasks starts false and
        /// is switched on each cycle by the argue loop.
        /// </summary>
        private Ped SpawnDisputePed(string mn, Vector3 pos, float hdg)
        {
            try {
                Model m = new Model(mn);
                if (!m.IsValid) return null;
                m.LoadAndWait();
                if (!m.IsValid) return null;
                Ped ped = new Ped(m, pos, hdg);
                ped.BlockPermanentEvents = true;
                ped.KeepTasks            = false;
                try { NativeFunction.CallByName<bool>("SET_ENTITY_ON_GROUND_PROPERLY", ped); } catch {}
                return ped;
            } catch (Exception ex) { Game.LogTrivial("[ParkingDispute] SpawnPed: " + ex.Message); return null; }
        }

        /// <summary>
        /// Type-specific idle animations, called from the accept fiber only for types 1 and 2; the
        /// type 0 guard is a second check. Type 1 scenarios are given immediately. Type 2 runs on a
        /// separate fiber because it waits for an animation dictionary.
        /// </summary>
        private void ApplyReservedAndBlockerAnimations()
        {
            if (_spotType == 0) return; // legit: handled in StartArgueLoop
            if (_spotType == 1)
            {
                // reserved bay: PedA waiting/impatient, PedB on phone
                if (OKP(_pedA)) { try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE", _pedA, "WORLD_HUMAN_STAND_IMPATIENT", 0, true); } catch {} }
                if (OKP(_pedB)) { try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE", _pedB, "WORLD_HUMAN_STAND_MOBILE", 0, true); } catch {} }
            }
            if (_spotType == 2)
            {
                GameFiber.StartNew(delegate {
                    try {
                        if (OKP(_pedA)) {
                            NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", "random@car_thief@agitated@idle_a");
                            // Waits for the dictionary for at most 100 polls of 10 ms (about one
                            // second), then plays the clip whether or not it has loaded.
                            int w1 = 0; while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", "random@car_thief@agitated@idle_a") && w1++ < 100) GameFiber.Sleep(10);
                            // This call passes -1 as the duration, unlike the 2500 and 3000 ms
                            // gesture calls elsewhere, so it serves as PedA's standing pose for
                            // the blocker scene.
                            NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", _pedA, "random@car_thief@agitated@idle_a", "agitated_idle_a", 8f, -8f, -1, 1, 0f, false, false, false);
                        }
                        if (OKP(_pedB)) NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE", _pedB, "WORLD_HUMAN_LOOK_AT_PHONE", 0, true);
                    } catch {}
                });
            }
        }

        /// <summary>
        /// Puts the two main cars back on the ground (not _vehC), gives both peds the impatient
        /// standing scenario with short gaps, waits 200 ms and points their gaze at each other. It
        /// sleeps, so it must run on a fiber.
        /// </summary>
        private void ApplyBehavior()
        {
            foreach (Vehicle v in new Vehicle[]{ _vehA, _vehB })
            {
                if (!OKV(v)) continue;
                try { NativeFunction.CallByName<bool>("SET_VEHICLE_ON_GROUND_PROPERLY", v); } catch {}
                GameFiber.Sleep(100);
            }
            foreach (Ped p in new Ped[]{ _pedA, _pedB })
            {
                if (!OKP(p)) continue;
                try { NativeFunction.CallByName<uint>("TASK_START_SCENARIO_IN_PLACE",
                    p, "WORLD_HUMAN_STAND_IMPATIENT", 0, true); } catch {}
                GameFiber.Sleep(80);
            }
            GameFiber.Sleep(200);
            LookAtEachOther();
        }

        /// <summary>
        /// Does nothing unless both peds exist. It is called again by the argue loop each cycle and
        /// after the player-arrival re-facing, so the mutual look is renewed after other tasks.
        /// </summary>
        private void LookAtEachOther()
        {
            if (!OKP(_pedA) || !OKP(_pedB)) return;
            try { NativeFunction.CallByName<uint>("TASK_LOOK_AT_ENTITY", _pedA, _pedB, -1, 2048, 3); } catch {}
            try { NativeFunction.CallByName<uint>("TASK_LOOK_AT_ENTITY", _pedB, _pedA, -1, 2048, 3); } catch {}
        }

        /// <summary>
        /// Background argument for type 0 spots that runs until the complainant dialog finishes or
        /// the callout ends. Each cycle waits 4–7 s, lets PedA speak, waits 2–4 s, lets PedB speak,
        /// adds gestures by escalation and renews the look-at. The flags are checked again after
        /// each sleep, so a cycle already in progress stops at its next check instead of talking
        /// over the dialog.
        /// </summary>
        private void StartArgueLoop()
        {
            GameFiber.StartNew(delegate {
                // The speech set is fixed once for the whole loop, because _escalation never
                // changes after acceptance.
                string[] speech = _escalation >= 1 ? SpeechLoud : SpeechCalm;
                while (!_callerDone && !_ended)
                {
                    // Next(4000, 7000) gives 4000 to 6999 ms, since the upper bound is exclusive.
                    GameFiber.Sleep(_rndD.Next(4000, 7000));
                    if (_callerDone || _ended) return;

                    if (OKP(_pedA) && !_pedA.IsDead) PlaySpeech(_pedA, speech[_rndD.Next(speech.Length)]);
                    GameFiber.Sleep(_rndD.Next(2000, 4000));
                    if (_callerDone || _ended) return;

                    // Both flags are reapplied every cycle so the peds keep their tasks. If PedB
                    // has gone into combat anyway, its tasks are cleared immediately.
                    if (OKP(_pedB)) { _pedB.BlockPermanentEvents = true; _pedB.KeepTasks = true; }
                    if (OKP(_pedA)) { _pedA.BlockPermanentEvents = true; _pedA.KeepTasks = true; }
                    if (OKP(_pedB) && _pedB.IsInCombat)
                    {
                        try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _pedB); } catch {}
                    }

                    if (OKP(_pedB) && !_pedB.IsDead) PlaySpeech(_pedB, speech[_rndD.Next(speech.Length)]);

                    // Escalation 1 adds a random casual gesture from each ped; escalation 2 adds
                    // those and also the agitated clip on PedA only.
                    if (_escalation >= 1)
                    {
                        PlayGesture(_pedA, _pedAFemale);
                        PlayGesture(_pedB, _pedBFemale);
                    }
                    if (_escalation >= 2)
                    {
                        PlayAgitatedGesture(_pedA);
                    }

                    LookAtEachOther();
                }
            });
        }

        /// <summary>
        /// Plays the agitated idle clip for 3000 ms on its own fiber, so the argue loop is not held
        /// up by the dictionary wait of up to about one second.
        /// </summary>
        private void PlayAgitatedGesture(Ped p)
        {
            GameFiber.StartNew(delegate {
                try {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", "random@car_thief@agitated@idle_a");
                    int w = 0; while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", "random@car_thief@agitated@idle_a") && w++ < 100) GameFiber.Sleep(10);
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", p, "random@car_thief@agitated@idle_a", "agitated_idle_a", 8f, -8f, 3000, 48, 0f, false, false, false);
                } catch {}
            });
        }

        /// <summary>
        /// Forces loud ambient speech by clip name; any exception from the native call is ignored.
        /// </summary>
        private void PlaySpeech(Ped p, string clip)
        {
            try { NativeFunction.CallByName<uint>("PLAY_PED_AMBIENT_SPEECH_NATIVE", p, clip, "SPEECH_PARAMS_FORCE_LOUD"); } catch {}
        }

        /// <summary>
        /// Picks a random casual gesture from the female or male dictionary. The clip name is drawn
        /// before the fiber starts. After the dictionary wait there is an extra 100 ms before the
        /// 2500 ms clip plays.
        /// </summary>
        private void PlayGesture(Ped p, bool female)
        {
            string dict = female ? "gestures@f@standing@casual" : "gestures@m@standing@casual";
            string[] anims = { "gesture_point","gesture_shrug_hard","gesture_shrug_brow","gesture_call_over" };
            string anim = anims[_rndD.Next(anims.Length)];
            GameFiber.StartNew(delegate {
                try {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", dict);
                    int w=0; while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", dict) && w++<100) GameFiber.Sleep(10);
                    GameFiber.Sleep(100);
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", p, dict, anim, 8f, -8f, 2500, 48, 0f, false, false, false);
                } catch {}
            });
        }

        // ---------- LEGIT SPOT CALLER DIALOG ----------

        private void RunCallerDialog()
        {
            // Type 0 complainant dialog, run on its own fiber after Process sets _dialogActive.
            // PedB turns to the player, one of two scripts plays depending on the beach tag, and
            // then the blips are switched to point at PedA.
            if (OKP(_pedB))
            {
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedB, Game.LocalPlayer.Character, 1500); } catch {}
            }
            // The 1.8 s wait is longer than the 1.5 s turn task, so the first line starts after
            // PedB has faced the player.
            GameFiber.Sleep(1800);

            // Beach-tagged spots use a three-line script; all others use the five-line exchange in
            // the else branch.
            if (_spot.ContextTag == "beach")
            {
                Caller("Officer, finally! That person took my parking spot – I've been waiting fifteen minutes while they just sat on the beach!", 4500);
                GameFiber.Sleep(7000);
                Off("Has anything else happened between you two?", 4500);
                GameFiber.Sleep(4000);
                Caller("Just arguing. I need this spot – there's nowhere else left near the beach today.", 4500);
                GameFiber.Sleep(6000);
            }
            else
            {
                Off("Officer on scene. What's going on here?", 4500);
                GameFiber.Sleep(4700);
                Caller("Thank God! That person just pulled straight into my spot as I was pulling in!", 4500);
                GameFiber.Sleep(5200);
                Off("Is this a reserved or assigned parking space?", 4500);
                GameFiber.Sleep(4700);
                Caller("Well, no – but I was literally pulling in! They cut right in front of me!", 4500);
                GameFiber.Sleep(5200);
                Off("Alright. Stay here, I'm going to speak with the other driver.", 4500);
                GameFiber.Sleep(4500);
            }

            // Caller is done: remove their blip and highlight the other driver
            if (_pedBBlip != null && _pedBBlip.IsValid()) { _pedBBlip.Delete(); _pedBBlip = null; }
            // PedA's blip is recoloured and enlarged to 0.85, the scale the caller's blip had, so
            // it marks the next person to talk to.
            if (OKP(_pedA) && _pedABlip != null && _pedABlip.IsValid())
            {
                try { NativeFunction.CallByName<uint>("SET_BLIP_COLOUR", _pedABlip, 2); } catch {}
                _pedABlip.Scale = 0.85f;
            }

            // _callerDone must be set before _dialogActive is cleared. Process tests !_callerDone
            // && !_dialogActive first, so the opposite order could let one tick with the interact
            // key down start the complainant dialog again. Setting it also ends the argue loop.
            _callerDone  = true;
            _dialogActive = false;
        }

        // ---------- RESERVED BAY CALLER DIALOG ----------

        private void RunReservedCallerDialog()
        {
            // Type 1 complainant dialog. Unlike the type 0 version, it clears PedB's phone
            // scenario immediately before the turn, plays a shrug, and leaves both ped blips as
            // they were.
            if (OKP(_pedB))
            {
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _pedB); } catch {}
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedB, Game.LocalPlayer.Character, 1500); } catch {}
            }
            GameFiber.Sleep(1800);
            PlayGestureD(_pedB, "shrug");

            // The bank tag selects the customer-parking lines; every other type 1 spot uses the
            // disabled-bay lines.
            if (_spot.ContextTag == "bank")
            {
                Game.DisplaySubtitle("~g~~h~Citizen:~h~ ~w~Officer, this is customer parking for the bank. That person is not a customer – they're blocking the only spot.", 7000);
                GameFiber.Sleep(7500);
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Are you here to use the bank?", 4000);
                GameFiber.Sleep(4500);
                Game.DisplaySubtitle("~g~~h~Citizen:~h~ ~w~Yes, I need to make a deposit. It won't take long.", 5000);
                GameFiber.Sleep(5500);
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Alright. Let me speak with the other driver.", 4000);
                GameFiber.Sleep(4500);
            }
            else
            {
                Game.DisplaySubtitle("~g~~h~Citizen:~h~ ~w~Officer, that person has been parked in the disabled bay for 20 minutes. I need that spot.", 6000);
                GameFiber.Sleep(6500);
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Do you have your disabled permit with you?", 4500);
                GameFiber.Sleep(5000);
                Game.DisplaySubtitle("~g~~h~Citizen:~h~ ~w~Yes, right here.", 3500);
                GameFiber.Sleep(4000);
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Alright. Let me speak with the other driver.", 4000);
                GameFiber.Sleep(4500);
            }

            // Same flag order as in RunCallerDialog, for the same reason.
            _callerDone  = true;
            _dialogActive = false;
        }

        // ---------- RESERVED BAY PEDA (offender) DIALOG + MENU ----------

        private void RunReservedSnatcherDialog()
        {
            // Type 1 offender dialog: PedA's impatient scenario is cleared, PedA turns and
            // gestures, the bank or disabled-bay exchange plays, and then a 12-second choice is
            // shown.
            if (OKP(_pedA))
            {
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _pedA); } catch {}
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedA, Game.LocalPlayer.Character, 1500); } catch {}
            }
            GameFiber.Sleep(1800);
            PlayGestureD(_pedA, "agitated");

            if (_spot.ContextTag == "bank")
            {
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Sir, this is customer parking for the bank. Are you here as a customer?", 5500);
                GameFiber.Sleep(6000);
                Game.DisplaySubtitle("~r~~h~Driver:~h~ ~w~I wasn't going inside. I just needed a quick spot – there was nowhere else.", 5500);
                GameFiber.Sleep(6000);
                PlayGestureD(_pedA, "shrug");
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~This space is reserved for bank customers only. There's a customer waiting.", 6000);
                GameFiber.Sleep(6500);
                Game.DisplaySubtitle("~r~~h~Driver:~h~ ~w~Alright, alright...", 3000);
                GameFiber.Sleep(3500);
            }
            else
            {
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Sir, you're parked in a disabled bay. Do you have a disabled badge?", 5500);
                GameFiber.Sleep(6000);
                Game.DisplaySubtitle("~r~~h~Driver:~h~ ~w~I was only going to be a minute. There's nowhere else.", 5000);
                GameFiber.Sleep(5500);
                PlayGestureD(_pedA, "shrug");
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~That bay is reserved for people with disabilities. The other driver has a valid permit.", 6000);
                GameFiber.Sleep(6500);
                Game.DisplaySubtitle("~r~~h~Driver:~h~ ~w~Fine, fine...", 3000);
                GameFiber.Sleep(3500);
            }

            // Accepting starts the move-out sequence on a new fiber, which offers the end key when
            // it finishes. Declining, or letting the menu time out, offers the end key at once.
            bool chose = ShowReservedMenu();
            if (chose) GameFiber.StartNew(delegate { RunReservedOutcomeWarning(); });
            else       ShowEndHintD();
        }

        /// <summary>
        /// Clears _dialogActive before polling; since _snatcherDone is already true, Process is
        /// waiting in its _canEnd branch anyway. Polls every 80 ms for up to 12 s and redraws the
        /// help text each time. Returns true for the accept key and false for the decline key or a
        /// timeout. Accept is tested first, so if both keys are down in one poll the result is
        /// true.
        /// </summary>
        private bool ShowReservedMenu()
        {
            _dialogActive = false;
            DateTime t = DateTime.Now;
            while ((DateTime.Now - t).TotalSeconds < 12.0)
            {
                Game.DisplayHelp("~b~" + ChillConfig.AKS + "~w~ Issue a warning – driver moves out\n~b~" + ChillConfig.DKS + "~w~ Deal with it yourself");
                if (Game.IsKeyDown(ChillConfig.DisputeAcceptKey)) return true;
                if (Game.IsKeyDown(ChillConfig.DisputeDeclineKey)) return false;
                GameFiber.Sleep(80);
            }
            return false;
        }

        /// <summary>
        /// PedA boards _vehA and drives 15 units away, then PedB boards _vehB and drives to
        /// VehAPos. Each step needs both its ped and its car, and a missing pair skips only that
        /// step. The notification and end hint follow in every case.
        /// </summary>
        private void RunReservedOutcomeWarning()
        {
            // PedA drives off first
            if (OKP(_pedA) && OKV(_vehA))
            {
                try { NativeFunction.CallByName<uint>("TASK_ENTER_VEHICLE", _pedA, _vehA, 5000, -1, 1f, 1, 0); } catch {}
                GameFiber.Sleep(4500);
                // Converts the heading to radians and sets dest = VehAPos − (sin h, cos h) × 15 on
                // the ground plane. For a heading of 0 this gives (X, Y − 15); for 90 it gives (X
                // − 15, Y).
                float h = _spot.VehAHdg * (float)Math.PI / 180f;
                Vector3 dest = new Vector3(_spot.VehAPos.X - (float)Math.Sin(h) * 15f, _spot.VehAPos.Y - (float)Math.Cos(h) * 15f, _spot.VehAPos.Z);
                // The 5f after the coordinates and the 5f before the final true are the speed and
                // the stop range. PedB's drive below uses 2 as the stop range, so it ends closer
                // to the bay position.
                try { NativeFunction.CallByName<uint>("TASK_VEHICLE_DRIVE_TO_COORD", _pedA, _vehA, dest.X, dest.Y, dest.Z, 5f, 0, _vehA.Model.Hash, 4, 5f, true); } catch {}
                GameFiber.Sleep(5000);
            }

            // Then PedB moves into the now-empty disabled bay
            if (OKP(_pedB) && OKV(_vehB))
            {
                try { NativeFunction.CallByName<uint>("TASK_ENTER_VEHICLE", _pedB, _vehB, 5000, -1, 1f, 1, 0); } catch {}
                GameFiber.Sleep(3000);
                try { NativeFunction.CallByName<uint>("TASK_VEHICLE_DRIVE_TO_COORD", _pedB, _vehB, _spot.VehAPos.X, _spot.VehAPos.Y, _spot.VehAPos.Z, 5f, 0, _vehB.Model.Hash, 4, 2f, true); } catch {}
                GameFiber.Sleep(4000);
            }

            Game.DisplayNotification("~g~Situation resolved.~w~ " + (_spot.ContextTag == "bank" ? "The bank customer space is now free." : "The disabled bay is now free."));
            ShowEndHintD();
        }

        // ---------- BLOCKER CALLER DIALOG (Caller role) ----------

        private void RunBlockerCallerDialog()
        {
            // Type 2 complainant dialog, spoken by PedA, because the roles are reversed on these
            // spots. It clears PedA's agitated pose, turns PedA, plays two gestures and four
            // subtitle lines, then sets the flags in the same order as the other caller dialogs.
            if (OKP(_pedA))
            {
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _pedA); } catch {}
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedA, Game.LocalPlayer.Character, 1500); } catch {}
            }
            GameFiber.Sleep(1800);
            PlayGestureD(_pedA, "agitated");

            Game.DisplaySubtitle("~g~~h~Citizen:~h~ ~w~Finally! Look at this – that car is taking up three spots. I've been waiting for ages!", 6500);
            GameFiber.Sleep(7000);
            Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~I can see that. Do you know who the owner is?", 4500);
            GameFiber.Sleep(5000);
            PlayGestureD(_pedA, "point");
            Game.DisplaySubtitle("~g~~h~Citizen:~h~ ~w~That person over there walked away from it about ten minutes ago.", 5500);
            GameFiber.Sleep(6000);
            Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Alright. I'll speak with them.", 4000);
            GameFiber.Sleep(4500);

            _callerDone  = true;
            _dialogActive = false;
        }

        // ---------- BLOCKER OWNER DIALOG ----------

        private void RunBlockerOwnerDialog()
        {
            // Type 2 owner dialog for PedB; _outcome picks the branch. 0 moves the car, 1 refuses
            // and leaves the matter to the player, and 2 attacks the complainant. Branches 0 and 2
            // continue on a new fiber that later calls ShowEndHintD; branch 1 offers the end key
            // straight away.
            if (OKP(_pedB))
            {
                try { NativeFunction.CallByName<uint>("CLEAR_PED_TASKS_IMMEDIATELY", _pedB); } catch {}
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedB, Game.LocalPlayer.Character, 1500); } catch {}
            }
            GameFiber.Sleep(1800);

            Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Excuse me – is that your vehicle parked across multiple spaces?", 5000);
            GameFiber.Sleep(5500);

            if (_outcome == 0) // moves vehicle
            {
                PlayGestureD(_pedB, "shrug");
                Game.DisplaySubtitle("~r~~h~Driver:~h~ ~w~Oh – shoot, sorry. I didn't realise. I'll move it right now.", 5500);
                GameFiber.Sleep(6000);
                GameFiber.StartNew(delegate { RunBlockerOutcomeDrives(); });
            }
            else if (_outcome == 1) // attitude
            {
                PlayGestureD(_pedB, "agitated");
                Game.DisplaySubtitle("~r~~h~Driver:~h~ ~w~It's a parking lot. Relax. I'll be five minutes.", 5000);
                GameFiber.Sleep(5500);
                Game.DisplaySubtitle("~b~~h~Officer:~h~ ~w~Sir, you're blocking the other spaces. You need to move the vehicle.", 5500);
                GameFiber.Sleep(6000);
                Game.DisplaySubtitle("~r~~h~Driver:~h~ ~w~Write me a ticket then. I'm not moving.", 4500);
                GameFiber.Sleep(5000);
                Game.DisplayNotification("~y~Driver is refusing to cooperate.~w~ Use your own judgment.");
                ShowEndHintD();
            }
            else // attacks caller
            {
                PlayGestureD(_pedB, "agitated");
                Game.DisplaySubtitle("~r~~h~Driver:~h~ ~w~Who complained? Was it that guy over there?! I'll deal with HIM.", 5500);
                GameFiber.Sleep(6000);
                GameFiber.StartNew(delegate { RunBlockerOutcomeAttacks(); });
            }
        }

        /// <summary>
        /// The single type 2 car is _vehA, so the owner PedB boards that one. After a fixed 5 s the
        /// wander-drive task is given whether or not boarding has finished, and the notification
        /// and end hint appear without waiting for the car to leave.
        /// </summary>
        private void RunBlockerOutcomeDrives()
        {
            // Driver gets in and drives away
            if (OKP(_pedB) && OKV(_vehA))
            {
                try { NativeFunction.CallByName<uint>("TASK_ENTER_VEHICLE", _pedB, _vehA, 6000, -1, 1f, 1, 0); } catch {}
                GameFiber.Sleep(5000);
                try { NativeFunction.CallByName<uint>("TASK_VEHICLE_DRIVE_WANDER", _pedB, _vehA, 20f, 786603); } catch {}
            }
            Game.DisplayNotification("~g~Vehicle moved.~w~ Situation resolved.");
            ShowEndHintD();
        }

        /// <summary>
        /// Turns off PedB's event blocking and kept tasks, then orders PedB to fight PedA. A
        /// watcher fiber polls every 1.5 s and offers the end key once PedB is gone, dead or
        /// arrested. The watcher also stops without a hint if the callout ends first.
        /// </summary>
        private void RunBlockerOutcomeAttacks()
        {
            _pedB.BlockPermanentEvents = false; _pedB.KeepTasks = false;
            Game.DisplayNotification("~r~~h~WARNING:~h~~w~ Driver is attacking the complainant!");
            GameFiber.Sleep(500);
            try { NativeFunction.CallByName<uint>("TASK_COMBAT_PED", _pedB, _pedA, 0, 16); } catch {}
            GameFiber.StartNew(delegate {
                while (!_ended) {
                    GameFiber.Sleep(1500);
                    if (!OKP(_pedB) || _pedB.IsDead) { ShowEndHintD(); return; }
                    try { if (Functions.IsPedArrested(_pedB)) { ShowEndHintD(); return; } } catch {}
                }
            });
        }

        /// <summary>
        /// Makes Process show the finish prompt on its next tick. Used by the type 1 and type 2
        /// paths; it has the same effect on the flags as ShowEndHint.
        /// </summary>
        private void ShowEndHintD() { _canEnd = true; _endHintStartD = DateTime.Now; }

        /// <summary>
        /// Maps a type string to a clip from the male casual dictionary, whatever the ped's gender:
        /// "agitated" gives the call-over gesture, "point" the point, and anything else the hard
        /// shrug. The clip plays for 3000 ms on its own fiber, and invalid peds are ignored.
        /// </summary>
        private void PlayGestureD(Ped p, string type)
        {
            if (!OKP(p)) return;
            string dict = "gestures@m@standing@casual";
            string anim = type == "agitated" ? "gesture_call_over" : type == "point" ? "gesture_point" : "gesture_shrug_hard";
            GameFiber.StartNew(delegate {
                try {
                    NativeFunction.CallByName<uint>("REQUEST_ANIM_DICT", dict);
                    int w = 0; while (!NativeFunction.CallByName<bool>("HAS_ANIM_DICT_LOADED", dict) && w++<100) GameFiber.Sleep(10);
                    NativeFunction.CallByName<uint>("TASK_PLAY_ANIM", p, dict, anim, 8f, -8f, 3000, 48, 0f, false, false, false);
                } catch {}
            });
        }

        // ---------- LEGIT SPOT DIALOG ----------

        private void RunSnatcherDialog()
        {
            // Type 0 dialog with PedA. The officer confirms there is no sign, then a menu chooses
            // between leaving the matter to the player and one of three scripted endings.
            if (OKP(_pedA))
            {
                try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedA, Game.LocalPlayer.Character, 1500); } catch {}
            }
            GameFiber.Sleep(1800);

            if (_spot.ContextTag == "beach")
            {
                Off("Is this a reserved or assigned space?", 4500);
                GameFiber.Sleep(4500);
                Driver("It's public parking. I just needed five minutes to go to the beach.", 4500);
                GameFiber.Sleep(5000);
                Off("You're correct – there's no sign. I can't legally make you move.", 4500);
                GameFiber.Sleep(5000);
                Driver("Exactly. I'll be back in a few minutes anyway.", 4500);
                GameFiber.Sleep(4000);
            }
            else
            {
                Off("Is this a reserved or assigned parking space?", 4500);
                GameFiber.Sleep(4700);
                Driver("No. It's a public lot. I parked legally.", 4500);
                GameFiber.Sleep(4700);
                Off("You're correct. I can't legally ask you to move.", 4500);
                GameFiber.Sleep(4500);
                Driver("That's all I needed to hear.", 4500);
                GameFiber.Sleep(3500);
            }

            // true (accept key) clears _dialogActive and offers the end key. false runs the ending
            // chosen by _outcome, and any value other than 0 or 1 goes to de-escalation.
            bool deal = ShowDisputeMenu();
            if (deal)
            {
                _dialogActive = false;
                ShowEndHint();
            }
            else
            {
                switch (_outcome)
                {
                    case 0: RunOutcomePeaceful();        break;
                    case 1: RunOutcomeSnatcherLeaves();  break;
                    default: RunOutcomeDeescalation();   break;
                }
            }
        }

        /// <summary>
        /// Waits until one of the two keys is down, with no time limit, polling every 50 ms and
        /// redrawing a 200 ms subtitle so the prompt stays on screen. Decline is tested second and
        /// overwrites the result, so if both keys are down in one poll the method returns false.
        /// </summary>
        private bool ShowDisputeMenu()
        {
            bool snatcherChosen = false;
            bool exitMenu = false;
            while (!exitMenu)
            {
                Game.DisplaySubtitle("~b~" + ChillConfig.AKS + "~w~ Deal with it yourself     ~y~" + ChillConfig.DKS + "~w~ Nothing unlawful – let them leave", 200);
                GameFiber.Sleep(50);
                if (Game.IsKeyDown(ChillConfig.DisputeAcceptKey)) { snatcherChosen = true;  exitMenu = true; }
                if (Game.IsKeyDown(ChillConfig.DisputeDeclineKey))
                {
                    snatcherChosen = false;
                    exitMenu = true;
                }
            }
            return snatcherChosen;
        }

        /// <summary>
        /// Outcome 0: a short exchange with the driver, after which PedA is released and sent
        /// wandering on foot. PedB is then told there is no claim and drives off in _vehB.
        /// </summary>
        private void RunOutcomePeaceful()
        {
            Driver("Look, I'm already late for work. Are we done?", 4500);
            GameFiber.Sleep(4700);
            Off("Yes, you're free to go.", 4500);
            GameFiber.Sleep(3500);
            Driver("Good.", 4500);
            GameFiber.Sleep(2500);

            // PedA (driver at car) exits and wanders first
            if (OKP(_pedA)) { _pedA.BlockPermanentEvents = false; _pedA.Tasks.Wander(); }
            GameFiber.Sleep(1000);

            // Now face the caller and explain – player stays visible
            if (OKP(_pedB)) { try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedB, Game.LocalPlayer.Character, 1500); } catch {} }
            GameFiber.Sleep(1800);
            Off("I'm sorry. No reserved sign, no legal claim. You'll need to find another spot.", 4500);
            GameFiber.Sleep(5500);
            Caller("Unbelievable... fine.", 4500);
            GameFiber.Sleep(3500);
            // DriveAway returns at once, so the end hint appears while PedB is still boarding.
            DriveAway(_pedB, _vehB);
            ShowEndHint();
        }

        /// <summary>
        /// Outcome 1 follows the same order as the peaceful ending (PedA leaves on foot, then PedB
        /// is told and drives off), with a longer exchange with the caller.
        /// </summary>
        private void RunOutcomeSnatcherLeaves()
        {
            Driver("I have to go anyway – running late for an appointment.", 4500);
            GameFiber.Sleep(4700);
            Off("You're free to go. Have a good day.", 4500);
            GameFiber.Sleep(3500);

            // PedA (the one who arrived, sitting in the spot) exits and wanders first
            if (OKP(_pedA)) { _pedA.BlockPermanentEvents = false; _pedA.Tasks.Wander(); }
            GameFiber.Sleep(1000);

            // Now face PedB and explain
            if (OKP(_pedB)) { try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedB, Game.LocalPlayer.Character, 1500); } catch {} }
            GameFiber.Sleep(1800);
            Off("There's no reserved sign. Legally, the spot is theirs.", 4500);
            GameFiber.Sleep(5000);
            Caller("He clearly saw me coming!", 4500);
            GameFiber.Sleep(4200);
            Off("That's not something I can act on. I'm sorry – you'll need to find another spot.", 4500);
            GameFiber.Sleep(5500);
            Caller("...Whatever. Thanks for nothing.", 4500);
            GameFiber.Sleep(3500);
            DriveAway(_pedB, _vehB);
            ShowEndHint();
        }

        /// <summary>
        /// Outcome 2 follows the same order again; only the lines and timings differ.
        /// </summary>
        private void RunOutcomeDeescalation()
        {
            Driver("I just need to grab a few things from the store anyway – won't be long.", 4500);
            GameFiber.Sleep(5000);
            Off("Go ahead.", 4500);
            GameFiber.Sleep(2800);

            // PedA exits and wanders first, then player faces PedB to explain
            if (OKP(_pedA)) { _pedA.BlockPermanentEvents = false; _pedA.Tasks.Wander(); }
            GameFiber.Sleep(1000);

            if (OKP(_pedB)) { try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedB, Game.LocalPlayer.Character, 1500); } catch {} }
            GameFiber.Sleep(1800);
            Off("I understand this is frustrating, but no law was broken. No sign, no claim.", 4500);
            GameFiber.Sleep(5500);
            Caller("I can't believe this is how it works...", 4500);
            GameFiber.Sleep(4200);
            Off("I know. Best to just find another spot and move on.", 4500);
            GameFiber.Sleep(4700);
            Caller("Yeah... okay.", 4500);
            GameFiber.Sleep(3200);
            DriveAway(_pedB, _vehB);
            ShowEndHint();
        }

        /// <summary>
        /// Does nothing if the ped or the car is missing. Otherwise, on a new fiber, it orders
        /// boarding with a 10 s task timeout and polls every 100 ms, up to 80 times (about 8 s).
        /// The wander-drive task is given only if the ped actually got in; exceptions are logged.
        /// </summary>
        private void DriveAway(Ped ped, Vehicle veh)
        {
            if (!OKP(ped) || !OKV(veh)) return;
            GameFiber.StartNew(delegate {
                try {
                    ped.BlockPermanentEvents = false;
                    NativeFunction.CallByName<uint>("TASK_ENTER_VEHICLE", ped, veh, 10000, -1, 1f, 1, 0);
                    int w=0; while (!ped.IsInVehicle(veh,false) && w++<80) GameFiber.Sleep(100);
                    if (ped.IsInVehicle(veh,false))
                        NativeFunction.CallByName<uint>("TASK_VEHICLE_DRIVE_WANDER", ped, veh, 15f, 786603);
                } catch (Exception ex) { Game.LogTrivial("[ParkingDispute] DriveAway: " + ex.Message); }
            });
        }

        /// <summary>
        /// Same effect as ShowEndHintD; used by the type 0 paths.
        /// </summary>
        private void ShowEndHint() { _canEnd = true; _endHintStartD = DateTime.Now; }

        /// <summary>
        /// Entity checks used before most accesses, because both spawn helpers can return null and
        /// a handle can stop being valid.
        /// </summary>
        private bool OKP(Ped p)      => p != null && p.IsValid() && p.Exists();
        private bool OKV(Vehicle v)  => v != null && v.IsValid() && v.Exists();

        // ---------- PROCESS ----------

        public override void Process()
        {
            // After the base call and the _ended guard, Process measures the player's distance to
            // both peds. A missing ped counts as 999 units, so it is never in range. Then exactly
            // one of three stages runs: complainant, other driver, or end prompt.
            base.Process();
            if (_ended) return;

            Ped player = Game.LocalPlayer.Character;
            float dA = OKP(_pedA) ? Vector3.Distance(player.Position, _pedA.Position) : 999f;
            float dB = OKP(_pedB) ? Vector3.Distance(player.Position, _pedB.Position) : 999f;
            // On type 2 the complainant is PedA, so swapping makes dB always the distance to the
            // complainant and dA the distance to the other driver. For example, 3 units from PedA
            // and 12 from PedB gives dA = 12 and dB = 3, so the complainant prompt applies.
            if (_spotType == 2) (dA, dB) = (dB, dA); // spot type 2: the caller is PedA, the owner PedB

            // When player arrives nearby: re-face all peds toward player
            if (!_playerArrivedNear && !_callerDone && (dA < 20f || dB < 20f))
            {
                // The flag is set before the fiber starts, so later ticks cannot start it again.
                // The fiber turns both peds toward the player for 3 s and then restores their
                // mutual look.
                _playerArrivedNear = true;
                GameFiber.StartNew(delegate {
                    if (OKP(_pedA)) { try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedA, player, 3000); } catch {} }
                    if (OKP(_pedB)) { try { NativeFunction.CallByName<uint>("TASK_TURN_PED_TO_FACE_ENTITY", _pedB, player, 3000); } catch {} }
                    GameFiber.Sleep(3500);
                    LookAtEachOther();
                });
            }

            // The help text appears at 15 units, but the key only works within 5. _dialogActive is
            // set on the same tick, before the fiber starts, so holding the key on later ticks
            // does not start a second dialog.
            if (!_callerDone && !_dialogActive)
            {
                string callerLabel = _spotType == 2 ? "the frustrated driver" : "the Caller";
                if (dB < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to talk to " + callerLabel + ".");
                if (Game.IsKeyDown(ChillConfig.InteractKey) && dB < 5f)
                {
                    _dialogActive = true;
                    if (_spotType == 1) GameFiber.StartNew(delegate { RunReservedCallerDialog(); });
                    else if (_spotType == 2) GameFiber.StartNew(delegate { RunBlockerCallerDialog(); });
                    else GameFiber.StartNew(delegate { RunCallerDialog(); });
                }
            }
            else if (_callerDone && !_snatcherDone && !_dialogActive)
            {
                // Unlike the first stage, pressing the key between 5 and 15 units shows a "get
                // closer" hint instead of starting the dialog.
                if (dA < 15f) Game.DisplayHelp("Press ~b~" + ChillConfig.IKS + "~w~ to talk to the other driver.");
                if (Game.IsKeyDown(ChillConfig.InteractKey))
                {
                    if (dA < 5f)
                    {
                        _dialogActive = true;
                        // Once _snatcherDone is set, Process falls through to the _canEnd branch
                        // from the next tick, whichever way the dialog ends.
                        _snatcherDone = true;
                        if (_spotType == 1) GameFiber.StartNew(delegate { RunReservedSnatcherDialog(); });
                        else if (_spotType == 2) GameFiber.StartNew(delegate { RunBlockerOwnerDialog(); });
                        else GameFiber.StartNew(delegate { RunSnatcherDialog(); });
                    }
                    else if (dA < 15f) Game.DisplayHelp("Get closer to the other driver and press ~b~" + ChillConfig.IKS + "~w~.");
                }
            }
            else if (_canEnd)
            {
                // _ended is set before End is called, so the guard at the top stops further
                // processing even if End fails partway through.
                Game.DisplayHelp("Press ~b~" + ChillConfig.EKS + "~w~ to finish the callout.");
                if (Game.IsKeyDown(ChillConfig.EndKey)) { _ended = true; End(); }
            }
        }

        // ---------- CLEANUP ----------

        public override void End()
        {
            // _ended is set first so the argue loop and the attack watcher stop at their next
            // check. End deletes the remaining blips, dismisses only living peds, and dismisses
            // every existing vehicle, including _vehC. Cleanup errors are swallowed so base.End
            // always runs.
            _ended = true;
            try {
                if (_sceneBlip  != null && _sceneBlip.IsValid())  _sceneBlip.Delete();
                if (_pedABlip   != null && _pedABlip.IsValid())   _pedABlip.Delete();
                if (_pedBBlip   != null && _pedBBlip.IsValid())   _pedBBlip.Delete();
                foreach (Ped p in new Ped[]{ _pedA, _pedB })
                    if (OKP(p) && !p.IsDead) { try { p.Dismiss(); } catch {} }
                foreach (Vehicle v in new Vehicle[]{ _vehA, _vehB, _vehC })
                    if (OKV(v)) { try { v.Dismiss(); } catch {} }
            } catch {}
            base.End();
            Game.LogTrivial("[ParkingDispute] Cleanup done.");
        }

        /// <summary>
        /// Value type describing one scene layout. Default field values mean SpotType 0, a null
        /// ContextTag and no third car.
        /// </summary>
        private struct ParkSpot
        {
            public Vector3 Center;
            public Vector3 VehAPos;
            public float   VehAHdg;
            public Vector3 VehBPos;
            public float   VehBHdg;
            public Vector3 PedAPos;
            public float   PedAHdg;
            public Vector3 PedBPos;
            public float   PedBHdg;
            /// <summary>
            /// 0 is an open space, 1 a reserved bay, 2 one car across several spaces; it decides
            /// which dialogs, animations and distance mapping are used.
            /// </summary>
            public int     SpotType;
            /// <summary>
            /// Only "beach" and "bank" change any text; "default" and null behave the same.
            /// </summary>
            public string  ContextTag;
            /// <summary>
            /// Vector3.Zero, the default, is the marker SpawnScene tests for "no third car".
            /// </summary>
            public Vector3 VehCPos;
            public float   VehCHdg;
        }
    }
}
