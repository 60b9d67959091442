// Stand-in for the Unity engine (not Unity itself): meshes, materials, shaders and textures hold
// their data; the renderer is not rebuilt, so GL and Graphics draw nothing.
using System.Collections.Generic;

namespace UnityEngine
{
	public enum FilterMode { Point, Bilinear, Trilinear }
	public enum RenderTextureFormat { ARGB32, Depth, ARGBHalf, Shadowmap, RGB565, ARGB4444 }

	public class Mesh : Object
	{
		private Vector3[] vertices_ = new Vector3[0];
		private Vector3[] normals_ = new Vector3[0];
		private Vector2[] uv_ = new Vector2[0];
		private Color[] colors_ = new Color[0];
		private int[] triangles_ = new int[0];

		public Vector3[] vertices { get { return (Vector3[])vertices_.Clone(); } set { vertices_ = (Vector3[])value.Clone(); } }
		public Vector3[] normals { get { return (Vector3[])normals_.Clone(); } set { normals_ = (Vector3[])value.Clone(); } }
		public Vector2[] uv { get { return (Vector2[])uv_.Clone(); } set { uv_ = (Vector2[])value.Clone(); } }
		public Color[] colors { get { return (Color[])colors_.Clone(); } set { colors_ = (Color[])value.Clone(); } }
		public int[] triangles { get { return (int[])triangles_.Clone(); } set { triangles_ = (int[])value.Clone(); } }
		public Bounds bounds { get; set; }

		public void Clear()
		{
			vertices_ = new Vector3[0]; normals_ = new Vector3[0]; uv_ = new Vector2[0];
			colors_ = new Color[0]; triangles_ = new int[0];
		}
	}

	public class MeshFilter : Component
	{
		public Mesh sharedMesh { get; set; }
		/// <summary>
		/// The getter returns the shared mesh itself, unlike Unity, which creates a mesh when none
		/// is set and duplicates one that other objects share.
		/// </summary>
		public Mesh mesh { get { return sharedMesh; } set { sharedMesh = value; } }
	}

	public class Renderer : Component
	{
		public Material sharedMaterial { get; set; }
	}

	public class MeshRenderer : Renderer
	{
	}

	public class Collider : Component
	{
	}

	public class MeshCollider : Collider
	{
		public Mesh sharedMesh { get; set; }
	}

	public class Shader : Object
	{
		private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();

		public static Shader Find(string name)
		{
			Shader shader;
			// Any name creates a shader here, and the same name always gives the same one, whereas
			// Unity's Shader.Find returns null for a shader that it cannot find.
			if (!shaders.TryGetValue(name, out shader)) { shaders.Add(name, shader = new Shader { name = name }); }
			return shader;
		}
	}

	public class Material : Object
	{
		private readonly Dictionary<string, Texture> textures = new Dictionary<string, Texture>();
		public Shader shader { get; set; }

		public Material(Shader shader) { this.shader = shader; }

		public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
		public void SetTexture(string name, Texture value) { textures[name] = value; }
		public Texture GetTexture(string name) { Texture t; textures.TryGetValue(name, out t); return t; }
	}

	public class Texture : Object
	{
		public virtual int width { get; set; }
		public virtual int height { get; set; }
		public FilterMode filterMode { get; set; }
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height) { this.width = width; this.height = height; }
	}

	public class RenderTexture : Texture
	{
		private bool created;
		public RenderTextureFormat format { get; set; }
		public bool useMipMap { get; set; }
		public bool generateMips { get; set; }
		public static RenderTexture active { get; set; }

		public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
		{
			this.width = width; this.height = height; this.format = format;
		}
		public bool Create() { return created = true; }
		public void Release() { created = false; }
		public bool IsCreated() { return created; }
		public void MarkRestoreExpected() { }
	}

	public static class GL
	{
		public static void PushMatrix() { }
		public static void PopMatrix() { }
		public static void LoadProjectionMatrix(Matrix4x4 mat) { }
		public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { }
	}

	public static class Graphics
	{
		public static void DrawTexture(Rect screenRect, Texture texture, Rect sourceRect, int leftBorder, int rightBorder, int topBorder, int bottomBorder, Material mat) { }
	}
}
