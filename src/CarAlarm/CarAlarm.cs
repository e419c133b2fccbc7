/*
 * Keeps a player-chosen car marked, and locks and alarms it from a once-a-second script tick. A
 * key press saves the vehicle the player is driving by attaching a map blip; the blip is the only
 * record of the saved car, and SavedVehicle reads the car back from it. Each tick locks the doors
 * when the saved car goes fast. It also arms or disarms the alarm by the player's distance from
 * the car once they have left it. It clears the lock on whatever vehicle the player last left.
 */
using System;
using System.IO;
using System.Reflection;
using System.Media;
using System.Windows.Forms;
using GTA;
using GTA.Native;

namespace CarAlarm
{
    /// <summary>
    /// Settings are read once in the constructor, so changes to the settings file only apply after
    /// the script is reloaded.
    /// </summary>
    public class CarAlarm : Script
    {
        private bool ForceLights;
        /// <summary>
        /// Left at float.MaxValue by default, so no distance can exceed it and the car never arms
        /// on its own unless DISTANCETOLOCK is set.
        /// </summary>
        private float DistanceToLock;
        private float DoorLockSpeed;
        /// <summary>
        /// True only between an arm and a disarm in RemoteLock; SetCar and UnsetCar reset it
        /// whenever they release a car.
        /// </summary>
        private bool Armed;
        /// <summary>
        /// Holds the saved car's state: null means no car is saved, and every check for a saved car
        /// tests this field.
        /// </summary>
        private Blip SavedVehicleBlip;
        /// <summary>
        /// Set at the end of each tick while the player sits in any vehicle, and cleared in
        /// DoorLockBasedOnSpeed once they are out of it.
        /// </summary>
        private Vehicle LastVehicle;

        // Constructor
        public CarAlarm()
        {
            // Read settings
            // Default speed is ~289 km/h = ~80 m/s = ~180 mph
            this.DoorLockSpeed = this.Settings.GetValueFloat("LOCKSPEED", "CARALARM", 80.27778F);
            this.DistanceToLock = this.Settings.GetValueFloat("DISTANCETOLOCK", "CARALARM", float.MaxValue);
            this.Armed = false;
            this.SavedVehicleBlip = null;
            this.LastVehicle = null;

            // It seems to be nessesary to force the lights when closing doors
            this.ForceLights = this.Settings.GetValueBool("FORCELIGHTS", "CARALARM", false);

            // Set the tick to 1s
            this.Interval = 1000;
            this.Tick += new EventHandler(this.CarAlarm_Tick);

            // Read/Bind key
            this.BindKey(this.Settings.GetValueKey("SAVEKEY", "CARALARM", Keys.Z), this.SetCar);
            // The same key is bound a second time, with the first of three modifier flags set, so
            // the modified press runs UnsetCar while the plain press runs SetCar.
            this.BindKey(this.Settings.GetValueKey("SAVEKEY", "CARALARM", Keys.Z), true, false, false, this.UnsetCar);

            this.Log("CarAlarm", "Started");
        }

        // Properties
        private Vehicle SavedVehicle
        {
            // Reads the car back from the blip's attached item, so it turns null as soon as the
            // blip field is cleared.
            get { return (this.SavedVehicleBlip == null) ? null : (Vehicle)this.SavedVehicleBlip.GetAttachedItem(); }
        }

        private Vehicle CurrentVehicle
        {
            get { return (!this.Player.Character.isInVehicle()) ? null : this.Player.Character.CurrentVehicle; }
        }

