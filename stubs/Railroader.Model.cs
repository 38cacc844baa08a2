// Stand-in for the game Railroader's train model: the train controller, cars and their coupling,
// locomotive controls, AutoEngineer orders, key-value state and the host flag. Only what the mod,
// example/ and the tests call; the host (example/) adds and couples the cars.
using System.Collections.Generic;
using Game.Messages;
using KeyValue.Runtime;
using Model;
using Model.AI;
using UnityEngine;

public class TrainController : MonoBehaviour
{
    public static TrainController Shared { get; private set; }

    public readonly List<Car> Cars = new List<Car>();

    void OnEnable() { Shared = this; }

    public bool TryGetCarForId(string id, out Car car)
    {
        car = Cars.Find(c => c.id == id);
        return car != null;
    }
}

namespace Model
{
    public class CarDefinitionInfo
    {
        public string Identifier;
    }

    public class Car
    {
        public enum LogicalEnd { A, B }

        public string id;
        public CarDefinitionInfo DefinitionInfo;
        public Transform BodyTransform;
        public KeyValueObject KeyValueObject { get; } = new KeyValueObject();

        readonly Car[] _coupled = new Car[2];

        public Car CoupledTo(LogicalEnd end) { return _coupled[(int)end]; }

        public void Couple(LogicalEnd end, Car other, LogicalEnd otherEnd)
        {
            _coupled[(int)end] = other;
            other._coupled[(int)otherEnd] = this;
        }

        public void Uncouple(LogicalEnd end)
        {
            var other = CoupledTo(end);
            if (other != null)
            {
                other._coupled[(int)other.EndTowards(this)] = null;
            }
            _coupled[(int)end] = null;
        }

        // Every car of the coupled cut, this one included, from the last car on that end.
        public IEnumerable<Car> EnumerateCoupled(LogicalEnd end)
        {
            var car = this;
            var outward = end;
            for (var next = CoupledTo(end); next != null; next = car.CoupledTo(outward))
            {
                outward = Opposite(next.EndTowards(car));
                car = next;
            }
            var inward = Opposite(outward);
            while (car != null)
            {
                yield return car;
                var next = car.CoupledTo(inward);
                if (next != null)
                {
                    inward = Opposite(next.EndTowards(car));
                }
                car = next;
            }
        }

        LogicalEnd EndTowards(Car neighbour) { return _coupled[0] == neighbour ? LogicalEnd.A : LogicalEnd.B; }

        static LogicalEnd Opposite(LogicalEnd end) { return end == LogicalEnd.A ? LogicalEnd.B : LogicalEnd.A; }
    }

    public class BaseLocomotive : Car
    {
        internal float Throttle, Reverser, TrainBrake, LocomotiveBrake;
    }

    // Reads and writes the locomotive's own controls, so every helper sees the same state.
    public class LocomotiveControlHelper
    {
        readonly BaseLocomotive _loco;

        public LocomotiveControlHelper(BaseLocomotive loco) { _loco = loco; }

        public float Throttle { get { return _loco.Throttle; } set { _loco.Throttle = value; } }
        public float Reverser { get { return _loco.Reverser; } set { _loco.Reverser = value; } }
        public float TrainBrake { get { return _loco.TrainBrake; } set { _loco.TrainBrake = value; } }
        public float LocomotiveBrake { get { return _loco.LocomotiveBrake; } set { _loco.LocomotiveBrake = value; } }
    }
}

namespace Model.AI
{
    public struct Orders
    {
        public AutoEngineerMode Mode;
    }

    // The AutoEngineer orders kept in a locomotive's key-value object.
    public class AutoEngineerPersistence
    {
        const string OrdersKey = "ae.orders";
        readonly KeyValueObject _kv;

        public AutoEngineerPersistence(KeyValueObject kv) { _kv = kv; }

        public Orders Orders
        {
            get { return new Orders { Mode = _kv[OrdersKey].Raw is AutoEngineerMode mode ? mode : AutoEngineerMode.Off }; }
            internal set { _kv[OrdersKey] = new Value(value.Mode); }
        }
    }
}

namespace UI.EngineControls
{
    public class AutoEngineerOrdersHelper
    {
        readonly AutoEngineerPersistence _persistence;

        public AutoEngineerOrdersHelper(BaseLocomotive locomotive, AutoEngineerPersistence persistence) { _persistence = persistence; }

        public void SetOrdersValue(AutoEngineerMode mode) { _persistence.Orders = new Orders { Mode = mode }; }
    }
}

namespace Game.Messages
{
    public enum AutoEngineerMode { Off, Road }
}

namespace Game.State
{
    public static class StateManager
    {
        public static bool IsHost { get; set; }   // set by the host
    }
}

namespace KeyValue.Runtime
{
    public struct Value
    {
        internal readonly object Raw;

        internal Value(object raw) { Raw = raw; }

        public bool BoolValue { get { return Raw is bool b && b; } }

        public static Value Bool(bool value) { return new Value(value); }
    }

    public class KeyValueObject
    {
        readonly Dictionary<string, Value> _values = new Dictionary<string, Value>();

        // A key never set reads as an empty value.
        public Value this[string key]
        {
            get { return _values.TryGetValue(key, out var v) ? v : default; }
            set { _values[key] = value; }
        }
    }

    // The keys of one object under a prefix: this["key"] is the object's "prefix.key".
    public class KeyValueProperties
    {
        readonly KeyValueObject _kv;
        readonly string _prefix;

        public KeyValueProperties(KeyValueObject kv, string prefix)
        {
            _kv = kv;
            _prefix = prefix;
        }

        public Value this[string key]
        {
            get { return _kv[_prefix + "." + key]; }
            set { _kv[_prefix + "." + key] = value; }
        }
    }
}
