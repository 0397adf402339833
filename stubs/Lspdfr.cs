// Stand-in for the LSPD First Response API (LSPD_First_Response.Mod.API and .Callouts), not the real
// LSPD First Response.dll: only the members that belteMex, its example and its tests call, written from
// those calls. It keeps registered callouts, pursuits and arrests, and runs a callout's life cycle.
using System;
using System.Collections.Generic;
using System.Linq;
using LSPD_First_Response.Mod.Callouts;
using Rage;

namespace LSPD_First_Response.Mod.Callouts
{
    public enum CalloutProbability { High, Medium }

    [AttributeUsage(AttributeTargets.Class)]
    public class CalloutInfoAttribute : Attribute
    {
        public CalloutInfoAttribute(string name, CalloutProbability probability) { Name = name; }
        public string Name { get; }
    }

    public abstract class Callout
    {
        public Vector3 CalloutPosition { get; set; }
        public string CalloutMessage { get; set; }
        public string CalloutAdvisory { get; set; }
        // true once End() has run: LSPDFR stops calling Process()
        public bool HasEnded { get; private set; }

        // LSPDFR marks the area on the map while the callout is offered; nothing here reads it.
        public void ShowCalloutAreaBlipBeforeAccepting(Vector3 position, float radius) { }

        public virtual bool OnBeforeCalloutDisplayed() => true;
        public virtual bool OnCalloutAccepted() => true;
        public virtual void Process() { }
        public virtual void End() => HasEnded = true;
    }
}

namespace LSPD_First_Response.Mod.API
{
    public abstract class Plugin
    {
        public abstract void Initialize();
        public abstract void Finally();
    }

    public class LHandle
    {
        internal readonly List<Ped> Peds = new List<Ped>();
    }

    public class Persona
    {
        public bool Wanted { get; set; }
    }

    public delegate void OnOnDutyStateChangedEventHandler(bool onDuty);

    public static class Functions
    {
        private static readonly Dictionary<string, Type> Callouts = new Dictionary<string, Type>();
        private static readonly HashSet<Ped> Arrested = new HashSet<Ped>();
        private static readonly Dictionary<Ped, Persona> Personas = new Dictionary<Ped, Persona>();

        public static event OnOnDutyStateChangedEventHandler OnOnDutyStateChanged;

        public static void RegisterCallout(Type callout)
        {
            var info = (CalloutInfoAttribute)Attribute.GetCustomAttribute(callout, typeof(CalloutInfoAttribute));
            lock (Callouts) Callouts[info.Name] = callout;
        }

        public static void PlayScannerAudioUsingPosition(string audio, Vector3 position) => Game.Show("scanner", audio);
        public static bool IsPedArrested(Ped ped) { lock (Arrested) return Arrested.Contains(ped); }
        public static LHandle CreatePursuit() => new LHandle();
        public static void AddPedToPursuit(LHandle pursuit, Ped ped) => pursuit.Peds.Add(ped);

        public static void SetPursuitIsActiveForPlayer(LHandle pursuit, bool active)
        {
            if (active) Game.Show("pursuit", "active for the player: " + string.Join(", ", pursuit.Peds.Select(p => p.Model.Name)));
        }

        public static Persona GetPersonaForPed(Ped ped)
        {
            lock (Personas)
            {
                if (!Personas.TryGetValue(ped, out var persona)) Personas[ped] = persona = new Persona();
                return persona;
            }
        }

        // What the example and the tests do as LSPDFR and as the player: go on duty, arrest a ped,
        // see which callouts are registered, and offer one by its name.
        public static void SetPlayerOnDuty(bool onDuty) => OnOnDutyStateChanged?.Invoke(onDuty);
        public static void ArrestPed(Ped ped) { lock (Arrested) Arrested.Add(ped); }
        public static string[] RegisteredCallouts { get { lock (Callouts) return Callouts.Keys.ToArray(); } }

        // Offers the callout: null when it refuses (OnBeforeCalloutDisplayed is false), else it is shown
        // and, once `displayed` has seen it, accepted, and Process() ticks on a fiber until End().
        public static Callout StartCallout(string name, Action<Callout> displayed = null)
        {
            Type type;
            lock (Callouts) type = Callouts[name];
            var callout = (Callout)Activator.CreateInstance(type);
            if (!callout.OnBeforeCalloutDisplayed()) return null;
            Game.DisplayNotification("~b~Callout:~w~ " + callout.CalloutMessage + " – " + callout.CalloutAdvisory);
            displayed?.Invoke(callout);
            GameFiber.StartNew(() =>
            {
                callout.OnCalloutAccepted();
                while (!callout.HasEnded)
                {
                    callout.Process();
                    GameFiber.Sleep(16);
                }
            });
            return callout;
        }
    }
}
