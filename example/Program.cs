// The host's part, as Railroader and its mod loader would play it: load the mod, build a world with a
// Badger Power car, run frames, click map keys as the game's picker does, and unload.
using System;
using System.Collections.Generic;
using Effects;
using Game.State;
using Model;
using Model.Definition.Components;
using Railroader.Modding;
using RollingStock.ContinuousControls;
using UI.Map;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ModernMowCabMap.Example
{
    /// The loader's context and logger: errors go to the console.
    public class ConsoleLog : IModContext, IModLogger
    {
        public int Errors { get; private set; }
        public IModLogger Log { get { return this; } }

        public void Error(string message)
        {
            Errors++;
            Console.WriteLine("error: " + message);
        }
    }

    public class World
    {
        const float Frame = 0.02f;

        public TrainController Trains;
        public Car Badger;
        public BaseLocomotive Locomotive;
        public MapBuilder Map;
        public readonly Dictionary<string, Transform> Nodes = new Dictionary<string, Transform>();
        public Vector2 ShownCentre;   // what the cab screen's last render showed
        public float ShownHalfWidth;

        public Color Lamp { get { return Nodes["MapKeyFollowLed"].GetComponent<Renderer>().sharedMaterial.GetColor("_BaseColor"); } }

        // From an empty scene: the train controller, the stock world map, a Badger Power car with the
        // player in its cab, and a locomotive coupled to its A end. This game is the host.
        public static World Build()
        {
            Engine.NewScene();
            StateManager.IsHost = true;
            var w = new World();
            w.Trains = new GameObject("Trains").AddComponent<TrainController>();

            // The stock map: a top-down camera that renders only while the map window is open.
            w.Map = new GameObject("Map").AddComponent<MapBuilder>();
            var mapCamera = w.Node("Map Camera", w.Map.transform).AddComponent<Camera>();
            mapCamera.enabled = false;
            mapCamera.orthographic = true;
            mapCamera.orthographicSize = 1200f;
            mapCamera.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            mapCamera.GetUniversalAdditionalCameraData().SetRenderer(1);
            w.Map.mapCamera = mapCamera;

            var body = new GameObject("Badger Power").transform;
            body.localPosition = new Vector3(1000f, 0f, 2000f);
            w.Node("MapScreen", body).AddComponent<Renderer>().sharedMaterial = new Material(null) { name = "Screen" };
            w.Node("MapKeyFollowLed", body).AddComponent<Renderer>().sharedMaterial = new Material(null) { name = "Lamp" };
            foreach (var key in new[] { "MapKeyZoomIn", "MapKeyZoomOut", "MapKeyUp", "MapKeyDown", "MapKeyLeft", "MapKeyRight", "MapKeyFollow" })
            {
                w.Node(key, body).AddComponent<Collider>();
            }
            var glow = new EmissiveLightProfile { name = "Headlight", emissionColor = new Color(1f, 0.9f, 0.7f, 0.8f), lightIntensityNight = 30f, lightIntensityDay = 15f };
            var shaft = new VolumetricLightProfile { name = "Shaft", baseIntensity = 1f };
            w.Headlight("Headlight Front", body, glow, shaft);
            w.Headlight("Headlight Rear", body, glow, shaft);
            w.Headlight("Work Light Left", body, new EmissiveLightProfile { name = "Work", lightIntensityNight = 20f, lightIntensityDay = 10f }, shaft);
            w.Headlight("Marker", body, new EmissiveLightProfile { name = "Marker" }, null);
            w.Control("Headlight Knob", body, ControlPurpose.Control);
            w.Control("Headlight Indicator", body, ControlPurpose.Indicator);

            w.Badger = new Car { id = "badger", DefinitionInfo = new CarDefinitionInfo { Identifier = "sysato/mow-badger-power" }, BodyTransform = body };
            w.Locomotive = new BaseLocomotive { id = "loco" };
            w.Badger.Couple(Car.LogicalEnd.A, w.Locomotive, Car.LogicalEnd.B);
            w.Trains.Cars.Add(w.Badger);
            w.Trains.Cars.Add(w.Locomotive);

            // The player stands in the cab, a metre from the screen.
            Camera.main = w.Node("Player", body).AddComponent<Camera>();
            Camera.main.transform.localPosition = new Vector3(0f, 0f, -1f);

            // The mod's camera is the one that renders into a texture: note what it shows.
            RenderPipelineManager.beginCameraRendering += (ctx, cam) =>
            {
                if (cam.targetTexture != null)
                {
                    w.ShownCentre = new Vector2(cam.transform.localPosition.x, cam.transform.localPosition.z);
                    w.ShownHalfWidth = cam.orthographicSize;
                }
            };
            return w;
        }

        GameObject Node(string name, Transform parent)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            Nodes[name] = go.transform;
            return go;
        }

        void Headlight(string part, Transform body, EmissiveLightProfile glow, VolumetricLightProfile shaft)
        {
            var lamp = Node(part + " Lamp", Node(part, body).transform);
            var hc = lamp.AddComponent<HeadlightController>();
            hc.light = lamp.AddComponent<Light>();
            hc.emissiveLightProfile = glow;
            hc.volumetricLightProfile = shaft;
        }

        void Control(string name, Transform body, ControlPurpose purpose)
        {
            var control = Node(name, body).AddComponent<RadialAnimatedControl>();
            control.displayName = "Headlights";
            control.ControlComponentPurpose = purpose;
        }

        public void Run(float seconds)
        {
            for (var i = 0; i < Math.Round(seconds / Frame); i++)
            {
                Engine.Step(Frame);
            }
        }

        // The map key as the game's picker sees it.
        public IPickable Key(string name) { return Nodes[name].GetComponent<MapKey>(); }

        // A short click: pointer down, a few frames, pointer up, then time for the screen to repaint.
        public void Click(string name)
        {
            var key = Key(name);
            key.Activate(new PickableActivateEvent());
            Run(0.1f);
            key.Deactivate();
            Run(0.3f);
        }
    }

    static class Program
    {
        static void Main()
        {
            var log = new ConsoleLog();
            var mod = new ModEntryPoint();
            mod.OnModLoad(log);
            var world = World.Build();
            mod.OnWorldLoad();
            world.Run(1f);
            Show(world, "In the cab");
            foreach (var key in new[] { "MapKeyZoomIn", "MapKeyRight", "MapKeyFollow" })
            {
                Console.WriteLine(world.Key(key).TooltipInfo.Title);
                world.Click(key);
                Show(world, "  then");
            }
            mod.OnWorldUnload();
            mod.OnModUnload();
            Console.WriteLine($"Unloaded; errors logged: {log.Errors}");
        }

        static void Show(World world, string when)
        {
            var c = world.ShownCentre;
            Console.WriteLine($"{when}: screen shows the map at ({c.x:0.#}, {c.y:0.#}), half-width {world.ShownHalfWidth} m; follow lamp {(world.Lamp.g > 0.5f ? "lit" : "out")}");
        }
    }
}
