/*
 * Checks what the mod does to the Badger's lights and headlight knob after a few frames. The
 * headlight and work-light controllers get new profile objects and light settings, while the
 * game's own profiles stay as they were and the marker is left alone. The copies are destroyed on
 * world unload. The knob test checks that repeated scans add only one spring-toggle control and
 * leave the indicator without one.
 */
using Effects;
using RollingStock;
using RollingStock.ContinuousControls;
using UnityEngine;
using Xunit;

namespace ModernMowCabMap.Tests
{
    public class HeadlightTests : LoadedWorld
    {
        /// <summary>
        /// World.Headlight puts the controller on a child named after the part plus Lamp, not on
        /// the part node itself.
        /// </summary>
        HeadlightController Lamp(string part) { return World.Nodes[part + " Lamp"].GetComponent<HeadlightController>(); }

        [Fact]
        public void HeadlightsTurnCoolAndWorkLightsFloodWithCopiedProfiles()
        {
            var front = Lamp("Headlight Front");
            var rear = Lamp("Headlight Rear");
            var work = Lamp("Work Light Left");
            var marker = Lamp("Marker");
            // Read before any frame runs, so these are the game's own profiles from World.Build.
            var glow = front.emissiveLightProfile;
            var workGlow = work.emissiveLightProfile;
            var shaft = work.volumetricLightProfile;
            var markerGlow = marker.emissiveLightProfile;
            World.Run(0.5f);

            Assert.Equal((true, 7000f), (front.light.useColorTemperature, front.light.colorTemperature));
            Assert.Equal((true, 7000f), (rear.light.useColorTemperature, rear.light.colorTemperature));
            var cool = front.emissiveLightProfile;
            Assert.Same(cool, rear.emissiveLightProfile);   // one copy per source profile
            // The source colour's alpha of 0.8 is kept, while the colour channels change from (1,
            // 0.9, 0.7).
            Assert.Equal(new Color(0.633f, 0.628f, 0.665f, 0.8f), cool.emissionColor);

            Assert.Equal((LightType.Spot, 100f, 55f, 24f, false),
                (work.light.type, work.light.spotAngle, work.light.innerSpotAngle, work.light.range, work.light.useColorTemperature));
            // 90 and 45 are 4.5 times the source's 20 and 10, set on a copy.
            Assert.Equal((90f, 45f), (work.emissiveLightProfile.lightIntensityNight, work.emissiveLightProfile.lightIntensityDay));
            Assert.Equal(0f, work.volumetricLightProfile.baseIntensity);

            // The marker, which has no volumetric profile, keeps its point light and its very same
            // profile object.
            Assert.Equal((LightType.Point, false), (marker.light.type, marker.light.useColorTemperature));
            Assert.Same(markerGlow, marker.emissiveLightProfile);

            // The game's own profiles are never changed.
            Assert.Equal(new Color(1f, 0.9f, 0.7f, 0.8f), glow.emissionColor);
            Assert.Equal((20f, 10f), (workGlow.lightIntensityNight, workGlow.lightIntensityDay));
            Assert.Equal(1f, shaft.baseIntensity);

            World.Run(1f);
            Assert.Same(cool, front.emissiveLightProfile);
            Mod.OnWorldUnload();
            // Unity's == reports a destroyed object as null even while the reference is still
            // held, so Assert.Null would not see the destruction.
            Assert.True(cool == null);
        }

        [Fact]
        public void TheHeadlightsKnobGetsOneSpringToggle()
        {
            var knob = World.Nodes["Headlight Knob"];
            World.Run(1.5f);   // two scans

            // Includes inactive children, so a control added on a hidden child still counts; the
            // second scan must not add another.
            var added = knob.GetComponentsInChildren<HeadlightControl>(true);
            Assert.Single(added);
            Assert.Same(knob.GetComponent<RadialAnimatedControl>(), added[0].control);
            Assert.Equal(HeadlightControlStyle.SpringToggle, added[0].style);
            Assert.True(knob.gameObject.activeSelf);
            Assert.Null(World.Nodes["Headlight Indicator"].GetComponent<HeadlightControl>());
        }
    }
}
