// Stand-in for GTA IV's .NET ScriptHook and the game world behind it: only the members CarAlarm calls.
// What the game holds is plain state; the game's side sets it, presses keys and ticks the script.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace GTA
{
    public enum VehicleSeat { Driver }
    public enum DoorLock { None, CantLeaveIncCjX, PickedShutUp }
    public enum BlipColor { White }
    public enum BlipDisplay { ArrowAndMap }

    public class Script
    {
        private readonly Dictionary<Keys, Action> boundKeys = new Dictionary<Keys, Action>();
        public readonly SettingsFile Settings;
        public Player Player = new Player();
        public int Interval;
        public event EventHandler Tick;

        // <script class name>.ini beside the script's assembly, not its shadow copy
        public Script() => this.Settings = new SettingsFile(Path.Combine(Path.GetDirectoryName(new Uri(this.GetType().Assembly.CodeBase).LocalPath), this.GetType().Name + ".ini"));

        public void BindKey(Keys key, Action method) => this.BindKey(key, false, false, false, method);

        public void BindKey(Keys key, bool shift, bool ctrl, bool alt, Action method)
        {
            this.boundKeys[key | (shift ? Keys.Shift : 0) | (ctrl ? Keys.Control : 0) | (alt ? Keys.Alt : 0)] = method;
        }

        /// <summary>
        /// Here Wait only sleeps the calling thread, so no key or tick reaches the script during
        /// it, unlike the real hook, where the game keeps running while a script waits.
        /// </summary>
        public void Wait(int ms) => Thread.Sleep(ms);

        // The game's side: a key with its modifier flags, and one tick
        public void PressKey(Keys keys)
        {
            Action method;
            if (this.boundKeys.TryGetValue(keys, out method))
            {
                method();
            }
        }

        public void DoTick() => this.Tick?.Invoke(this, EventArgs.Empty);
    }

    public class SettingsFile
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public SettingsFile(string path)
        {
            string category = "";
            foreach (string line in File.Exists(path) ? File.ReadAllLines(path) : new string[0])
            {
                string[] pair = line.Split('=');
                if (pair.Length == 2)
                {
                    this.values[category + "/" + pair[0].Trim()] = pair[1].Trim();
                }
                else if (line.Trim().StartsWith("["))
                {
                    category = line.Trim().Trim('[', ']');
                }
            }
        }

        private T GetValue<T>(string name, string category, T defaultValue, Func<string, T> parse)
        {
            string value;
            return this.values.TryGetValue(category + "/" + name, out value) ? parse(value) : defaultValue;
        }

        public float GetValueFloat(string name, string category, float defaultValue) => this.GetValue(name, category, defaultValue, value => float.Parse(value, CultureInfo.InvariantCulture));
        public bool GetValueBool(string name, string category, bool defaultValue) => this.GetValue(name, category, defaultValue, bool.Parse);
        public Keys GetValueKey(string name, string category, Keys defaultValue) => this.GetValue(name, category, defaultValue, value => (Keys)Enum.Parse(typeof(Keys), value, true));
    }

    public static class Game
    {
        public static string InstallFolder => AppDomain.CurrentDomain.BaseDirectory;
    }

    public class Player
    {
        public Ped Character = new Ped();

        public static bool operator ==(Player player, Ped ped) => player.Character == ped;
        public static bool operator !=(Player player, Ped ped) => player.Character != ped;
    }

    public class Ped
    {
        public Vector3 Position;
        public Vehicle CurrentVehicle;

        public bool isInVehicle() => this.CurrentVehicle != null;
        public bool isInVehicle(Vehicle vehicle) => this.CurrentVehicle != null && this.CurrentVehicle == vehicle;
    }

    public class Vehicle
    {
        public Vector3 Position;
        public float Speed;
        public DoorLock DoorLock;
        public bool DoorsOpen;
        public bool EngineRunning;
        public bool InteriorLightOn;
        public Ped Driver;
        public Blip Blip;

        public void CloseAllDoors() => this.DoorsOpen = false;
        public Ped GetPedOnSeat(VehicleSeat seat) => seat == VehicleSeat.Driver ? this.Driver : null;
        public Blip AttachBlip() => this.Blip = new Blip { Vehicle = this };
    }

    public class Blip
    {
        public Vehicle Vehicle;
        public BlipColor Color;
        public BlipDisplay Display;
        public string Name;

        public object GetAttachedItem() => this.Vehicle;
        public void Delete() => this.Vehicle.Blip = null;
    }

    public struct Vector3
    {
        public float X, Y, Z;

        public float DistanceTo(Vector3 other) => (float)Math.Sqrt(Math.Pow(this.X - other.X, 2) + Math.Pow(this.Y - other.Y, 2) + Math.Pow(this.Z - other.Z, 2));
    }
}

namespace GTA.Native
{
    public class Parameter
    {
        public object Value;

        public static implicit operator Parameter(Vehicle value) => new Parameter { Value = value };
        public static implicit operator Parameter(bool value) => new Parameter { Value = value };
        public static implicit operator Parameter(int value) => new Parameter { Value = value };
    }

    public static class Function
    {
        // Each native call by name with its arguments, for the game's side to read
        public static readonly List<KeyValuePair<string, object[]>> Calls = new List<KeyValuePair<string, object[]>>();

        /// <summary>
        /// Unlike the real hook, which runs the named game native, this only records the name and
        /// argument values.
        /// </summary>
        public static void Call(string name, params Parameter[] parameters) => Calls.Add(new KeyValuePair<string, object[]>(name, Array.ConvertAll(parameters, parameter => parameter.Value)));
    }
}
