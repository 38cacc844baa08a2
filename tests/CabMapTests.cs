using System.Reflection;
using ModernMowCabMap.Example;
using UI.Map;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The stand-in's scene and clock are static: one test at a time, each in a world of its own.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ModernMowCabMap.Tests
{
    /// The mod loaded into the example's world, as the game's loader does it.
    public abstract class LoadedWorld
    {
        protected readonly ConsoleLog Log = new ConsoleLog();
        protected readonly ModEntryPoint Mod = new ModEntryPoint();
        protected readonly World World;

        /// <summary>
        /// xUnit makes a new instance for each test, so this runs once per test. The mod is loaded
        /// before the scene is built, and OnWorldLoad comes only once the car, map and lights
        /// exist.
        /// </summary>
        protected LoadedWorld()
        {
            Mod.OnModLoad(Log);
            World = World.Build();
            Mod.OnWorldLoad();
        }

        /// <summary>
        /// Looked up on each use through World.Nodes, so it gives the renderer of the node that
        /// Build registered under this name.
        /// </summary>
        protected Renderer Screen { get { return World.Nodes["MapScreen"].GetComponent<Renderer>(); } }
    }

    public class CabMapTests : LoadedWorld
    {
        /// <summary>
        /// The Badger body's position from World.Build as a map point: world x and z become the
        /// map's x and y, the same way World records ShownCentre.
        /// </summary>
        static readonly Vector2 Car = new Vector2(1000f, 2000f);

        /// <summary>
        /// Passes when each axis lies within the tolerance either way, ends included; for example,
        /// a tolerance of 10 around 2600 accepts 2590 to 2610.
        /// </summary>
        static void AssertNear(Vector2 expected, Vector2 actual, float tolerance)
        {
            Assert.InRange(actual.x, expected.x - tolerance, expected.x + tolerance);
            Assert.InRange(actual.y, expected.y - tolerance, expected.y + tolerance);
        }

        [Fact]
        public void TheCabScreenShowsTheMapUntilTheWorldUnloads()
        {
            // The material Build gave the screen, kept so the end can check that this same object
            // comes back, not a copy.
            var own = Screen.sharedMaterial;
            World.Run(0.5f);

            var map = Screen.sharedMaterial.GetTexture("_BaseMap") as RenderTexture;
            // The as cast gives null for any other texture type, which would fail here on reading
            // the width rather than at an assertion.
            Assert.Equal((768, 512), (map.width, map.height));
            Mod.OnWorldUnload();
            Assert.Same(own, Screen.sharedMaterial);
        }

        [Fact]
        public void KeysPanZoomAndFollowWithTheLamp()
        {
            // After half a second of 0.02 s frames the view is centred on the car at half-width
            // 250, so 500 m across, with follow on and the lamp's green channel at 1.
            World.Run(0.5f);
            AssertNear(Car, World.ShownCentre, 0.01f);
            Assert.Equal(250f, World.ShownHalfWidth);
            Assert.Equal(1f, World.Lamp.g);

            // A tap pans a fifth of the 500 m view from the car, and leaves follow.
            World.Click("MapKeyRight");
            AssertNear(new Vector2(1100f, 2000f), World.ShownCentre, 0.01f);
            // Out of follow, the lamp's green channel drops to 0.13, which Program.Show reports as
            // out because it is below 0.5.
            Assert.Equal(0.13f, World.Lamp.g);
            Assert.Equal("Click to follow the locomotive again", World.Key("MapKeyFollow").TooltipInfo.Text);

            // Held, a pan key taps once, then after 0.35 s glides a whole view in 1.5 s.
            var up = World.Key("MapKeyUp");
            // Held for 1.85 s, which is the 0.35 s wait plus the 1.5 s glide: the 100 m tap and
            // the 500 m glide move the centre from 2000 to 2600. The 10 m tolerance allows for
            // 0.02 s frames not landing exactly on those times.
            up.Activate(new PickableActivateEvent());
            World.Run(1.85f);
            up.Deactivate();
            World.Run(0.3f);
            AssertNear(new Vector2(1100f, 2600f), World.ShownCentre, 10f);

            World.Click("MapKeyFollow");
            Assert.Equal(1f, World.Lamp.g);
            Assert.Equal("Following (lamp lit)", World.Key("MapKeyFollow").TooltipInfo.Text);
            // With follow back on, moving the body 300 m east must carry the centre with it within
            // half a second.
            World.Badger.BodyTransform.localPosition = new Vector3(1300f, 0f, 2000f);
            World.Run(0.5f);
            AssertNear(new Vector2(1300f, 2000f), World.ShownCentre, 0.01f);

            // Each tap halves the half-width: 250 gives 125 and then 62.5, and the third tap
            // leaves it at 62.5, so that is the least it goes to.
            World.Click("MapKeyZoomIn");
            Assert.Equal(125f, World.ShownHalfWidth);
            World.Click("MapKeyZoomIn");
            World.Click("MapKeyZoomIn");
            Assert.Equal(62.5f, World.ShownHalfWidth);

            // Held, zoom out steps at once, again after 0.35 s, then every 0.3 s up to 4000 m.
            var zoomOut = World.Key("MapKeyZoomOut");
            Assert.Equal("Map: Zoom Out", zoomOut.TooltipInfo.Title);
            // Traced from 62.5: the press steps to 125 at once, with no repeat yet at 0.3 s. By
            // 0.5 s, past 0.35 s, it is 250, and by 0.8 s it is 500. It then reaches 1000, 2000
            // and 4000 at about 1.1, 1.4 and 1.7 s, and by 2.3 s it has stayed at 4000 rather than
            // doubling again.
            zoomOut.Activate(new PickableActivateEvent());
            World.Run(0.3f);
            Assert.Equal(125f, World.ShownHalfWidth);
            World.Run(0.2f);
            Assert.Equal(250f, World.ShownHalfWidth);
            World.Run(0.3f);
            Assert.Equal(500f, World.ShownHalfWidth);
            World.Run(1.5f);
            Assert.Equal(4000f, World.ShownHalfWidth);
            zoomOut.Deactivate();
        }

        [Fact]
        public void ARenderShowsTheStockMapAtTheModsSizeAndPutsItBack()
        {
            var own = Screen.sharedMaterial;
            var stock = World.Map.mapCamera;
            var container = typeof(MapBuilder).GetField("_container", BindingFlags.Instance | BindingFlags.NonPublic);
            var mesh = typeof(MapBuilder).GetField("_meshRenderer", BindingFlags.Instance | BindingFlags.NonPublic);
            (float, float, bool, bool) StockMap()
            {
                return (stock.orthographicSize, World.Map.ScaledFor, ((Transform)container.GetValue(World.Map)).gameObject.activeSelf, ((MapMesh)mesh.GetValue(World.Map)).IsVisible);
            }
            Camera drawn = null;
            // Filled only when a texture camera renders, from inside that render, so during holds
            // the stock map as it stands mid-draw.
            var during = (0f, 0f, false, false);
            void Render(ScriptableRenderContext ctx, Camera cam)
            {
                if (cam.targetTexture != null)
                {
                    drawn = cam;
                    during = StockMap();
                }
            }
            // Handlers of a C# event run in the order they were added, so this one sees the state
            // that the mod's callback set up for the draw.
            RenderPipelineManager.beginCameraRendering += Render;   // after the mod's own callback
            World.Run(0.5f);
            RenderPipelineManager.beginCameraRendering -= Render;

            // Mid-draw the stock camera and its scale sit at the mod's 250, with the container and
            // mesh shown. After the frames they are back at 1200 and hidden, as Build and Rebuild
            // leave them, and the texture camera itself is disabled.
            Assert.Equal((250f, 250f, true, true), during);
            Assert.Equal((1200f, 1200f, false, false), StockMap());
            Assert.False(drawn.enabled);

            // Walking out of reach hands the screen's own material back.
            Camera.main.transform.localPosition = new Vector3(0f, 0f, -41f);
            World.Run(0.1f);
            Assert.Same(own, Screen.sharedMaterial);
        }

        [Fact]
        public void ARebuiltScreenIsBoundAgainAndACarThatLeftIsForgotten()
        {
            World.Run(0.5f);
            // Object is UnityEngine.Object here, as System is not imported. The replacement below
            // is built by hand and not entered in World.Nodes, so the test holds its renderer
            // directly instead of going through Screen.
            Object.Destroy(World.Nodes["MapScreen"].gameObject);
            var node = new GameObject("MapScreen");
            node.transform.SetParent(World.Badger.BodyTransform, false);
            var screen = node.AddComponent<Renderer>();
            var own = screen.sharedMaterial = new Material(null);

            World.Run(1f);
            Assert.NotNull(screen.sharedMaterial.GetTexture("_BaseMap"));
            // The Badger is only taken out of the train controller's list, without being
            // uncoupled, and that is enough for the screen to be handed back.
            World.Trains.Cars.Remove(World.Badger);
            World.Run(1f);
            Assert.Same(own, screen.sharedMaterial);
        }

        [Fact]
        public void AFaultInAFrameLogsOnceHandsTheScreenBackAndStops()
        {
            var own = Screen.sharedMaterial;
            World.Run(0.5f);
            World.Map.mapCamera = null;   // the next draw fails
            World.Run(1f);

            // Fifty 0.02 s frames after the fault give exactly one error, so the failure is logged
            // once and not on each frame.
            Assert.Equal(1, Log.Errors);
            Assert.Same(own, Screen.sharedMaterial);
        }
    }
}
