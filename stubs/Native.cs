// Stand-in for the RAGE Plugin Hook SDK's natives (namespace Rage.Native), not the real SDK. No game
// runs behind it: every call is recorded, and the few natives that belteMex waits on are carried out
// on the stand-in's entities; the rest return the type's default.
using System.Collections.Generic;
using System.Linq;

namespace Rage.Native
{
    public struct NativeArgument
    {
        public readonly object Value;
        private NativeArgument(object value) { Value = value; }

        public static implicit operator NativeArgument(bool value) => new NativeArgument(value);
        public static implicit operator NativeArgument(int value) => new NativeArgument(value);
        public static implicit operator NativeArgument(uint value) => new NativeArgument(value);
        public static implicit operator NativeArgument(float value) => new NativeArgument(value);
        public static implicit operator NativeArgument(string value) => new NativeArgument(value);
        public static implicit operator NativeArgument(Entity value) => new NativeArgument(value);
        public static implicit operator NativeArgument(Blip value) => new NativeArgument(value);
    }

    public static class NativeFunction
    {
        private static readonly List<(string Name, object[] Args)> Calls = new List<(string, object[])>();
        private static readonly HashSet<string> AnimDicts = new HashSet<string>();

        // Every native called so far, in order, for the tests to read.
        public static (string Name, object[] Args)[] Called { get { lock (Calls) return Calls.ToArray(); } }

        public static T CallByName<T>(string name, params NativeArgument[] args)
        {
            object[] values = args.Select(a => a.Value).ToArray();
            Ped ped = values.FirstOrDefault() as Ped;
            object result = null;
            lock (Calls)
            {
                Calls.Add((name, values));
                switch (name)
                {
                    case "REQUEST_ANIM_DICT": AnimDicts.Add((string)values[0]); break;
                    case "HAS_ANIM_DICT_LOADED": result = AnimDicts.Contains((string)values[0]); break;
                    case "SET_ENTITY_ON_GROUND_PROPERLY": result = (values[0] as Entity).Exists(); break;
                    case "SET_ENTITY_HEALTH": if (ped != null) ped.Health = (int)values[1]; break;
                    case "TASK_ENTER_VEHICLE": if (ped != null && values[1] is Vehicle v) ped.WarpIntoVehicle(v, -1); break;
                    case "TASK_COMBAT_PED": if (ped != null) ped.IsInCombat = true; break;
                    case "CLEAR_PED_TASKS_IMMEDIATELY": if (ped != null) { ped.Tasks.Clear(); ped.CurrentVehicle = null; } break;
                }
            }
            return result is T t ? t : default(T);
        }
    }
}
