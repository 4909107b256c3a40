// Stand-in for the Unity engine: camera, raycasts, colliders, terrain, renderers, materials and textures.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        /// <summary>
        /// Unlike Unity, which returns the first enabled camera tagged MainCamera, this stub
        /// ignores tags and takes the first enabled Camera on any active object.
        /// </summary>
        public static Camera main => EngineHost.gameObjects.Where(g => g.activeInHierarchy)
            .Select(g => g.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        /// <summary>For an orthographic camera looking straight down, screen y running along world z.</summary>
        public Ray ScreenPointToRay(Vector3 screen)
        {
            float unitsPerPixel = 2f * orthographicSize / Screen.height;
            Vector3 p = transform.position;
            return new Ray(new Vector3(p.x + (screen.x - Screen.width / 2f) * unitsPerPixel, p.y,
                p.z + (screen.y - Screen.height / 2f) * unitsPerPixel), Vector3.down);
        }
    }

    public struct RaycastHit
    {
        public Vector3 point;
        public float distance;
        public Collider collider;
        public Transform transform => collider.transform;
    }

    public static class Physics
    {
        public static bool Raycast(Ray ray, out RaycastHit hit, float maxDistance = Mathf.Infinity)
        {
            RaycastHit[] hits = RaycastAll(ray, maxDistance);
            hit = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        /// <summary>Hits on active terrain and box colliders, nearest first.</summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = Mathf.Infinity)
        {
            var hits = new List<RaycastHit>();
            foreach (GameObject go in EngineHost.gameObjects.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Collider c in go.components.OfType<Collider>())
                    if (c.enabled && c.Intersect(ray, out float distance) && distance <= maxDistance)
                        hits.Add(new RaycastHit { point = ray.GetPoint(distance), distance = distance, collider = c });
            }
            // Unity leaves the order of RaycastAll results undefined; this stub sorts them by
            // distance, so Raycast here gets the nearest hit.
            return hits.OrderBy(h => h.distance).ToArray();
        }
    }

    public abstract class Collider : Component
    {
        public bool enabled = true;
        internal abstract bool Intersect(Ray ray, out float distance);
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override bool Intersect(Ray ray, out float distance)
        {
            Vector3 scale = transform.localScale;
            Vector3 mid = transform.position + Vector3.Scale(center, scale);
            Vector3 half = Vector3.Scale(size, scale) * 0.5f;
            float near = 0f, far = float.MaxValue;
            distance = 0f;
            float[] o = { ray.origin.x, ray.origin.y, ray.origin.z }, d = { ray.direction.x, ray.direction.y, ray.direction.z };
            float[] lo = { mid.x - Math.Abs(half.x), mid.y - Math.Abs(half.y), mid.z - Math.Abs(half.z) };
            float[] hi = { mid.x + Math.Abs(half.x), mid.y + Math.Abs(half.y), mid.z + Math.Abs(half.z) };
            // Slab test on an axis-aligned box sized by localScale alone, so rotation and parent
            // scale are ignored, unlike Unity's BoxCollider; a ray starting inside the box hits at
            // distance 0 here, whereas Unity's raycasts do not detect colliders they start inside.
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-7f) { if (o[i] < lo[i] || o[i] > hi[i]) return false; continue; }
                float t1 = (lo[i] - o[i]) / d[i], t2 = (hi[i] - o[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far) return false;
            }
            distance = near;
            return true;
        }
    }

    public sealed class TerrainCollider : Collider
    {
        public TerrainData terrainData;

        /// <summary>Meets the surface under the ray's origin, inside the terrain's bounds.</summary>
        internal override bool Intersect(Ray ray, out float distance)
        {
            distance = 0f;
            if (terrainData == null || ray.direction.y >= 0f) return false;
            Vector3 local = ray.origin - transform.position;
            Vector3 size = terrainData.size;
            if (local.x < 0 || local.z < 0 || local.x > size.x || local.z > size.z) return false;
            float surface = transform.position.y + terrainData.HeightAt(local.x / size.x, local.z / size.z) * size.y;
            distance = (ray.origin.y - surface) / -ray.direction.y;
            return distance >= 0f;
        }
    }

    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData;
        public static Terrain activeTerrain => EngineHost.gameObjects.Where(g => g.activeInHierarchy)
            .Select(g => g.GetComponent<Terrain>()).LastOrDefault(t => t != null && t.enabled);

        /// <summary>The surface height at a world point, above the terrain's own position, clamped to its bounds.</summary>
        public float SampleHeight(Vector3 worldPosition)
        {
            Vector3 local = worldPosition - transform.position;
            Vector3 size = terrainData.size;
            return terrainData.HeightAt(Mathf.Clamp01(local.x / size.x), Mathf.Clamp01(local.z / size.z)) * size.y;
        }
    }

    public sealed class TerrainData : Object
    {
        float[,] heights = new float[33, 33];
        public Vector3 size = new Vector3(1000, 600, 1000);

        public int heightmapResolution
        {
            get => heights.GetLength(0);
            set => heights = new float[value, value];
        }

        public float[,] GetHeights(int xBase, int yBase, int width, int height)
        {
            var result = new float[height, width];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++) result[y, x] = heights[yBase + y, xBase + x];
            return result;
        }

        public void SetHeights(int xBase, int yBase, float[,] values)
        {
            for (int y = 0; y < values.GetLength(0); y++)
                for (int x = 0; x < values.GetLength(1); x++) heights[yBase + y, xBase + x] = Mathf.Clamp01(values[y, x]);
        }

        internal float HeightAt(float u, float v)
        {
            int last = heightmapResolution - 1;
            // Takes the nearest heightmap sample with no interpolation, unlike Unity, which
            // interpolates between samples.
            return heights[Mathf.RoundToInt(v * last), Mathf.RoundToInt(u * last)];
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material sharedMaterial;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public bool receiveShadows = true;
        readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        bool ownMaterial;

        public Material material
        {
            get
            {
                if (!ownMaterial && sharedMaterial != null) { sharedMaterial = new Material(sharedMaterial); ownMaterial = true; }
                return sharedMaterial;
            }
            set { sharedMaterial = value; ownMaterial = true; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock into) => into.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock from) => block.CopyFrom(from);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] positions = new Vector3[2];
        public float startWidth = 1f, endWidth = 1f;

        public int positionCount
        {
            get => positions.Length;
            set => Array.Resize(ref positions, value);
        }

        public void SetPosition(int index, Vector3 position) => positions[index] = position;
        public Vector3 GetPosition(int index) => positions[index];
    }

    public sealed class Shader : Object
    {
        /// <summary>
        /// Never null here: any name yields a new Shader, whereas Unity's Shader.Find returns null
        /// for a shader it cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public sealed class Material : Object
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();
        public Shader shader;
        public int renderQueue = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader?.name ?? ""; colors["_Color"] = Color.white; }

        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors);
            ints = new Dictionary<string, int>(source.ints);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string property) => colors.ContainsKey(property) || ints.ContainsKey(property);
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : Color.black;
        public void SetInt(string property, int value) => ints[property] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public bool isEmpty => colors.Count == 0;
        public void SetColor(string property, Color value) => colors[property] = value;
        public Color GetColor(string property) => colors.TryGetValue(property, out Color c) ? c : Color.black;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            colors.Clear();
            foreach (var pair in other.colors) colors[pair.Key] = pair.Value;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public sealed class Texture2D : Texture
    {
        byte[] pixels;

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width; this.height = height;
            // The format and mip-chain arguments are ignored here; the buffer always holds four
            // bytes per pixel.
            pixels = new byte[width * height * 4];
        }

        /// <summary>Decodes PNG or JPEG data; false when the data is neither.</summary>
        public bool LoadImage(byte[] data, bool markNonReadable = false)
        {
            try
            {
                var image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                width = image.Width; height = image.Height; pixels = image.Data;
                return true;
            }
            catch (Exception) { return false; }
        }
    }
}
