// Stand-in for the RAGE Plugin Hook SDK (namespace Rage), not the real SDK: only the members that
// belteMex, its example and its tests call, written from those calls. No game runs behind it: what
// the game would show is written to standard output, a line each, and entities keep their state here.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace Rage
{
    public struct Vector3
    {
        public float X, Y, Z;
        public static readonly Vector3 Zero = new Vector3(0f, 0f, 0f);

        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }

        public static float Distance(Vector3 a, Vector3 b)
            => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y) + (a.Z - b.Z) * (a.Z - b.Z));

        public static bool operator ==(Vector3 a, Vector3 b) => a.X == b.X && a.Y == b.Y && a.Z == b.Z;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object o) => o is Vector3 v && v == this;
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 31) ^ (Z.GetHashCode() * 17);
    }

    public struct Model
    {
        public Model(string name)
        {
            Name = name;
            uint h = 0; // the game's one-at-a-time hash of the lower-case name
            foreach (char c in (name ?? "").ToLowerInvariant()) { h += c; h += h << 10; h ^= h >> 6; }
            h += h << 3; h ^= h >> 11; h += h << 15;
            Hash = h;
        }

        public string Name { get; }
        public uint Hash { get; }
        public bool IsValid => !string.IsNullOrEmpty(Name);
        /// <summary>
        /// Returns at once in this stub, unlike RAGE Plugin Hook, where it requests the model and
        /// waits until the game has loaded it.
        /// </summary>
        public void LoadAndWait() { }
    }

    public static class Game
    {
        private static readonly HashSet<Keys> Held = new HashSet<Keys>();
        private static readonly List<string> Shown = new List<string>();
        private static readonly Dictionary<string, (string Text, DateTime Until)> OnScreen = new Dictionary<string, (string, DateTime)>();

        public static Player LocalPlayer { get; } = new Player();

        public static void DisplaySubtitle(string text, int duration) => Show("subtitle", text, duration);
        public static void DisplayNotification(string text) => Show("notification", text);
        public static void DisplayHelp(string text) => Show("help", text, 1000);
        /// <summary>
        /// RAGE Plugin Hook writes this to its log, not the screen; here it becomes a "[log]" line
        /// in Lines and on standard output, which is how tests see the ChillNPCAI personas.
        /// </summary>
        public static void LogTrivial(string text) => Show("log", text);
        public static bool IsKeyDown(Keys key) { lock (Held) return Held.Contains(key); }

        // The stand-in's keyboard, pressed by the example and the tests.
        public static void SetKeyDown(Keys key, bool down) { lock (Held) { if (down) Held.Add(key); else Held.Remove(key); } }

        // Every line shown so far, tagged with its kind, as standard output has it.
        public static string[] Lines { get { lock (Shown) return Shown.ToArray(); } }

        // A subtitle stays on screen for its duration, a help text while it is shown again within a
        // second: shown again meanwhile, it is the same line.
        internal static void Show(string kind, string text, int gameMilliseconds = 0)
        {
            lock (Shown)
            {
                DateTime now = DateTime.Now;
                bool onScreen = OnScreen.TryGetValue(kind, out var shown) && shown.Text == text && now < shown.Until;
                if (gameMilliseconds > 0) OnScreen[kind] = (text, now.AddMilliseconds(Math.Max(100, gameMilliseconds * GameFiber.TimeScale)));
                if (onScreen) return;
                Shown.Add("[" + kind + "] " + text);
                Console.WriteLine("[" + kind + "] " + text);
            }
        }
    }

    public class Player
    {
        public Ped Character { get; } = new Ped(new Model("player_zero"), Vector3.Zero, 0f);
    }

    public static class GameFiber
    {
        // Real time per game time: 1 plays in real time, 0.01 a hundred times faster.
        public static float TimeScale = 1f;

        /// <summary>
        /// Runs the delegate on a background thread and returns no fiber, unlike RAGE Plugin Hook,
        /// whose fibers take turns on the game thread; here fibers truly run at the same time.
        /// </summary>
        public static void StartNew(ThreadStart start)
        {
            new Thread(() =>
            {
                try { start(); }
                catch (ThreadAbortException) { } // the program is closing
                catch (Exception ex) { Game.Show("error", ex.ToString()); }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Unlike RAGE Plugin Hook, the wait is scaled by TimeScale with at least 1 ms, so 9000 at
        /// a scale of 0.01 sleeps 90 ms.
        /// </summary>
        public static void Sleep(int milliseconds) => Thread.Sleep(Math.Max(1, (int)(milliseconds * TimeScale)));
    }

    public abstract class Entity
    {
        private static readonly List<Entity> All = new List<Entity>();

        protected Entity(Model model, Vector3 position, float heading)
        {
            Model = model;
            Position = position;
            Heading = heading;
            lock (All) All.Add(this);
        }

        public Model Model { get; }
        public Vector3 Position { get; set; }
        public float Heading { get; }
        public bool IsPersistent { get; set; }
        public bool IsValid() { lock (All) return All.Contains(this); }
        public void Dismiss() => IsPersistent = false;
        public void Delete() { lock (All) All.Remove(this); }

        internal static T[] AllOf<T>() { lock (All) return All.OfType<T>().ToArray(); }
    }

    public static class EntityExtensions
    {
        public static bool Exists(this Entity entity) => entity != null && entity.IsValid();
    }

    public class Ped : Entity
    {
        public Ped(Model model, Vector3 position, float heading) : base(model, position, heading)
        {
            MaxHealth = Health = 200;
            Tasks = new TaskInvoker(this);
        }

        public bool BlockPermanentEvents { get; set; }
        public bool KeepTasks { get; set; }
        public int Health { get; set; }
        public int MaxHealth { get; set; }
        public bool IsDead => Health <= 0;
        public bool IsAlive => !IsDead;
        public bool IsInCombat { get; internal set; }
        public Vehicle CurrentVehicle { get; internal set; }
        public TaskInvoker Tasks { get; }

        public Blip AttachBlip() => new Blip(this);
        /// <summary>
        /// atGetIn is ignored, so a ped that is still getting in never counts, though RAGE Plugin
        /// Hook counts it when atGetIn is true.
        /// </summary>
        public bool IsInVehicle(Vehicle vehicle, bool atGetIn) => vehicle != null && CurrentVehicle == vehicle;

        public void WarpIntoVehicle(Vehicle vehicle, int seat)
        {
            CurrentVehicle = vehicle;
            Position = vehicle.Position;
        }
    }

    // A new task replaces the ped's fight.
    public class TaskInvoker
    {
        private readonly Ped ped;
        internal TaskInvoker(Ped ped) { this.ped = ped; }
        /// <summary>
        /// Wander and Clear only end the ped's fight here, where RAGE Plugin Hook gives the ped a
        /// game task or clears its tasks.
        /// </summary>
        public void Wander() => ped.IsInCombat = false;
        public void Clear() => ped.IsInCombat = false;
    }

    public class Vehicle : Entity
    {
        public Vehicle(Model model, Vector3 position, float heading) : base(model, position, heading) { }
    }

    public class Blip
    {
        private static readonly List<Blip> All = new List<Blip>();
        private static int routes;
        private readonly Vector3 position;
        private bool deleted;

        public Blip(Vector3 position) : this(position, 0f) { }
        /// <summary>
        /// The radius is ignored, so this is a plain point blip rather than the area that RAGE
        /// Plugin Hook draws.
        /// </summary>
        public Blip(Vector3 position, float radius) { this.position = position; Add(); }
        internal Blip(Entity entity) { Entity = entity; Add(); }

        public Entity Entity { get; }
        public Vector3 Position => Entity != null ? Entity.Position : position;
        public Color Color { get; set; }
        public float Scale { get; set; } = 1f;
        public float Alpha { get; set; } = 1f;
        // 0 without a route, else the order in which routes were set: the newest is the GPS's
        public int RouteOrder { get; private set; }

        public void EnableRoute(Color color) => RouteOrder = Interlocked.Increment(ref routes);
        public bool IsValid() => !deleted && (Entity == null || Entity.IsValid());
        public void Delete() { deleted = true; lock (All) All.Remove(this); }

        internal static Blip[] Current() { lock (All) return All.Where(b => b.IsValid()).ToArray(); }
        private void Add() { lock (All) All.Add(this); }
    }

    public static class World
    {
        public static Ped[] GetAllPeds() => Entity.AllOf<Ped>();
        public static Vehicle[] GetAllVehicles() => Entity.AllOf<Vehicle>();
        public static Blip[] GetAllBlips() => Blip.Current();
    }

    // Reads a settings file of [Section] heads and Key=Value lines; what is missing reads as the default.
    public class InitializationFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public InitializationFile(string path)
        {
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                int eq = line.IndexOf('=');
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (eq > 0 && !line.StartsWith(";")) values[section + "/" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        public T ReadEnum<T>(string section, string key, T defaultValue) where T : struct
            => values.TryGetValue(section + "/" + key, out var s) && Enum.TryParse(s, true, out T v) ? v : defaultValue;

        public float ReadSingle(string section, string key, float defaultValue)
            => values.TryGetValue(section + "/" + key, out var s)
               && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float f) ? f : defaultValue;
    }
}
