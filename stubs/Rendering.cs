// Stand-in for Unity's rendering: nothing is drawn. Sprites, textures, materials, lights and cameras
// hold their values; a sprite's bounds come from its texture rect at 100 pixels per unit. Gizmos
// records what OnDrawGizmos draws when the host asks. Leaves out: shaders, meshes, drawing itself.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum LightType { Point }
    public enum LightShadows { None }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
        public void SetPixels(Color[] colors) { _pixels = colors; }
        public void Apply() { }
    }

    public class Material : Object { }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Bounds bounds { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            Vector3 size = new Vector3(rect.width / 100f, rect.height / 100f, 0f);
            Vector3 center = new Vector3((0.5f - pivot.x) * size.x, (0.5f - pivot.y) * size.y, 0f);
            return new Sprite { texture = texture, rect = rect, bounds = new Bounds(center, size) };
        }
    }

    public class SpriteRenderer : Component
    {
        public Sprite sprite;
        public Color color = Color.white;
        public bool flipX;
        public int sortingOrder;
        public Material material;
        public bool enabled = true;
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float range = 10f;
        public float intensity = 1f;
        public LightShadows shadows;
    }

    public class Camera : Behaviour { }

    public static class Gizmos
    {
        /// <summary>What OnDrawGizmos drew: kind (Cube, WireCube), world centre, world size, colour.</summary>
        internal static readonly List<(string kind, Vector3 center, Vector3 size, Color color)> Drawn = new List<(string, Vector3, Vector3, Color)>();
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;

        public static void DrawCube(Vector3 center, Vector3 size) => Record("Cube", center, size);
        public static void DrawWireCube(Vector3 center, Vector3 size) => Record("WireCube", center, size);

        private static void Record(string kind, Vector3 center, Vector3 size)
        {
            Vector3 s = matrix.MultiplyVector(size);
            Drawn.Add((kind, matrix.MultiplyPoint3x4(center), new Vector3(System.Math.Abs(s.x), System.Math.Abs(s.y), System.Math.Abs(s.z)), color));
        }
    }
}
