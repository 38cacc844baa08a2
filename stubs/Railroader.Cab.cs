// Stand-in for the game Railroader's world map, lamps, cab controls, picking and coordinate helpers.
// Only what the mod, example/ and the tests call; the host (example/) puts them in the scene.
using Model.Definition.Components;
using RollingStock.ContinuousControls;
using UnityEngine;

public class EmissiveLightProfile : ScriptableObject
{
    public Color emissionColor;
    public float lightIntensityNight;
    public float lightIntensityDay;
}

public class VolumetricLightProfile : ScriptableObject
{
    public float baseIntensity;
}

public interface IPickable
{
    float MaxPickDistance { get; }
    int Priority { get; }
    TooltipInfo TooltipInfo { get; }
    PickableActivationFilter ActivationFilter { get; }
    void Activate(PickableActivateEvent evt);
    void Deactivate();
}

public enum PickableActivationFilter { PointerDown }

public struct PickableActivateEvent { }

public class TooltipInfo
{
    public static readonly TooltipInfo Empty = new TooltipInfo(null, null);

    public TooltipInfo(string title, string text)
    {
        Title = title;
        Text = text;
    }

    public string Title { get; }
    public string Text { get; }
}

namespace Helpers
{
    public static class WorldToGameExtensions
    {
        // Where the world's origin lies in game coordinates: the floating origin, moved by the host.
        public static Vector3 FloatingOrigin;

        public static Vector3 WorldToGame(this Vector3 world) { return world + FloatingOrigin; }
    }
}

namespace UI.Map
{
    public class MapBuilder : MonoBehaviour
    {
        public static MapBuilder Shared { get; private set; }

        public Camera mapCamera;
        Transform _container;
        MapMesh _meshRenderer;

        /// The camera size that the map was last scaled for.
        public float ScaledFor { get; private set; }

        void OnEnable() { Shared = this; }

        // The map's container and mesh, where there are none; hidden, as with the map window shut.
        public void Rebuild()
        {
            if (_container == null)
            {
                var go = new GameObject("Map Container");
                go.transform.SetParent(transform, false);
                go.SetActive(false);
                _container = go.transform;
            }
            if (_meshRenderer == null)
            {
                _meshRenderer = new MapMesh();
            }
        }

        void UpdateForZoom() { ScaledFor = mapCamera.orthographicSize; }
    }

    public class MapMesh
    {
        public bool IsVisible { get; private set; }

        public void SetVisible(bool visible) { IsVisible = visible; }
    }
}

namespace Effects
{
    public class HeadlightController : MonoBehaviour
    {
        public Light light;
        public EmissiveLightProfile emissiveLightProfile;
        public VolumetricLightProfile volumetricLightProfile;
    }
}

namespace Model.Definition.Components
{
    public enum ControlPurpose { Control, Indicator }
}

namespace RollingStock.ContinuousControls
{
    public class RadialAnimatedControl : MonoBehaviour
    {
        public string displayName;
        public ControlPurpose ControlComponentPurpose;
    }
}

namespace RollingStock
{
    public enum HeadlightControlStyle { Toggle, SpringToggle }

    public class HeadlightControl : MonoBehaviour
    {
        public RadialAnimatedControl control;
        public HeadlightControlStyle style;
    }
}
