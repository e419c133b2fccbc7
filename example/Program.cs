// Does the game's part: starts CarAlarm as the hook would, then takes the player's commands, one a line.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace CarAlarm.Example
{
    public static class Program
    {
        public static void Main()
        {
            // The script is constructed as the hook would do it, so its Settings come from
            // CarAlarm.ini beside its assembly and its Player is the one whose Character the
            // commands below move.
            CarAlarm script = new CarAlarm();
            Ped player = script.Player.Character;
            // Cars are numbered from 1 by their place in this list, both for the "in" command and
            // for the names printed below.
            List<Vehicle> cars = new List<Vehicle>();
            // Turns a Vehicle argument into "car N" so that recorded native calls print readably,
            // and passes any other argument through unchanged; a Vehicle missing from the list
            // would print as "car 0", because IndexOf gives -1.
            Func<object, object> name = item => item is Vehicle car ? "car " + (cars.IndexOf(car) + 1) : item;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                // The first word is the command; if an argument it needs is missing, indexing
                // throws and the catch below reports the line.
                string[] words = line.Split(' ');
                // The record of native calls is cleared first, so only the calls this one command
                // causes are printed.
                Function.Calls.Clear();
                try
                {
                    switch (words[0])
                    {
                        case "car":
                            // A new car appears at the player's position with its engine running,
                            // and the player becomes its driver.
                            cars.Add(new Vehicle { Position = player.Position, EngineRunning = true });
                            (player.CurrentVehicle = cars.Last()).Driver = player;
                            break;
                        case "in":
                            (player.CurrentVehicle = cars[int.Parse(words[1]) - 1]).Driver = player;
                            player.Position = player.CurrentVehicle.Position;
                            break;
                        case "out":
                            // On foot, CurrentVehicle is null, so this throws and the line is
                            // reported as not done.
                            player.CurrentVehicle.Driver = null;
                            player.CurrentVehicle.DoorsOpen = true;
                            player.CurrentVehicle = null;
                            break;
                        case "speed":
                            player.CurrentVehicle.Speed = float.Parse(words[1]);
                            break;
                        case "go":
                            // Z is left at 0, and a car the player sits in is carried along to the
                            // same spot.
                            player.Position = new Vector3 { X = float.Parse(words[1]), Y = float.Parse(words[2]) };
                            if (player.CurrentVehicle != null)
                            {
                                player.CurrentVehicle.Position = player.Position;
                            }
                            break;
                        case "key":
                            // For example, "Shift+Z" becomes "Shift,Z", which Enum.Parse reads as
                            // the flags Shift | Z, the same combination BindKey builds from its
                            // modifier flags.
                            script.PressKey((Keys)Enum.Parse(typeof(Keys), words[1].Replace('+', ',')));
                            break;
                        case "tick":
                            script.DoTick();
                            break;
                        default:
                            throw new ArgumentException();
                    }
                }
                catch
                {
                    // Any failure skips the printout, so the call record and car states are shown
                    // only for commands that completed.
                    Console.WriteLine("Can't do: " + line);
                    continue;
                }
                // Each native call is printed with its arguments, followed by the state of every
                // car.
                Function.Calls.ForEach(call => Console.WriteLine(call.Key + " " + string.Join(" ", call.Value.Select(name))));
                cars.ForEach(car => Console.WriteLine("{0}: at {1} {2}, speed {3}, {4}, doors {5}, engine {6}, interior light {7}{8}", name(car), car.Position.X, car.Position.Y, car.Speed,
                    car.DoorLock, car.DoorsOpen ? "open" : "closed", car.EngineRunning ? "on" : "off", car.InteriorLightOn ? "on" : "off", car.Blip == null ? "" : ", blip " + car.Blip.Name));
            }
        }
    }
}
