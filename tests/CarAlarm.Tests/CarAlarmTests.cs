using System.IO;
using System.Linq;
using System.Windows.Forms;
using GTA;
using GTA.Native;
using Xunit;

namespace CarAlarm.Tests
{
    // Drives the real script through the game's side of the stand-in, with the shipped CarAlarm.ini
    public class CarAlarmTests
    {
        /// <summary>
        /// xUnit creates a new instance of the class for every test, so each test gets its own
        /// script.
        /// </summary>
        private readonly CarAlarm script;

        public CarAlarmTests()
        {
            // Deleting the log means the "Started" check reads only what this test's script wrote.
            File.Delete(this.LogPath);
            // Calls is static and shared by every test, so it must be cleared before each one;
            // otherwise an assertion such as Assert.Empty would see calls from earlier tests.
            Function.Calls.Clear();
            this.script = new CarAlarm();
        }

        private string LogPath => Game.InstallFolder + "\\scripts\\CarAlarm.log";

        private Vehicle Drive(Vehicle vehicle)
        {
            vehicle.Driver = this.script.Player.Character;
            this.script.Player.Character.CurrentVehicle = vehicle;
            return vehicle;
        }

        private Vehicle SaveNewCar()
        {
            Vehicle vehicle = this.Drive(new Vehicle());
            // Z with no modifier is the key these tests treat as the save key.
            this.script.PressKey(Keys.Z);
            return vehicle;
        }

        /// <summary>
        /// The car stays at the origin, so moving the player to X 31 puts them 31 units away; the
        /// tick beforehand lets the script see the player still inside first.
        /// </summary>
        private Vehicle WalkAwayFromSavedCar()
        {
            Vehicle vehicle = this.SaveNewCar();
            this.script.DoTick();
            vehicle.DoorsOpen = true;
            vehicle.EngineRunning = true;
            this.script.Player.Character.CurrentVehicle = null;
            this.script.Player.Character.Position = new Vector3 { X = 31 };
            this.script.DoTick();
            return vehicle;
        }

        /// <summary>
        /// SequenceEqual compares the arguments with Equals, so a Vehicle must be the same
        /// instance, while boxed bools and ints match by value.
        /// </summary>
        private static bool Called(string name, params object[] arguments) => Function.Calls.Any(call => call.Key == name && call.Value.SequenceEqual(arguments));

        [Fact]
        public void SaveKeyAsDriverSavesTheCarAndStartWasLogged()
        {
            Vehicle vehicle = this.SaveNewCar();

            Assert.True(Called("SET_CAR_AS_MISSION_CAR", vehicle, true));
            Assert.Equal("Your car", vehicle.Blip.Name);
            Assert.Equal(BlipColor.White, vehicle.Blip.Color);
            Assert.Equal(BlipDisplay.ArrowAndMap, vehicle.Blip.Display);
            Assert.Contains("CarAlarm - Started", File.ReadAllText(this.LogPath));
        }

        [Fact]
        public void SaveKeyOnFootSavesNothing()
        {
            this.script.PressKey(Keys.Z);

            // On foot, the save key must cause no native call at all.
            Assert.Empty(Function.Calls);
        }

        [Fact]
        public void SavingASecondCarReleasesTheFirstEvenWhenArmed()
        {
            Vehicle first = this.WalkAwayFromSavedCar();
            Vehicle second = this.SaveNewCar();
            this.script.Player.Character.CurrentVehicle = null;
            this.script.DoTick();

            Assert.True(Called("SET_CAR_AS_MISSION_CAR", first, false));
            Assert.Equal(DoorLock.None, first.DoorLock);
            Assert.True(Called("SET_VEH_ALARM", first, false));
            Assert.Null(first.Blip);
            Assert.Equal("Your car", second.Blip.Name);
            Assert.Equal(DoorLock.PickedShutUp, second.DoorLock);
        }

