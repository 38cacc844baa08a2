// Stand-in for Unity's render pipeline hooks (UnityEngine.Rendering) and the Universal render pipeline's
// camera data (UnityEngine.Rendering.Universal). Nothing is drawn: a render only fires the callbacks.
using System;

namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext { }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        public static event Action<ScriptableRenderContext, Camera> endCameraRendering;

        internal static void Render(Camera camera)
        {
            beginCameraRendering?.Invoke(default, camera);
            endCameraRendering?.Invoke(default, camera);
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderShadows { get; set; } = true;
        public bool requiresColorTexture { get; set; }
        public bool requiresDepthTexture { get; set; }
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }

        int m_RendererIndex = -1;

        public void SetRenderer(int index) { m_RendererIndex = index; }
    }

    public static class CameraExtensions
    {
        // The camera's own data, added where it has none.
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera camera)
        {
            return camera.GetComponent<UniversalAdditionalCameraData>() ?? camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
        }
    }
}
