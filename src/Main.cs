/*
 * Registers the plugin's callouts with LSPDFR when the player goes on duty: Initialize subscribes
 * OnDutyChanged to the duty-state event, and the handler registers the eight callout types,
 * logging as it goes.
 */
using LSPD_First_Response.Mod.API;
using Rage;

namespace belteMex
{
    // LSPDFR's entry class: registers the callouts once the player goes on duty.
    public class Main : Plugin
    {
        public override void Initialize()
        {
            // Only duty changes raised after this subscription register callouts, so Initialize
            // must run before the player goes on duty.
            Functions.OnOnDutyStateChanged += OnDutyChanged;
            Game.LogTrivial("[belteMex] Plugin loaded.");
        }

        public override void Finally() => Game.LogTrivial("[belteMex] Plugin unloaded.");

        private static void OnDutyChanged(bool onDuty)
        {
            if (!onDuty) return;
            Functions.RegisterCallout(typeof(AmmoCallout));
            Functions.RegisterCallout(typeof(BankCallout));
            Functions.RegisterCallout(typeof(StolenTankerCallout));
            Functions.RegisterCallout(typeof(EquipmentCallout));
            Functions.RegisterCallout(typeof(ParkCallout));
            Functions.RegisterCallout(typeof(ParkingDisputeCallout));
            Functions.RegisterCallout(typeof(TrespassingCallout));
            Functions.RegisterCallout(typeof(WorkerCallout));
            Game.LogTrivial("[belteMex] Callouts registered.");
        }
    }
}