        [Fact]
        public void ShiftSaveKeyReleasesTheCar()
        {
            Vehicle vehicle = this.SaveNewCar();
            // This lock is set by hand so the test can check that releasing the car resets it to
            // None.
            vehicle.DoorLock = DoorLock.CantLeaveIncCjX;
            this.script.PressKey(Keys.Shift | Keys.Z);

            Assert.True(Called("SET_CAR_AS_MISSION_CAR", vehicle, false));
            Assert.Equal(DoorLock.None, vehicle.DoorLock);
            Assert.True(Called("FORCE_CAR_LIGHTS", vehicle, 0));
            Assert.True(Called("SET_VEH_INDICATORLIGHTS", vehicle, false));
            Assert.True(Called("SET_VEH_ALARM", vehicle, false));
            Assert.Null(vehicle.Blip);
        }

        [Fact]
        public void DrivingTheSavedCarFastLocksItUntilThePlayerIsOut()
        {
            Vehicle vehicle = this.SaveNewCar();
            vehicle.DoorsOpen = true;
            // 81 is above the lock threshold; the next test shows that 80 is not.
            vehicle.Speed = 81;
            this.script.DoTick();

            Assert.False(vehicle.DoorsOpen);
            Assert.Equal(DoorLock.CantLeaveIncCjX, vehicle.DoorLock);

            this.script.Player.Character.CurrentVehicle = null;
            this.script.DoTick();

            Assert.Equal(DoorLock.None, vehicle.DoorLock);
        }

        [Fact]
        public void DrivingSlowOrAnotherCarLocksNothing()
        {
            Vehicle saved = this.SaveNewCar();
            saved.Speed = 80;
            this.script.DoTick();

            Assert.Equal(DoorLock.None, saved.DoorLock);

            // This other car goes fast enough, but only the saved car gets locked.
            Vehicle other = this.Drive(new Vehicle { Speed = 81 });
            this.script.DoTick();

            Assert.Equal(DoorLock.None, other.DoorLock);
        }

        [Fact]
        public void TheSoundsThatPlayAsksForAreInTheAssembly()
        {
            foreach (string sound in new[] { "doorlockinside", "lockremote", "unlockremote" })
            {
                // Embedded resource names are the namespace prefix plus the file name, and
                // GetManifestResourceStream returns null when no resource has that name.
                Assert.NotNull(typeof(CarAlarm).Assembly.GetManifestResourceStream("CarAlarm." + sound + ".wav"));
            }
        }

        [Fact]
        public void FarFromTheSavedCarItArmsAndStaysLocked()
        {
            Vehicle vehicle = this.WalkAwayFromSavedCar();
            this.script.DoTick();
            this.script.DoTick();

            Assert.False(vehicle.DoorsOpen);
            Assert.Equal(DoorLock.PickedShutUp, vehicle.DoorLock);
            Assert.False(vehicle.EngineRunning);
            Assert.True(Called("FORCE_CAR_LIGHTS", vehicle, 0));
            // The call record is not cleared after WalkAwayFromSavedCar, so the count covers every
            // tick since the script was constructed.
            Assert.Equal(2, Function.Calls.Count(call => call.Key == "SET_VEH_INDICATORLIGHTS" && (bool)call.Value[1]));
            Assert.True(Called("SET_VEH_ALARM", vehicle, true));
        }

        [Fact]
        public void BackWithinDistanceTheSavedCarDisarms()
        {
            Vehicle vehicle = this.WalkAwayFromSavedCar();
            // Clearing here limits the assertions to calls caused by the player coming back.
            Function.Calls.Clear();
            // At X 29 the player is 29 units from the car at the origin, inside the distance that
            // X 31 was outside of.
            this.script.Player.Character.Position = new Vector3 { X = 29 };
            this.script.DoTick();

            Assert.Equal(DoorLock.None, vehicle.DoorLock);
            Assert.True(vehicle.InteriorLightOn);
            Assert.True(Called("FORCE_CAR_LIGHTS", vehicle, 2));
            Assert.True(vehicle.EngineRunning);
            Assert.True(Called("SET_VEH_ALARM", vehicle, false));
        }
    }
}
