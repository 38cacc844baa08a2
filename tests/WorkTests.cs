/*
 * Checks how the mod reads and writes work flags in cars' key-value objects and drives locomotive
 * controls. Tests set locomotives running through the game's orders and control helpers, set mow
 * flags with SetFlag, run frames and read the results back through fresh helpers.
 * StateManager.IsHost switches between host and client. The tests cover the Badger's e-stop
 * reaching locomotives coupled through other cars but not one standing apart, and the dig, link
 * and pose flags passing between the Badger and a ditcher coupled directly to it.
 */
using Game.Messages;
using Game.State;
using KeyValue.Runtime;
using Model;
using Model.AI;
using UI.EngineControls;
using Xunit;

namespace ModernMowCabMap.Tests
{
    public class WorkTests : LoadedWorld
    {
        /// <summary>
        /// Tuple order is orders mode, throttle, reverser, train brake, locomotive brake. Stopped
        /// means orders off, throttle and reverser at 0, and both brakes fully on.
        /// </summary>
        static readonly (AutoEngineerMode, float, float, float, float) Running = (AutoEngineerMode.Road, 1f, 1f, 0f, 0f);
        static readonly (AutoEngineerMode, float, float, float, float) Stopped = (AutoEngineerMode.Off, 0f, 0f, 1f, 1f);

        /// <summary>
        /// The brakes stay at their starting 0, so a driven locomotive reads as Running.
        /// </summary>
        static void Drive(BaseLocomotive loco)
        {
            new AutoEngineerOrdersHelper(loco, new AutoEngineerPersistence(loco.KeyValueObject)).SetOrdersValue(AutoEngineerMode.Road);
            var controls = new LocomotiveControlHelper(loco);
            controls.Throttle = 1f;
            controls.Reverser = 1f;
        }

        /// <summary>
        /// New helpers are built for each read; they keep nothing of their own, so they see
        /// whatever earlier helpers wrote to the locomotive and its key-value object.
        /// </summary>
        static (AutoEngineerMode, float, float, float, float) State(BaseLocomotive loco)
        {
            var c = new LocomotiveControlHelper(loco);
            return (new AutoEngineerPersistence(loco.KeyValueObject).Orders.Mode, c.Throttle, c.Reverser, c.TrainBrake, c.LocomotiveBrake);
        }

        /// <summary>
        /// A key never set reads as an empty value, and BoolValue is true only for a stored true,
        /// so unset flags read false.
        /// </summary>
        static bool Flag(Car car, string key) { return car.KeyValueObject[key].BoolValue; }

        static (bool, bool, bool) LinkDigPose(Car ditcher) { return (Flag(ditcher, "mow.enabled"), Flag(ditcher, "mow.dig"), Flag(ditcher, "mow.pose")); }

        static void SetFlag(Car car, string key, bool on) { car.KeyValueObject[key] = Value.Bool(on); }

        /// <summary>
        /// The car is only listed in the train controller; coupling is left to the test.
        /// </summary>
        Car AddCar(string id, string definition)
        {
            var car = new Car { id = id, DefinitionInfo = new CarDefinitionInfo { Identifier = definition } };
            World.Trains.Cars.Add(car);
            return car;
        }

        [Fact]
        public void TheEStopHoldsEveryCoupledLocomotiveOnTheHost()
        {
            // Badger's B end: a flat car, then a second locomotive; a third stands apart.
            var flat = AddCar("flat", "flat");
            // The cut runs locomotive, Badger, flat, far, so far is two couplings from the
            // Badger's B end.
            var far = new BaseLocomotive { id = "far" };
            var apart = new BaseLocomotive { id = "apart" };
            World.Trains.Cars.AddRange(new Car[] { far, apart });
            World.Badger.Couple(Car.LogicalEnd.B, flat, Car.LogicalEnd.A);
            flat.Couple(Car.LogicalEnd.B, far, Car.LogicalEnd.A);
            foreach (var loco in new[] { World.Locomotive, far, apart })
            {
                Drive(loco);
            }
            World.Run(0.5f);
            Assert.Equal(Running, State(World.Locomotive));

            // Within 0.3 s both locomotives of the cut go to Stopped, while apart, never coupled,
            // keeps running.
            SetFlag(World.Badger, "mow.estop", true);
            World.Run(0.3f);
            Assert.Equal(Stopped, State(World.Locomotive));
            Assert.Equal(Stopped, State(far));
            Assert.Equal(Running, State(apart));

            // Throttle put back on far while the flag stays set is pulled back to Stopped, so the
            // stop is held rather than applied once.
            new LocomotiveControlHelper(far).Throttle = 1f;
            World.Run(0.3f);
            Assert.Equal(Stopped, State(far));
        }