        // Methods
        private void Play(string sound)
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                // The resource name is built from the sound name, so "lockremote" looks up
                // "CarAlarm.lockremote.wav"; a missing resource ends in the catch below.
                Stream stream = assembly.GetManifestResourceStream("CarAlarm." + sound + ".wav");
                SoundPlayer soundPlayer = new SoundPlayer(stream);
                soundPlayer.Play();
            }
            catch (Exception e)
            {
                this.Log("Play", e.Message);
            }
        }

        private void Log(string methodName, string message)
        {
            try
            {
                // Null or empty messages write nothing, and the empty catch below keeps a logging
                // failure from reaching the caller.
                if (!string.IsNullOrEmpty(message))
                {
                    using (StreamWriter sw = File.AppendText(Game.InstallFolder + "\\scripts\\CarAlarm.log"))
                    {
                        // Each entry is one line in the form "time @ method - message".
                        sw.WriteLine(DateTime.Now + " @ " + methodName + " - " + message);
                        sw.Close();
                    }
                }
            }
            catch { }
        }

        private void SetCar()
        {
            try
            {
                if (this.Player.Character.isInVehicle() && this.Player == this.CurrentVehicle.GetPedOnSeat(VehicleSeat.Driver))
                {
                    // A car that is already saved is released first: it is unmarked, unlocked and
                    // disarmed, and its blip is deleted. Saving the same car again therefore drops
                    // it and marks it anew.
                    if (this.SavedVehicle != null)
                    {
                        Function.Call("SET_CAR_AS_MISSION_CAR", new Parameter[] { this.SavedVehicle, false });
                        this.SavedVehicle.DoorLock = DoorLock.None;
                        Function.Call("SET_VEH_ALARM", new Parameter[] { this.SavedVehicle, false });
                        this.Armed = false;
                        this.SavedVehicleBlip.Delete();
                    }

                    // The car is marked as a mission car before its blip is made, and the new blip
                    // then becomes the saved-car record.
                    Function.Call("SET_CAR_AS_MISSION_CAR", new Parameter[] { this.CurrentVehicle, true });
                    this.SavedVehicleBlip = this.CurrentVehicle.AttachBlip();
                    this.SavedVehicleBlip.Color = BlipColor.White;
                    this.SavedVehicleBlip.Display = BlipDisplay.ArrowAndMap;
                    this.SavedVehicleBlip.Name = "Your car";
                }
            }
            catch (Exception e)
            {
                this.Log("SetCar", e.Message);
            }
        }

        private void UnsetCar()
        {
            try
            {
                if (this.SavedVehicle != null)
                {
                    Function.Call("SET_CAR_AS_MISSION_CAR", new Parameter[] { this.SavedVehicle, false });
                    this.SavedVehicle.DoorLock = DoorLock.None;
                    Function.Call("FORCE_CAR_LIGHTS", new Parameter[] { this.SavedVehicle, 0 });
                    Function.Call("SET_VEH_INDICATORLIGHTS", new Parameter[] { this.SavedVehicle, false });
                    Function.Call("SET_VEH_ALARM", new Parameter[] { this.SavedVehicle, false });
                    this.Armed = false;
                    this.SavedVehicleBlip.Delete();
                    // Clearing the field makes SavedVehicle null, which stops the tick from
                    // calling RemoteLock for this car.
                    this.SavedVehicleBlip = null;
                }
            }
            catch (Exception e)
            {
                this.Log("UnsetCar", e.Message);
            }
        }

        private void DoorLockBasedOnSpeed()
        {
            try
            {
                // If the player drives the saved vehicle
                if (this.SavedVehicleBlip != null && this.Player.Character.isInVehicle(this.SavedVehicle) && this.Player == this.SavedVehicle.GetPedOnSeat(VehicleSeat.Driver))
                {
                    if (this.ForceLights)
                    {
                        Function.Call("FORCE_CAR_LIGHTS", new Parameter[] { this.CurrentVehicle, 2 });
                    }

                    // Testing the current lock keeps the doors from being closed and the sound
                    // from playing on every tick while the car stays above the speed.
                    if (this.CurrentVehicle.Speed > this.DoorLockSpeed && this.CurrentVehicle.DoorLock != DoorLock.CantLeaveIncCjX)
                    {
                        this.CurrentVehicle.CloseAllDoors();
                        this.CurrentVehicle.DoorLock = DoorLock.CantLeaveIncCjX;
                        this.Play("doorlockinside");
                    }
                }

                // Reset the last vehicle
                if (this.LastVehicle != null && !this.Player.Character.isInVehicle(this.LastVehicle))
                {
                    this.LastVehicle.DoorLock = DoorLock.None;
                    this.LastVehicle = null;
                }
            }
            catch (Exception e)
            {
                this.Log("DoorLockBasedOnSpeed", e.Message);
            }
        }

        private void RemoteLock()
        {
            try
            {
                if (this.SavedVehicleBlip != null && !this.Player.Character.isInVehicle(this.SavedVehicle) && this.DistanceToLock != 289)
                {
                    // Arm if distance is big
                    if (!this.Armed && this.Player.Character.Position.DistanceTo(this.SavedVehicle.Position) > this.DistanceToLock)
                    {
                        this.SavedVehicle.CloseAllDoors();
                        this.SavedVehicle.DoorLock = DoorLock.PickedShutUp;
                        this.SavedVehicle.EngineRunning = false;
                        Function.Call("FORCE_CAR_LIGHTS", new Parameter[] { this.SavedVehicle, 0 });
                        this.Play("lockremote");
                        Function.Call("SET_VEH_INDICATORLIGHTS", new Parameter[] { this.SavedVehicle, true });
                        // These waits pause the script inside the tick to flash the indicators
                        // twice, 525 ms in all, which is still shorter than the 1000 ms interval.
                        this.Wait(150);
                        Function.Call("SET_VEH_INDICATORLIGHTS", new Parameter[] { this.SavedVehicle, false });
                        this.Wait(175);
                        Function.Call("SET_VEH_INDICATORLIGHTS", new Parameter[] { this.SavedVehicle, true });
                        this.Wait(200);
                        Function.Call("SET_VEH_INDICATORLIGHTS", new Parameter[] { this.SavedVehicle, false });
                        Function.Call("SET_VEH_ALARM", new Parameter[] { this.SavedVehicle, true });
                        // This branch only runs while Armed is false, so the toggle always sets it
                        // to true here.
                        this.Armed = !this.Armed;
                    }
                    else
                    {
                        // Disarm if close again
                        if (this.Armed && this.Player.Character.Position.DistanceTo(this.SavedVehicle.Position) < this.DistanceToLock)
                        {
                            this.SavedVehicle.DoorLock = DoorLock.None;
                            this.SavedVehicle.InteriorLightOn = true;
                            Function.Call("FORCE_CAR_LIGHTS", new Parameter[] { this.SavedVehicle, 2 });
                            this.SavedVehicle.EngineRunning = true;
                            this.Play("unlockremote");
                            Function.Call("SET_VEH_INDICATORLIGHTS", new Parameter[] { this.SavedVehicle, true });
                            this.Wait(175);
                            Function.Call("SET_VEH_INDICATORLIGHTS", new Parameter[] { this.SavedVehicle, false });
                            Function.Call("SET_VEH_ALARM", new Parameter[] { this.SavedVehicle, false });
                            // This branch only runs while Armed is true, so the toggle always sets
                            // it to false here.
                            this.Armed = !this.Armed;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                this.Log("RemoteLock", e.Message);
            }
        }

        // Events
        private void CarAlarm_Tick(object sender, EventArgs e)
        {
            // It runs before LastVehicle is updated below, so a vehicle the player left since the
            // last tick is still recorded and gets unlocked.
            this.DoorLockBasedOnSpeed();

            // RemoteLock repeats this check itself, so the outer test only skips the call when no
            // car is saved or the player sits in it.
            if (this.SavedVehicleBlip != null && !this.Player.Character.isInVehicle(this.SavedVehicle))
            {
                this.RemoteLock();
            }

            if (this.Player.Character.isInVehicle())
            {
                this.LastVehicle = this.CurrentVehicle;
            }
        }
    }
}
