/*
 * Runs the cab map screens and related cab behaviour for cars of one definition. Once a second it
 * scans the train controller's cars, binds each car's screen, follow lamp and map keys, and tunes
 * its headlights and headlight knob. Each frame it picks the nearest bound screen within 40 m of
 * the main camera and swaps in a material showing a render texture. At a throttled rate it then
 * enables a private orthographic camera copied from the stock map camera, and the render-pipeline
 * callbacks resize and reveal the stock map just for that camera and restore it afterwards. Key
 * presses arrive through Press and Release and change per-car view state (centre, zoom, follow);
 * on the host it also enforces each cab's emergency stop and keeps a coupled ditcher's dig keys in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Effects;
using Game.Messages;
using Game.State;
using Helpers;
using KeyValue.Runtime;
using Model;
using Model.AI;
using UI.Map;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace ModernMowCabMap
{
    /// Furnishes every Badger Power car's cab map: finds the screen node, fits the map keys and the
    /// follow lamp, and repaints the nearest car's screen with an off-screen render of the stock
    /// world map (UI.Map.MapBuilder), drawn by one camera of its own.
    public class CabMapRunner : MonoBehaviour
    {
        /// <summary>
        /// Only cars whose definition identifier equals this string get a screen, lamp, keys,
        /// headlight tuning, emergency-stop and dig handling; the node names below are matched
        /// exactly against each body's child transforms, inactive ones included.
        /// </summary>
        const string CarDefinition = "sysato/mow-badger-power";
        const string ScreenNode = "MapScreen";
        const string LedNode = "MapKeyFollowLed";

        /// <summary>
        /// Timing in unscaled seconds: rescans once per second, repaints every 0.2 s (5 per second)
        /// normally and every 0.04 s (25 per second) while _fastUntil lies ahead, and only
        /// considers screens strictly closer than 40 m to the main camera.
        /// </summary>
        const float ScanEvery = 1f;
        const float RenderEvery = 0.2f;
        const float RenderFast = 0.04f;
        const float NearDistance = 40f;

        /// <summary>
        /// 768 / 512 = 1.5, so the render texture matches a 3:2 screen without stretching.
        /// </summary>
        const int TexW = 768;            // the screen's own 3:2 aspect
        const int TexH = 512;
        /// <summary>
        /// Orthographic half-sizes in metres, each step doubling the last; index 0 is the closest
        /// zoom and index 6 the widest, and the zoom keys move the index and clamp it to 0..6.
        /// </summary>
        static readonly float[] Zooms = { 62.5f, 125f, 250f, 500f, 1000f, 2000f, 4000f };
        const int DefaultZoom = 2;       // 250 m half-width

        /// <summary>
        /// Lamp colours written to each car's cloned lamp material: bright green while following,
        /// dim green when not; CoolGlow becomes the emission colour of cloned headlight profiles.
        /// </summary>
        static readonly Color LedOn = new Color(0.3f, 1f, 0.4f, 1f);
        static readonly Color LedOff = new Color(0.04f, 0.13f, 0.06f, 1f);
        static readonly Color CoolGlow = new Color(0.633f, 0.628f, 0.665f, 1f);

        /// <summary>
        /// Maps child node names to the action strings that Press, Hold, Tooltip and Pan switch on;
        /// a node becomes a key only if it also carries a Collider. Any action other than zoomin,
        /// zoomout and follow is handled as a pan direction.
        /// </summary>
        static readonly Dictionary<string, string> KeyActions = new Dictionary<string, string>
        {
            { "MapKeyZoomIn", "zoomin" },
            { "MapKeyZoomOut", "zoomout" },
            { "MapKeyUp", "up" },
            { "MapKeyDown", "down" },
            { "MapKeyLeft", "left" },
            { "MapKeyRight", "right" },
            { "MapKeyFollow", "follow" },
        };

        /// <summary>
        /// Worked numbers: at the default half-size of 250 m the view is 500 m across, so a tap
        /// pans 2 × 0.2 × 250 = 100 m and a held pan moves 2 × 250 / 1.5 ≈ 333 m per second,
        /// crossing the 500 m view in 1.5 s.
        /// </summary>
        const float HoldDelay = 0.35f;     // before a held key turns from one step per press into motion
        const float TapStep = 0.2f;        // a short tap pans this fraction of the view: 20 %
        const float GlideTime = 1.5f;      // seconds a held pan takes to cross the whole view
        const float ZoomRepeat = 0.3f;     // seconds between zoom steps while the key is held

        /// <summary>
        /// Per-car state keyed by car id: _cars holds the bound renderers and is rebuilt by Scan,
        /// while _views holds centre, zoom and follow and is created lazily by ViewFor, so a view
        /// survives a rebind but is dropped when the car leaves the train controller.
        /// </summary>
        readonly Dictionary<string, CarParts> _cars = new Dictionary<string, CarParts>();
        readonly Dictionary<string, MapView> _views = new Dictionary<string, MapView>();

        /// <summary>
        /// Renderers found on one car body; ledMat is a per-car clone of the lamp material, owned
        /// by this component and destroyed on rebind, removal or disable.
        /// </summary>
        class CarParts
        {
            public Renderer screen;
            public Renderer led;
            public Material ledMat;
        }

        /// <summary>
        /// Map view of one cab. centre is in game coordinates (x, z) and is used only while follow
        /// is false; while follow is true Draw centres on the car itself.
        /// </summary>
        class MapView
        {
            public Vector2 centre;
            public bool follow = true;     // panning clears the lamp
            public int zoom = DefaultZoom;
        }

        /// <summary>
        /// The active screen: _active is the renderer showing the map, _activeOriginal the material
        /// to put back and _activeInstance the clone carrying _rt. Only one screen is active at a
        /// time, sharing the single camera and render texture.
        /// </summary>
        Camera _cam;
        RenderTexture _rt;
        Renderer _active;
        Material _activeOriginal, _activeInstance;
        string _activeCarId;
        /// <summary>
        /// Half-size handed from Draw to BeginCamera, so the stock map is built for the same zoom
        /// the camera renders.
        /// </summary>
        float _drawHalf = Zooms[DefaultZoom];
        /// <summary>
        /// Next due times in unscaled seconds; the 0.04 s repaint rate holds until _fastUntil
        /// passes.
        /// </summary>
        float _nextScan, _nextRender, _fastUntil;
        /// <summary>
        /// _failed stops all map work after Fail; _prepared is set only once BeginCamera has
        /// finished changing the stock map, so EndCamera restores only what was changed.
        /// </summary>
        bool _failed;
        bool _prepared;        // stock map currently prepared for our camera
        /// <summary>
        /// Key currently held and when it was pressed; _nextRepeat is the time of the next zoom
        /// step while it stays held.
        /// </summary>
        MapKey _held;
        float _heldSince, _nextRepeat;
        const string KnobName = "Headlights";

        bool _knobFailed;
        /// <summary>
        /// Reflection handles into MapBuilder's private members, resolved when the camera is first
        /// created and shared by all instances because they are static.
        /// </summary>
        static FieldInfo _fContainer, _fMeshRenderer;
        static MethodInfo _mUpdateForZoom;
        /// <summary>
        /// Stock map state captured in BeginCamera and written back in EndCamera.
        /// </summary>
        float _savedSize;
        bool _savedContainer;
        bool _savedMesh;

        /// <summary>
        /// The Universal RP per-camera callbacks fire for every camera, so both handlers first
        /// check that the camera is ours.
        /// </summary>
        void OnEnable()
        {
            RenderPipelineManager.beginCameraRendering += BeginCamera;
            RenderPipelineManager.endCameraRendering += EndCamera;
        }

        void OnDisable()
        {
            RenderPipelineManager.beginCameraRendering -= BeginCamera;
            RenderPipelineManager.endCameraRendering -= EndCamera;
            Switch(null, null); // hand any in-flight screen back before the camera goes away
            // With _cam and _rt cleared, EnsureCamera builds a new camera and texture on the next
            // Switch if the component is enabled again.
            if (_cam != null)
            {
                Destroy(_cam.gameObject);
            }
            if (_rt != null)
            {
                _rt.Release();
                Destroy(_rt);
            }
            _cam = null;
            _rt = null;
            // Destroys every clone this component made: lamp materials and the three kinds of
            // profile copies, emptying each cache.
            foreach (var cp in _cars.Values)
            {
                if (cp.ledMat != null)
                {
                    Destroy(cp.ledMat);
                }
            }
            _cars.Clear();
            foreach (var p in _coolProfiles.Values)
            {
                if (p != null)
                {
                    Destroy(p);
                }
            }
            _coolProfiles.Clear();
            foreach (var p in _floodProfiles.Values)
            {
                if (p != null)
                {
                    Destroy(p);
                }
            }
            _floodProfiles.Clear();
            foreach (var p in _noShaft.Values)
            {
                if (p != null)
                {
                    Destroy(p);
                }
            }
            _noShaft.Clear();
        }

        /// <summary>
        /// Runs once: logs the error, tries to put the active screen's material back while
        /// swallowing any second error, then disables the component, which makes Unity call
        /// OnDisable and tear the camera and clones down.
        /// </summary>
        void Fail(string what, Exception e)
        {
            if (_failed)
            {
                return;
            }
            _failed = true;
            ModEntryPoint.Log?.Error($"Cab map stopped ({what}): {e}");
            try { Switch(null, null); } catch { }
            enabled = false;
        }

        /// <summary>
        /// Any exception from the frame's work ends in Fail, so a broken map stops the component
        /// instead of throwing every frame.
        /// </summary>
        void Update()
        {
            if (_failed)
            {
                return;
            }
            try
            {
                Tick();
            }
            catch (Exception e)
            {
                Fail("update", e);
            }
        }

        /// <summary>
        /// Order within a frame: rescan when due, then emergency stops and dig work on their own
        /// 0.25 s timers, then held-key motion, then the choice of screen, and last the repaint, so
        /// a pan made this frame is drawn with the current view.
        /// </summary>
        void Tick()
        {
            var tc = TrainController.Shared;
            if (tc == null)
            {
                return;
            }
            var now = Time.unscaledTime;

            if (now >= _nextScan)
            {
                _nextScan = now + ScanEvery;
                Scan(tc);
            }
            CheckEStops(tc);
            CheckDigWork(tc);
            if (_held != null)
            {
                Hold(now);
            }

            // Drawing follows the player: only the nearest screen within reach gets repainted.
            var cam = Camera.main;
            // Starts at 40 m so only screens strictly nearer count; with no main camera best stays
            // null and the active screen is handed back. Example: screens at 12 m and 30 m pick
            // the 12 m one; a single screen at exactly 40 m is not picked.
            Renderer best = null;
            string bestId = null;
            if (cam != null)
            {
                var nearest = NearDistance;
                foreach (var kv in _cars)
                {
                    var r = kv.Value.screen;
                    if (r == null)
                    {
                        continue;
                    }
                    var d = Vector3.Distance(cam.transform.position, r.transform.position);
                    if (d < nearest)
                    {
                        nearest = d;
                        best = r;
                        bestId = kv.Key;
                    }
                }
            }
            // If EnsureCamera fails, Switch leaves _active null, so this comparison differs again
            // next frame and the switch is retried each frame until the stock map camera exists.
            if (best != _active)
            {
                Switch(best, bestId);
            }
            if (_active != null && now >= _nextRender)
            {
                // Draw only arms the camera; Unity renders it later in this same frame and
                // EndCamera switches it off, so each due time yields one render.
                _nextRender = now + (now < _fastUntil ? RenderFast : RenderEvery);
                Draw();
            }
        }

        /// <summary>
        /// Headlight tuning and knob binding run on every pass but skip lights and controls already
        /// handled. A car is rebound when it has no entry or its screen renderer is null or
        /// destroyed, which covers a body not yet loaded on the last pass, since Bind then returns
        /// empty parts.
        /// </summary>
        void Scan(TrainController tc)
        {
            var seen = new HashSet<string>();
            foreach (var car in tc.Cars)
            {
                if (car == null || car.DefinitionInfo == null || car.DefinitionInfo.Identifier != CarDefinition)
                {
                    continue;
                }
                seen.Add(car.id);
                if (car.BodyTransform != null)
                {
                    TuneHeadlights(car);
                    BindHeadlightKnob(car);
                }
                if (!_cars.TryGetValue(car.id, out var cp) || cp.screen == null)
                {
                    _cars[car.id] = Bind(car, cp);
                }
            }
            // Ids are collected first because _cars cannot be changed while its keys are being
            // enumerated.
            var gone = new List<string>();
            foreach (var id in _cars.Keys)
            {
                if (!seen.Contains(id))
                {
                    gone.Add(id);
                }
            }
            foreach (var id in gone)
            {
                // The active screen is handed back before its car's parts go, so the original
                // material is restored to the renderer.
                if (id == _activeCarId)
                {
                    Switch(null, null);
                }
                if (_cars[id].ledMat != null)
                {
                    Destroy(_cars[id].ledMat);
                }
                _cars.Remove(id);
                _estop.Remove(id);
                _views.Remove(id);
            }
        }

        /// <summary>
        /// Builds fresh parts for one car body. The walk covers inactive children; the first node
        /// named for the screen and the first named for the lamp win, and each key node with a
        /// Collider gets a MapKey, reused if present, wired back to this runner with its car id and
        /// action.
        /// </summary>
        CarParts Bind(Car car, CarParts old)
        {
            if (old != null && old.ledMat != null)
            {
                Destroy(old.ledMat);
            }
            var cp = new CarParts();
            if (car.BodyTransform == null)
            {
                return cp;
            }
            var keys = new List<MapKey>();
            Transform followNode = null;
            foreach (var t in car.BodyTransform.GetComponentsInChildren<Transform>(true))
            {
                if (t.name == ScreenNode && cp.screen == null)
                {
                    cp.screen = t.GetComponentInChildren<Renderer>(true);
                }
                else if (t.name == LedNode && cp.led == null)
                {
                    cp.led = t.GetComponentInChildren<Renderer>(true);
                    followNode = t;
                }
                else if (KeyActions.TryGetValue(t.name, out var action) && t.GetComponent<Collider>() != null)
                {
                    var key = t.GetComponent<MapKey>() ?? t.gameObject.AddComponent<MapKey>();
                    key.runner = this;
                    key.carId = car.id;
                    key.action = action;
                    key.pressNodes = new[] { t };
                    keys.Add(key);
                }
            }
            // Done after the walk because the lamp node may come after the follow key in traversal
            // order; the follow key's press nodes then include the lamp node as well as its own.
            foreach (var key in keys)
            {
                if (key.action == "follow" && followNode != null)
                {
                    key.pressNodes = new[] { key.transform, followNode };
                }
            }
            // Cloned so changing one car's lamp colour leaves other cars sharing the same material
            // untouched.
            if (cp.led != null)
            {
                cp.ledMat = new Material(cp.led.sharedMaterial) { name = "MowCabMapLed" };
                cp.led.sharedMaterial = cp.ledMat;
            }
            UpdateLed(car.id, cp);
            return cp;
        }

        /// <summary>
        /// Creates the view on first use, so a new car starts in follow mode at the default zoom.
        /// </summary>
        MapView ViewFor(string carId)
        {
            if (!_views.TryGetValue(carId, out var v))
            {
                _views[carId] = v = new MapView();
            }
            return v;
        }

        void UpdateLed(string carId, CarParts cp)
        {
            if (cp?.ledMat == null)
            {
                return;
            }
            cp.ledMat.SetColor("_BaseColor", ViewFor(carId).follow ? LedOn : LedOff);
        }

        /// <summary>
        /// Only the follow key's second line depends on state; an unknown action gets
        /// TooltipInfo.Empty.
        /// </summary>
        public TooltipInfo Tooltip(MapKey k)
        {
            switch (k.action)
            {
                case "zoomin":
                    return new TooltipInfo("Map: Zoom In", "Click or hold");
                case "zoomout":
                    return new TooltipInfo("Map: Zoom Out", "Click or hold");
                case "up":
                    return new TooltipInfo("Map: Pan Up", "Click or hold");
                case "down":
                    return new TooltipInfo("Map: Pan Down", "Click or hold");
                case "left":
                    return new TooltipInfo("Map: Pan Left", "Click or hold");
                case "right":
                    return new TooltipInfo("Map: Pan Right", "Click or hold");
                case "follow":
                    return new TooltipInfo("Map: Follow Locomotive", ViewFor(k.carId).follow ? "Following (lamp lit)" : "Click to follow the locomotive again");
            }
            return TooltipInfo.Empty;
        }

        /// <summary>
        /// The first step happens on press and Hold supplies the repeats. Zoom in moves toward
        /// index 0 and stops there, zoom out stops at the last index, so pressing zoom in at index
        /// 0 leaves it at 0. Follow only sets the flag back, and Draw then recentres on the car.
        /// </summary>
        public void Press(MapKey k)
        {
            if (_failed)
            {
                return;
            }
            try
            {
                var now = Time.unscaledTime;
                // Tap now, repeat later: a quick click steps once, holding the button keeps going.
                _held = k;
                _heldSince = now;
                _nextRepeat = now + HoldDelay;
                var v = ViewFor(k.carId);
                switch (k.action)
                {
                    case "zoomin":
                        v.zoom = Mathf.Max(0, v.zoom - 1);
                        break;
                    case "zoomout":
                        v.zoom = Mathf.Min(Zooms.Length - 1, v.zoom + 1);
                        break;
                    case "follow":
                        v.follow = true;
                        break;
                    default:
                        // Tap distance is the full view width times TapStep, e.g. zoom 3 (500 m
                        // half-size) pans 2 × 0.2 × 500 = 200 m.
                        Pan(k.carId, v, k.action, 2f * TapStep * Zooms[v.zoom]);
                        break;
                }
                if (_cars.TryGetValue(k.carId, out var cp))
                {
                    UpdateLed(k.carId, cp);
                }
                // Keeps the fast rate for half a second and forces a render on the next Tick so
                // the change shows at once.
                _fastUntil = now + 0.5f;
                _nextRender = 0f;
            }
            catch (Exception e)
            {
                Fail("key", e);
            }
        }

        /// <summary>
        /// Only the held key clears _held, so releasing a different key leaves the current hold
        /// running; the fast repaint rate then lasts 0.3 s more.
        /// </summary>
        public void Release(MapKey k)
        {
            if (_held == k)
            {
                _held = null;
            }
            _fastUntil = Time.unscaledTime + ZoomRepeat; // let the glide settle on screen
        }

        /// <summary>
        /// Called each Tick while a key is held. During the first 0.35 s nothing moves, since the
        /// press already took a step; after that zoom steps every 0.3 s and pans move by frame
        /// time. Example: a zoom key pressed at t = 10 s steps at 10, 10.35, 10.65 and 10.95 while
        /// held. The fast window is extended on every call, so the screen repaints 25 times a
        /// second throughout a hold.
        /// </summary>
        void Hold(float now)
        {
            if (_held == null || now - _heldSince < HoldDelay)
            {
                _fastUntil = now + ZoomRepeat;
                return;
            }
            var v = ViewFor(_held.carId);
            switch (_held.action)
            {
                case "zoomin":
                case "zoomout":
                    if (now >= _nextRepeat)
                    {
                        _nextRepeat = now + ZoomRepeat;
                        v.zoom = Mathf.Clamp(v.zoom + (_held.action == "zoomin" ? -1 : 1), 0, Zooms.Length - 1);
                    }
                    break;
                case "follow":
                    break;
                default:
                    // Metres per frame are full view width / GlideTime × frame time, e.g. at 250 m
                    // half-size and a 1/60 s frame, 500 / 1.5 / 60 ≈ 5.6 m.
                    Pan(_held.carId, v, _held.action, 2f * Zooms[v.zoom] / GlideTime * Time.unscaledDeltaTime);
                    break;
            }
            _fastUntil = now + ZoomRepeat;
        }

        /// <summary>
        /// Moves the view centre by a distance in metres along the screen direction named by dir;
        /// without the stock map camera nothing moves.
        /// </summary>
        void Pan(string carId, MapView v, string dir, float metres)
        {
            var builder = MapBuilder.Shared;
            if (builder == null || builder.mapCamera == null)
            {
                return;
            }
            // If the car cannot be found the view stays in follow mode and nothing moves;
            // otherwise follow is cleared and the lamp goes dark before the move.
            if (v.follow)
            {
                var tc = TrainController.Shared;
                if (tc == null || !tc.TryGetCarForId(carId, out var car) || car == null || car.BodyTransform == null)
                {
                    return;
                }
                // The pan starts from where the followed car is now.
                var g = car.BodyTransform.position.WorldToGame();
                v.centre = new Vector2(g.x, g.z);
                v.follow = false;
                if (_cars.TryGetValue(carId, out var cp))
                {
                    UpdateLed(carId, cp);
                }
            }
            // Directions come from the camera's rotation flattened onto the ground plane (x, z),
            // so up means toward the top of the rendered image. A direction with no horizontal
            // part (squared length under 1e-6) moves nothing.
            var rot = (_cam != null ? _cam : builder.mapCamera).transform.localRotation;
            var dir3 = dir == "up" ? rot * Vector3.up
                     : dir == "down" ? rot * Vector3.down
                     : dir == "left" ? rot * Vector3.left
                     : rot * Vector3.right;
            var flat = new Vector2(dir3.x, dir3.z);
            if (flat.sqrMagnitude < 0.000001f)
            {
                return;
            }
            v.centre += flat.normalized * metres;
        }

        /// <summary>
        /// Last read emergency-stop flag per car, refreshed every 0.25 s; Scan removes an entry
        /// together with its car.
        /// </summary>
        readonly Dictionary<string, bool> _estop = new Dictionary<string, bool>();
        float _nextEStop;
        bool _estopFailed;
        const float EStopEvery = 0.25f;

        const string DiggerDefinition = "sysato/mow-badger-ditcher";
        /// <summary>
        /// _lastDig is the dig value last settled for each cab and _lastDigger the ditcher id it
        /// was settled with; CheckDigWork compares against both to tell which side changed a flag.
        /// </summary>
        readonly Dictionary<string, bool> _lastDig = new Dictionary<string, bool>();
        readonly Dictionary<string, string> _lastDigger = new Dictionary<string, string>();
        bool _digFailed;
        float _nextDig;

        // Watch each cab's emergency-stop flag (the key-value `mow.estop`). While it is set, the host
        // holds every locomotive coupled to the car stopped.
        void CheckEStops(TrainController tc)
        {
            if (_estopFailed || Time.unscaledTime < _nextEStop)
            {
                return;
            }
            _nextEStop = Time.unscaledTime + EStopEvery;
            try
            {
                foreach (var carId in _cars.Keys)
                {
                    if (!tc.TryGetCarForId(carId, out var car) || car == null)
                    {
                        continue;
                    }
                    var estop = car.KeyValueObject["mow.estop"].BoolValue;
                    _estop[carId] = estop;
                    // Every client reads the flag, but only the host writes locomotive controls;
                    // locomotives come from the coupled set enumerated from end A.
                    if (estop && StateManager.IsHost)
                    {
                        foreach (var coupled in car.EnumerateCoupled(Car.LogicalEnd.A))
                        {
                            if (coupled is BaseLocomotive loco)
                            {
                                HoldStopped(loco);
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Any error switches emergency-stop handling off from then on and is logged once;
                // the map keeps running.
                _estopFailed = true;
                ModEntryPoint.Log?.Error($"Badger emergency stop disabled: {e}");
            }
        }

        // Digging work mode: a Badger coupled to a Badger Ditcher keeps the ditcher's link state,
        // dig flag, pose and swing side in step with its own. Ditchers no Badger claims go back to
        // neutral. Host only: the keys replicate to every client.
        static void SetBool(KeyValueObject kv, string key, bool v)
        {
            // Writes only when the value differs, so each 0.25 s pass leaves unchanged keys alone.
            if (kv[key].BoolValue != v)
            {
                kv[key] = Value.Bool(v);
            }
        }

        /// <summary>
        /// Runs on the host on the same 0.25 s period as the emergency stop, on its own timer. For
        /// each cab it settles one value, on, and writes it to the cab's dig flag and the ditcher's
        /// link, dig and pose flags; the ditcher's swing follows the cab's side flag.
        /// </summary>
        void CheckDigWork(TrainController tc)
        {
            if (_digFailed || !StateManager.IsHost || Time.unscaledTime < _nextDig)
            {
                return;
            }
            _nextDig = Time.unscaledTime + EStopEvery;
            try
            {
                var wanted = new HashSet<string>();
                foreach (var car in tc.Cars)
                {
                    if (car == null || car.DefinitionInfo == null || car.DefinitionInfo.Identifier != CarDefinition)
                    {
                        continue;
                    }
                    var kv = car.KeyValueObject;
                    var cmd = kv["mow.dig"].BoolValue;
                    var digger = AdjacentDigger(car);
                    _lastDig.TryGetValue(car.id, out var prev);
                    // Without a coupled ditcher the cab's memory is reset, so coupling to any
                    // ditcher later starts from that ditcher's own link state.
                    if (digger == null)
                    {
                        if (cmd)
                        {
                            SetBool(kv, "mow.dig", false); // Badger-authored link state never outlives its coupling
                        }
                        _lastDig[car.id] = false;
                        _lastDigger.Remove(car.id);
                        continue;
                    }
                    wanted.Add(digger.id);
                    var pg = new KeyValueProperties(digger.KeyValueObject, "mow");
                    var cur = pg["enabled"].BoolValue;
                    var curDig = digger.KeyValueObject["mow.dig"].BoolValue;
                    bool on;
                    // Worked case: last settled value false; the player sets the cab's dig flag
                    // true, so cmd (true) differs from prev (false) and on becomes true, even if
                    // the ditcher's flag also changed in the same pass; the link is then enabled
                    // and both dig flags and the pose set true.
                    if (!_lastDigger.TryGetValue(car.id, out var lastId) || lastId != digger.id)
                    {
                        on = cur;                         // a different ditcher than last time (or none yet): read its state
                    }
                    else if (cmd != prev)
                    {
                        on = cmd;                         // a Badger-side change wins
                    }
                    else if (curDig != prev)
                    {
                        on = curDig;                      // a ditcher-side change wins
                    }
                    else
                    {
                        on = cur;                         // nobody touched the dig flags: follow the link
                    }
                    if (cur != on)
                    {
                        pg["enabled"] = Value.Bool(on);
                    }
                    SetBool(kv, "mow.dig", on);
                    SetBool(digger.KeyValueObject, "mow.dig", on);
                    SetBool(digger.KeyValueObject, "mow.pose", on);
                    SetBool(digger.KeyValueObject, "mow.swing", kv["mow.side"].BoolValue);
                    _lastDig[car.id] = on;
                    _lastDigger[car.id] = digger.id;
                }
                // Ditchers no Badger claims: link, pose and dig flag back to neutral.
                foreach (var car in tc.Cars)
                {
                    // A ditcher claimed by any cab this pass is in wanted and keeps what that cab
                    // set.
                    if (car == null || car.DefinitionInfo == null || car.DefinitionInfo.Identifier != DiggerDefinition || wanted.Contains(car.id))
                    {
                        continue;
                    }
                    var pg = new KeyValueProperties(car.KeyValueObject, "mow");
                    if (pg["enabled"].BoolValue)
                    {
                        pg["enabled"] = Value.Bool(false);
                    }
                    SetBool(car.KeyValueObject, "mow.pose", false);
                    SetBool(car.KeyValueObject, "mow.dig", false);
                }
            }
            catch (Exception e)
            {
                // As with the emergency stop, an error switches dig work off from then on and is
                // logged once.
                _digFailed = true;
                ModEntryPoint.Log?.Error($"Badger digging work mode disabled: {e}");
            }
        }

        /// <summary>
        /// Checks end A before end B and returns the first ditcher found, so a cab with ditchers at
        /// both ends is linked to the one at A.
        /// </summary>
        static Car AdjacentDigger(Car car)
        {
            foreach (var end in new[] { Car.LogicalEnd.A, Car.LogicalEnd.B })
            {
                var c = car.CoupledTo(end);
                if (c != null && c.DefinitionInfo != null && c.DefinitionInfo.Identifier == DiggerDefinition)
                {
                    return c;
                }
            }
            return null;
        }

        // Defend the emergency stop: end any AutoEngineer orders, close the throttle, centre the
        // reverser and apply both brakes fully. Idempotent; returns how many things it corrected.
        static int HoldStopped(BaseLocomotive loco)
        {
            // Values within 0.001 of their target count as already set, so a repeated call on a
            // stopped locomotive writes nothing and returns 0; a locomotive under AutoEngineer
            // orders with throttle open, reverser forward and brakes released returns 5.
            var fixes = 0;
            var persistence = new AutoEngineerPersistence(loco.KeyValueObject);
            if (persistence.Orders.Mode != AutoEngineerMode.Off)
            {
                var orders = new UI.EngineControls.AutoEngineerOrdersHelper(loco, persistence);
                orders.SetOrdersValue(AutoEngineerMode.Off);
                fixes++;
            }
            var helper = new LocomotiveControlHelper(loco);
            if (helper.Throttle > 0.001f) { helper.Throttle = 0; fixes++; }
            if (Mathf.Abs(helper.Reverser) > 0.001f) { helper.Reverser = 0; fixes++; }
            if (helper.TrainBrake < 0.999f) { helper.TrainBrake = 1; fixes++; }           // full automatic
            if (helper.LocomotiveBrake < 0.999f) { helper.LocomotiveBrake = 1; fixes++; }
            return fixes;
        }

        /// <summary>
        /// _tuned holds instance ids of headlight controllers already changed, so the
        /// once-per-second scans skip them. The three dictionaries map each source profile asset to
        /// its single clone.
        /// </summary>
        readonly HashSet<int> _tuned = new HashSet<int>();
        readonly Dictionary<EmissiveLightProfile, EmissiveLightProfile> _coolProfiles = new Dictionary<EmissiveLightProfile, EmissiveLightProfile>();
        readonly Dictionary<EmissiveLightProfile, EmissiveLightProfile> _floodProfiles = new Dictionary<EmissiveLightProfile, EmissiveLightProfile>();
        readonly Dictionary<VolumetricLightProfile, VolumetricLightProfile> _noShaft = new Dictionary<VolumetricLightProfile, VolumetricLightProfile>();
        const float HeadlightKelvin = 7000f;
        bool _tuneFailed;

        // Give the control named "Headlights" a HeadlightControl of its own (spring toggle), on each
        // copy's control object, so the cab knob switches the headlights.
        void BindHeadlightKnob(Car car)
        {
            if (_knobFailed)
            {
                return;
            }
            try
            {
                foreach (var rac in car.BodyTransform.GetComponentsInChildren<RollingStock.ContinuousControls.RadialAnimatedControl>(true))
                {
                    // The check for an existing HeadlightControl lets repeated scans add at most
                    // one per control.
                    if (rac != null && rac.displayName == KnobName && rac.ControlComponentPurpose == Model.Definition.Components.ControlPurpose.Control
                        && rac.GetComponent<RollingStock.HeadlightControl>() == null)
                    {
                        var go = rac.gameObject;
                        var wasActive = go.activeSelf;
                        // Deactivating first means the new component's Awake runs, on
                        // reactivation, only after control and style are set; the previous active
                        // state is then restored.
                        go.SetActive(false);
                        var hc = go.AddComponent<RollingStock.HeadlightControl>();
                        hc.control = rac;
                        hc.style = RollingStock.HeadlightControlStyle.SpringToggle;
                        go.SetActive(wasActive);
                    }
                }
            }
            catch (Exception e)
            {
                // Failure stops knob binding from then on; headlight tuning and the map are
                // unaffected.
                _knobFailed = true;
                ModEntryPoint.Log?.Error($"Badger headlight switch disabled: {e}");
            }
        }

        // Front and rear headlights get a cool 7000 K colour; the work lights become wide spots with
        // a short throw, their own emission intensities and no volumetric shaft. Each light is tuned
        // once; profiles are cloned once per source asset.
        void TuneHeadlights(Car car)
        {
            if (_tuneFailed)
            {
                return;
            }
            try
            {
                foreach (var hc in car.BodyTransform.GetComponentsInChildren<Effects.HeadlightController>(true))
                {
                    if (hc == null || _tuned.Contains(hc.GetInstanceID()))
                    {
                        continue;
                    }
                    // The category comes from the parent transform's name prefix; lamps under any
                    // other parent are not recorded, so each scan looks at them again and leaves
                    // them alone.
                    var part = hc.transform.parent;
                    if (part == null)
                    {
                        continue;
                    }
                    if (part.name.StartsWith("Headlight F") || part.name.StartsWith("Headlight R"))
                    {
                        if (hc.light != null)
                        {
                            hc.light.useColorTemperature = true;
                            hc.light.colorTemperature = HeadlightKelvin;
                        }
                        if (hc.emissiveLightProfile != null)
                        {
                            hc.emissiveLightProfile = CoolProfile(hc.emissiveLightProfile);
                        }
                    }
                    else if (part.name.StartsWith("Work Light"))
                    {
                        if (hc.light != null)
                        {
                            // Work lights become a 100° spot with a 55° inner cone and 24 m range;
                            // colour temperature is switched off so the light keeps its own
                            // colour.
                            hc.light.type = LightType.Spot;
                            hc.light.spotAngle = FloodAngle;
                            hc.light.innerSpotAngle = FloodInner;
                            hc.light.range = FloodRange;
                            hc.light.useColorTemperature = false;
                        }
                        if (hc.emissiveLightProfile != null)
                        {
                            hc.emissiveLightProfile = FloodProfile(hc.emissiveLightProfile);
                        }
                        if (hc.volumetricLightProfile != null)
                        {
                            hc.volumetricLightProfile = NoShaft(hc.volumetricLightProfile);
                        }
                    }
                    else
                    {
                        continue;   // other lamps stay untouched
                    }
                    _tuned.Add(hc.GetInstanceID());
                }
            }
            catch (Exception e)
            {
                _tuneFailed = true;
                ModEntryPoint.Log?.Error($"Badger headlight colour skipped: {e}");
            }
        }

        /// <summary>
        /// Returns the single clone for a source asset. If src is already one of the clones, for
        /// instance because another light was pointed at it earlier, it is returned as is rather
        /// than cloned again. A clone since destroyed compares equal to null and is replaced; the
        /// source's alpha is kept.
        /// </summary>
        EmissiveLightProfile CoolProfile(EmissiveLightProfile src)
        {
            if (_coolProfiles.ContainsValue(src))
            {
                return src;   // already our cool profile
            }
            if (!_coolProfiles.TryGetValue(src, out var tuned) || tuned == null)
            {
                tuned = Instantiate(src);
                tuned.name = src.name + " (Badger 7000 K)";
                tuned.emissionColor = new Color(CoolGlow.r, CoolGlow.g, CoolGlow.b, src.emissionColor.a);
                _coolProfiles[src] = tuned;
            }
            return tuned;
        }
        /// <summary>
        /// Same caching as CoolProfile; the clone gets fixed night and day intensities of 90 and
        /// 45.
        /// </summary>
        EmissiveLightProfile FloodProfile(EmissiveLightProfile src)
        {
            if (_floodProfiles.ContainsValue(src))
            {
                return src;
            }
            if (!_floodProfiles.TryGetValue(src, out var tuned) || tuned == null)
            {
                tuned = Instantiate(src);
                tuned.name = src.name + " (Badger flood)";
                tuned.lightIntensityNight = FloodNight;
                tuned.lightIntensityDay = FloodDay;
                _floodProfiles[src] = tuned;
            }
            return tuned;
        }

        /// <summary>
        /// Same caching; the clone's base intensity is 0, so the volumetric shaft contributes
        /// nothing.
        /// </summary>
        VolumetricLightProfile NoShaft(VolumetricLightProfile src)
        {
            if (_noShaft.ContainsValue(src))
            {
                return src;
            }
            if (!_noShaft.TryGetValue(src, out var tuned) || tuned == null)
            {
                tuned = Instantiate(src);
                tuned.name = src.name + " (Badger no shaft)";
                tuned.baseIntensity = 0f;
                _noShaft[src] = tuned;
            }
            return tuned;
        }
        const float FloodAngle = 100f;
        const float FloodInner = 55f;
        const float FloodRange = 24f;
        const float FloodNight = 90f;
        const float FloodDay = 45f;

        /// <summary>
        /// Reads an IsVisible property, public or not, by reflection; a mesh type without it counts
        /// as hidden.
        /// </summary>
        static bool MeshVisible(object mesh)
        {
            var prop = mesh.GetType().GetProperty("IsVisible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            return prop != null && (bool)prop.GetValue(mesh);
        }

        /// <summary>
        /// Calls a SetVisible(bool) method by reflection when the type has one; otherwise does
        /// nothing.
        /// </summary>
        static void SetMeshVisible(object mesh, bool visible)
        {
            mesh.GetType().GetMethod("SetVisible", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.Invoke(mesh, new object[] { visible });
        }

        /// <summary>
        /// The current screen is always handed back first: its original material returns and the
        /// clone is destroyed. With r null, or no camera available, nothing is active afterwards;
        /// otherwise the new screen gets a clone of its own material whose texture slots point at
        /// _rt.
        /// </summary>
        void Switch(Renderer r, string carId)
        {
            if (_active != null && _activeOriginal != null)
            {
                _active.sharedMaterial = _activeOriginal;
            }
            if (_activeInstance != null)
            {
                Destroy(_activeInstance);
            }
            _active = null;
            _activeOriginal = _activeInstance = null;
            _activeCarId = null;
            if (r == null || !EnsureCamera())
            {
                return;
            }
            _active = r;
            _activeCarId = carId;
            _activeOriginal = r.sharedMaterial;
            _activeInstance = new Material(_activeOriginal) { name = "MowCabMapScreen" };
            // Both texture names are set because Universal RP shaders read _BaseMap while built-in
            // ones read _MainTex; a white base colour leaves the map untinted.
            _activeInstance.SetTexture("_BaseMap", _rt);
            _activeInstance.SetTexture("_MainTex", _rt);
            _activeInstance.SetColor("_BaseColor", Color.white);
            r.sharedMaterial = _activeInstance;
            _nextRender = 0f; // draw right away
        }

        // One off-screen Universal-RP camera: a copy of the stock MapBuilder camera (same rotation,
        // renderer, post-processing and antialiasing), pointed into the screen's render texture.
        bool EnsureCamera()
        {
            if (_cam != null)
            {
                return true;
            }
            var builder = MapBuilder.Shared;
            if (builder == null || builder.mapCamera == null)
            {
                return false;
            }
            // If any private MapBuilder member is missing, the exception propagates through Switch
            // to Tick and ends in Fail.
            var t = typeof(MapBuilder);
            _fContainer = t.GetField("_container", BindingFlags.Instance | BindingFlags.NonPublic);
            _fMeshRenderer = t.GetField("_meshRenderer", BindingFlags.Instance | BindingFlags.NonPublic);
            _mUpdateForZoom = t.GetMethod("UpdateForZoom", BindingFlags.Instance | BindingFlags.NonPublic);
            if (_fContainer == null || _fMeshRenderer == null || _mUpdateForZoom == null)
            {
                throw new MissingMemberException("MapBuilder internals changed (_container / _meshRenderer / UpdateForZoom)");
            }
            // 768 × 512 colour target with a 16-bit depth buffer and 2× multisampling, created
            // once and reused for whichever screen is active.
            _rt = new RenderTexture(TexW, TexH, 16) { name = "MowCabMap", antiAliasing = 2 };
            _rt.Create();
            var src = builder.mapCamera;
            var go = new GameObject("MowCabMapCamera");
            // Parenting under the stock camera's parent puts the localPosition set in Draw in the
            // same space as the stock camera's.
            go.transform.SetParent(src.transform.parent, false);
            go.transform.localRotation = src.transform.localRotation;
            _cam = go.AddComponent<Camera>();
            _cam.CopyFrom(src);
            _cam.targetTexture = _rt;
            _cam.orthographic = true;
            _cam.orthographicSize = _drawHalf; // Draw sizes the real frustum before every render
            _cam.enabled = false; // Draw enables it for one frame; EndCamera switches it off again
            var srcData = src.GetComponent<UniversalAdditionalCameraData>();
            var data = _cam.GetUniversalAdditionalCameraData();
            // Shadows and the extra colour and depth textures are turned off for the off-screen
            // map render.
            data.renderShadows = false;
            data.requiresColorTexture = false;
            data.requiresDepthTexture = false;
            if (srcData != null)
            {
                data.renderPostProcessing = srcData.renderPostProcessing;
                data.antialiasing = srcData.antialiasing;
                // The renderer index is copied through the private m_RendererIndex field; if that
                // field is absent the camera keeps the default renderer.
                var idx = typeof(UniversalAdditionalCameraData).GetField("m_RendererIndex", BindingFlags.Instance | BindingFlags.NonPublic);
                if (idx != null)
                {
                    data.SetRenderer((int)idx.GetValue(srcData));
                }
            }
            return true;
        }

        /// <summary>
        /// Arms one render. It rebuilds the stock map when it has no mesh renderer, picks the
        /// centre (the car's WorldToGame position while following, else the stored centre), sets
        /// the zoom and places the camera 5000 units up in its parent's space with the stock
        /// camera's rotation.
        /// </summary>
        void Draw()
        {
            var builder = MapBuilder.Shared;
            var tc = TrainController.Shared;
            if (builder == null || _cam == null || tc == null || _activeCarId == null)
            {
                return;
            }
            if (!tc.TryGetCarForId(_activeCarId, out var car) || car == null || car.BodyTransform == null)
            {
                return;
            }
            if (_fMeshRenderer.GetValue(builder) == null)
            {
                builder.Rebuild();
            }
            var v = ViewFor(_activeCarId);
            var centre = v.centre;
            if (v.follow)
            {
                var g = car.BodyTransform.position.WorldToGame();
                centre = new Vector2(g.x, g.z);
            }
            _drawHalf = Zooms[v.zoom];
            _cam.orthographicSize = _drawHalf;
            _cam.transform.localRotation = builder.mapCamera.transform.localRotation;
            _cam.transform.localPosition = new Vector3(centre.x, 5000f, centre.y);
            _cam.enabled = true;
        }

        // Before our camera renders, size the stock map for its frustum and make it visible;
        // EndCamera puts the stock state back.
        void BeginCamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (cam != _cam || _failed)
            {
                return;
            }
            try
            {
                var builder = MapBuilder.Shared;
                if (builder == null)
                {
                    return;
                }
                var container = _fContainer.GetValue(builder) as Transform;
                var mesh = _fMeshRenderer.GetValue(builder);
                // Captured before any change so EndCamera can put back exactly the state the stock
                // map had, including a hidden container or mesh.
                _savedSize = builder.mapCamera.orthographicSize;
                _savedContainer = container != null && container.gameObject.activeSelf;
                _savedMesh = mesh != null && MeshVisible(mesh);
                builder.mapCamera.orthographicSize = _drawHalf;
                _mUpdateForZoom.Invoke(builder, null);
                if (container != null)
                {
                    container.gameObject.SetActive(true);
                }
                if (mesh != null)
                {
                    SetMeshVisible(mesh, true);
                }
                // Set last, so a failure midway leaves it false and EndCamera skips the restore;
                // Fail then disables the component.
                _prepared = true;
            }
            catch (Exception e)
            {
                Fail("prepare", e);
            }
        }

        /// <summary>
        /// The camera is switched off even when preparation failed, so it renders at most once per
        /// Draw; the restore runs UpdateForZoom again at the saved size so the stock map matches
        /// its own camera.
        /// </summary>
        void EndCamera(ScriptableRenderContext ctx, Camera cam)
        {
            if (cam != _cam)
            {
                return;
            }
            _cam.enabled = false;
            if (!_prepared)
            {
                return;
            }
            _prepared = false;
            try
            {
                var builder = MapBuilder.Shared;
                if (builder == null)
                {
                    return;
                }
                var container = _fContainer.GetValue(builder) as Transform;
                var mesh = _fMeshRenderer.GetValue(builder);
                builder.mapCamera.orthographicSize = _savedSize;
                _mUpdateForZoom.Invoke(builder, null);
                if (container != null)
                {
                    container.gameObject.SetActive(_savedContainer);
                }
                if (mesh != null)
                {
                    SetMeshVisible(mesh, _savedMesh);
                }
            }
            catch (Exception e)
            {
                Fail("restore", e);
            }
        }
    }
}