        [Fact]
        public void OnAClientTheEStopLeavesTheControlsAlone()
        {
            // Set to client before driving, so even 0.5 s of frames leave the controls as Drive
            // set them.
            StateManager.IsHost = false;
            Drive(World.Locomotive);
            SetFlag(World.Badger, "mow.estop", true);
            World.Run(0.5f);
            Assert.Equal(Running, State(World.Locomotive));
        }

        [Fact]
        public void DiggingIsCarriedBetweenBadgerAndDitcher()
        {
            // Coupled directly to the Badger's B end, with its link already enabled.
            var ditcher = AddCar("ditcher", "sysato/mow-badger-ditcher");
            SetFlag(ditcher, "mow.enabled", true);
            World.Badger.Couple(Car.LogicalEnd.B, ditcher, Car.LogicalEnd.A);

            // As a client, the mod leaves the Badger's dig flag unset.
            StateManager.IsHost = false;
            World.Run(0.3f);
            Assert.False(Flag(World.Badger, "mow.dig"));

            // On the host, a newly coupled ditcher's link turns the Badger's dig on.
            StateManager.IsHost = true;
            World.Run(0.3f);
            Assert.True(Flag(World.Badger, "mow.dig"));
            Assert.True(Flag(ditcher, "mow.pose"));

            // Turning the Badger's dig off clears the ditcher's link, dig and pose together.
            SetFlag(World.Badger, "mow.dig", false);
            World.Run(0.3f);
            Assert.Equal((false, false, false), LinkDigPose(ditcher));

            // Setting dig on the ditcher carries it to the Badger and turns the link and pose back
            // on.
            SetFlag(ditcher, "mow.dig", true);
            World.Run(0.3f);
            Assert.Equal((true, true, true), (Flag(World.Badger, "mow.dig"), Flag(ditcher, "mow.enabled"), Flag(ditcher, "mow.pose")));

            // With the link off, dig clears on both cars, while the Badger's side flag shows on
            // the ditcher as swing.
            SetFlag(ditcher, "mow.enabled", false);
            SetFlag(World.Badger, "mow.side", true);
            World.Run(0.3f);
            Assert.Equal((false, false, true), (Flag(World.Badger, "mow.dig"), Flag(ditcher, "mow.dig"), Flag(ditcher, "mow.swing")));
        }

        [Fact]
        public void ADitcherNoLongerBesideTheBadgerGoesNeutral()
        {
            var ditcher = AddCar("ditcher", "sysato/mow-badger-ditcher");
            var flat = AddCar("flat", "flat");
            SetFlag(ditcher, "mow.enabled", true);
            World.Badger.Couple(Car.LogicalEnd.B, ditcher, Car.LogicalEnd.A);
            // Coupled directly, the ditcher's dig comes on within 0.3 s.
            World.Run(0.3f);
            Assert.True(Flag(ditcher, "mow.dig"));

            // Uncoupled, then put behind a flat car: coupled to the cut, but not to the Badger.
            World.Badger.Uncouple(Car.LogicalEnd.B);
            World.Badger.Couple(Car.LogicalEnd.B, flat, Car.LogicalEnd.A);
            flat.Couple(Car.LogicalEnd.B, ditcher, Car.LogicalEnd.A);
            // Reached only through the flat, still in the same cut, the ditcher has dig, link and
            // pose turned off within 0.3 s, and so does the Badger's dig.
            World.Run(0.3f);
            Assert.False(Flag(World.Badger, "mow.dig"));
            Assert.Equal((false, false, false), LinkDigPose(ditcher));
        }
    }
}
