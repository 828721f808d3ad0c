/*
 * Stand-in for the Unity engine's pictures, cameras and renderers, which no registry serves:
 * textures that hold pixels, real JPEG and PNG through the managed StbImageSharp and
 * StbImageWriteSharp packages, cameras that project for an orthographic view and whose Render
 * paints a plain picture that depends on where the camera stands (a renderer is not rebuilt),
 * materials, renderers, the canvas and a physics query with no colliders. The real UnityEngine
 * replaces this file in the field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine;

public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
public enum FilterMode { Point, Bilinear }
public enum TextureWrapMode { Repeat, Clamp }
public enum RenderTextureFormat { ARGB32 = 0 }
public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }
public enum QueryTriggerInteraction { UseGlobal, Ignore }

public class Texture : Object
{
    /// <summary>Rows bottom first, as the engine keeps them.</summary>
    internal Color32[] Pixels = new Color32[0];

    public virtual int width { get; protected set; }
    public virtual int height { get; protected set; }
    public FilterMode filterMode { get; set; }
    public TextureWrapMode wrapMode { get; set; }

    internal void Resize(int w, int h)
    {
        width = w;
        height = h;
        Pixels = new Color32[w * h];
    }
}

public sealed class Texture2D : Texture
{
    public Texture2D(int width, int height, TextureFormat format, bool mipChain) => Resize(width, height);

    public Color32[] GetPixels32() => (Color32[])Pixels.Clone();

    public void SetPixels32(Color32[] colors) => Array.Copy(colors, Pixels, Math.Min(colors.Length, Pixels.Length));

    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
    {
        // Nothing is uploaded anywhere: the pixels are the picture.
    }

    /// <summary>Copies a block of the active render texture to (destX, destY) of this texture.</summary>
    public void ReadPixels(Rect source, int destX, int destY)
    {
        var src = RenderTexture.active;
        if (src == null) return;
        for (int y = 0; y < (int)source.height; y++)
        {
            for (int x = 0; x < (int)source.width; x++)
            {
                int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                if (sx < src.width && sy < src.height && dx < width && dy < height)
                    Pixels[dy * width + dx] = src.Pixels[sy * src.width + sx];
            }
        }
    }
}

public sealed class RenderTexture : Texture
{
    public static RenderTexture active { get; set; }

    public RenderTexture(int width, int height, int depth, RenderTextureFormat format) => Resize(width, height);

    public RenderTexture(int width, int height, int depth) => Resize(width, height);

    public bool Create() => true;
}

public sealed class Sprite : Object
{
    public Texture2D texture { get; private set; }

    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
        new Sprite { texture = texture };
}

/// <summary>Real image files: StbImageSharp decodes, StbImageWriteSharp encodes.</summary>
public static class ImageConversion
{
    /// <summary>Decodes a JPEG or PNG into the texture, resizing it; false for bytes that are no picture.</summary>
    public static bool LoadImage(Texture2D tex, byte[] data)
    {
        StbImageSharp.ImageResult img;
        try
        {
            img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
        }
        catch (Exception)
        {
            return false;
        }
        tex.Resize(img.Width, img.Height);
        for (int y = 0; y < img.Height; y++)
        {
            // Files keep the top row first, the engine the bottom row.
            int row = (img.Height - 1 - y) * img.Width * 4;
            for (int x = 0; x < img.Width; x++)
            {
                int i = row + x * 4;
                tex.Pixels[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
            }
        }
        return true;
    }

    public static byte[] EncodeToJPG(this Texture2D tex, int quality = 75)
    {
        var rgba = new byte[tex.width * tex.height * 4];
        for (int y = 0; y < tex.height; y++)
        {
            for (int x = 0; x < tex.width; x++)
            {
                var p = tex.Pixels[y * tex.width + x];
                int i = ((tex.height - 1 - y) * tex.width + x) * 4;
                rgba[i] = p.r; rgba[i + 1] = p.g; rgba[i + 2] = p.b; rgba[i + 3] = p.a;
            }
        }
        using var ms = new MemoryStream();
        new StbImageWriteSharp.ImageWriter().WriteJpg(rgba, tex.width, tex.height,
            StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, ms, quality);
        return ms.ToArray();
    }
}

public sealed class Camera : Behaviour
{
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public float nearClipPlane { get; set; } = 0.3f;
    public float farClipPlane { get; set; } = 1000f;
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; }
    public RenderTexture targetTexture { get; set; }

    public float aspect => targetTexture != null && targetTexture.height > 0 ? (float)targetTexture.width / targetTexture.height : 16f / 9f;

    /// <summary>
    /// For an orthographic camera: (0,0) is the bottom left of its view, (1,1) the top right, z
    /// the distance in front. A map camera at height 10 looking straight down with size 20 and a
    /// square target sees a point 20 units to its east at x 1.
    /// </summary>
    public Vector3 WorldToViewportPoint(Vector3 world)
    {
        var local = Quaternion.Inverse(transform.rotation) * (world - transform.position);
        return new Vector3(0.5f + local.x / (2f * orthographicSize * aspect), 0.5f + local.y / (2f * orthographicSize), local.z);
    }

    /// <summary>
    /// Paints the target texture with a plain picture that depends on where the camera stands and
    /// which way it faces: stripes that shift with x and z, a tint from the height and the facing.
    /// </summary>
    public void Render()
    {
        var rt = targetTexture;
        if (rt == null) return;
        Vector3 p = transform.position;
        float yaw = transform.eulerAngles.y * Mathf.Deg2Rad;
        for (int y = 0; y < rt.height; y++)
        {
            float v = (float)y / rt.height;
            for (int x = 0; x < rt.width; x++)
            {
                float u = (float)x / rt.width;
                byte r = (byte)(127 + 120 * Mathf.Sin(p.x * 0.7f + u * 9f + yaw));
                byte g = (byte)(127 + 120 * Mathf.Sin(p.z * 0.7f + v * 7f - yaw));
                byte b = (byte)(v < 0.5f ? 60 + ((int)(p.y * 10) & 63) : 180);
                rt.Pixels[y * rt.width + x] = new Color32(r, g, b, 255);
            }
        }
    }
}

public sealed class Shader : Object
{
    public static Shader Find(string name) => new Shader { name = name };
}

public sealed class Material : Object
{
    readonly Dictionary<string, Texture> _textures = new Dictionary<string, Texture>();

    public Material(Shader shader) => name = shader != null ? shader.name : "";

    /// <summary>A copy with the same textures in the same slots.</summary>
    public Material(Material source)
    {
        name = source.name;
        foreach (var pair in source._textures) _textures[pair.Key] = pair.Value;
    }

    public Texture mainTexture
    {
        get => GetTexture("_MainTex");
        set => SetTexture("_MainTex", value);
    }

    public string[] GetTexturePropertyNames() => _textures.Keys.ToArray();
    public Texture GetTexture(string property) => _textures.TryGetValue(property, out var t) ? t : null;
    public void SetTexture(string property, Texture value) => _textures[property] = value;
}

public class Renderer : Component
{
    Material[] _materials = new Material[0];

    public bool enabled { get; set; } = true;

    /// <summary>Reading gives a copy, so a change counts only once the array is assigned back.</summary>
    public Material[] sharedMaterials
    {
        get => (Material[])_materials.Clone();
        set => _materials = (Material[])value.Clone();
    }
}

public sealed class MeshRenderer : Renderer
{
}

public sealed class LineRenderer : Renderer
{
}

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public Camera worldCamera { get; set; }
    public float planeDistance { get; set; } = 100f;

    public static void ForceUpdateCanvases()
    {
        // Rectangles are worked out when they are read, so there is nothing to bring up to date.
    }
}

public static class Physics
{
    /// <summary>The stand-in level has no colliders, so nothing ever blocks a line.</summary>
    public static bool Linecast(Vector3 start, Vector3 end, int layerMask, QueryTriggerInteraction query) => false;
}
