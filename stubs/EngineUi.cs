/*
 * Stand-in for the engine's UI (UnityEngine.UI), TextMeshPro and the HD render pipeline's camera
 * settings, which no registry serves. Graphics keep what they are told to show (colour, text,
 * texture, sprite) so that whatever reads the canvas sees it; a graphic whose vertices are marked
 * dirty builds its mesh at once into a VertexHelper. HDAdditionalCameraData only holds the
 * settings written to it. The real assemblies replace this file in the field.
 */
using System.Collections.Generic;
using UnityEngine;

namespace UnityEngine.UI
{
    public class Graphic : MonoBehaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
        public RectTransform rectTransform => (RectTransform)transform;

        /// <summary>Stand-in only: how many vertices the graphic's mesh had when it was last built.</summary>
        public int MeshVertexCount { get; private set; }

        /// <summary>The mesh is rebuilt straight away; the stand-in draws nothing with it.</summary>
        public void SetVerticesDirty()
        {
            var vh = new VertexHelper();
            OnPopulateMesh(vh);
            MeshVertexCount = vh.currentVertCount;
        }

        protected virtual void OnPopulateMesh(VertexHelper vh) => vh.Clear();
    }

    public class MaskableGraphic : Graphic
    {
    }

    public sealed class Image : MaskableGraphic
    {
        public Sprite sprite { get; set; }
    }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture texture { get; set; }
        public Rect uvRect { get; set; } = new Rect(0, 0, 1, 1);
    }

    public sealed class CanvasScaler : MonoBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }

        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; } = new Vector2(800, 600);
    }

    public sealed class VertexHelper
    {
        readonly List<Vector3> _positions = new List<Vector3>();
        readonly List<int> _indices = new List<int>();

        public int currentVertCount => _positions.Count;

        public void Clear()
        {
            _positions.Clear();
            _indices.Clear();
        }

        public void AddVert(Vector3 position, Color32 color, Vector2 uv0) => _positions.Add(position);

        public void AddTriangle(int a, int b, int c) => _indices.AddRange(new[] { a, b, c });
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions
    {
        TopLeft = 257, Left = 513, Center = 514, Right = 516, MidlineLeft = 4097, MidlineRight = 4100,
    }

    public enum TextOverflowModes { Overflow = 0 }

    public sealed class TMP_FontAsset : Object
    {
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; } = new TMP_FontAsset { name = "Default" };
    }

    public class TextMeshProUGUI : UnityEngine.UI.MaskableGraphic
    {
        public string text { get; set; } = "";
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public TextAlignmentOptions alignment { get; set; }
        public bool enableWordWrapping { get; set; } = true;
        public TextOverflowModes overflowMode { get; set; }
    }

    public sealed class TMP_InputField : MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.Rendering.HighDefinition
{
    public enum FrameSettingsField
    {
        ShadowMaps = 20, SSR = 23, SSAO = 24, Volumetrics = 28, Postprocess = 60, ExposureControl = 83,
    }

    /// <summary>128 flags in two words.</summary>
    public struct BitArray128
    {
        ulong _low, _high;

        public bool this[uint index]
        {
            get => index < 64 ? (_low & (1UL << (int)index)) != 0 : (_high & (1UL << (int)(index - 64))) != 0;
            set
            {
                if (index < 64) _low = value ? _low | (1UL << (int)index) : _low & ~(1UL << (int)index);
                else _high = value ? _high | (1UL << (int)(index - 64)) : _high & ~(1UL << (int)(index - 64));
            }
        }
    }

    public struct FrameSettingsOverrideMask
    {
        public BitArray128 mask;
    }

    public struct FrameSettings
    {
        BitArray128 _enabled;

        public void SetEnabled(FrameSettingsField field, bool value) => _enabled[(uint)field] = value;
    }

    public sealed class HDAdditionalCameraData : MonoBehaviour
    {
        public enum ClearColorMode { Sky, Color, None }

        public ClearColorMode clearColorMode;
        public Color backgroundColorHDR;
        public int volumeLayerMask = -1;
        public bool customRenderingSettings;
        public FrameSettingsOverrideMask renderingPathCustomFrameSettingsOverrideMask;
        public FrameSettings renderingPathCustomFrameSettings;
    }
}
