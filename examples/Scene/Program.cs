// The host's part, as Unity would run it: builds the scene, plugs the asset loader into
// ResourceManagerHandler, runs frames and prints what the game's scripts made of it.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DynamicAtlas;

public static class Scene
{
	/// <summary>
	/// Shared by the sprite materials that Add makes and by MaterialManager's default, which
	/// exSprite falls back on when a sprite has no material.
	/// </summary>
	public static readonly Shader DefaultShader = Shader.Find("ex2D/Alpha Blended");

	/// <summary>The GameObject that the game's scene holds, set while inactive and then activated.</summary>
	public static GameObject Build()
	{
		var root = new GameObject("DynamicAtlas");
		// The root stays inactive while its components are added and set, so none of them gets
		// Awake or OnEnable before its shaders and blit material are in place. The SetActive(true)
		// below wakes them in the order they were added.
		root.SetActive(false);
		root.AddComponent<DynamicAtlasRenderer>().blitMaterial = new Material(Shader.Find("Hidden/Blit"));
		root.AddComponent<DynamicAtlasManager>();
		root.AddComponent<DynamicSpriteManager>();
		var materials = root.AddComponent<MaterialManager>();
		materials.DefaultShader = DefaultShader;
		materials.Custom1Shader = Shader.Find("Custom/Sprite1");
		materials.Custom2Shader = Shader.Find("Custom/Sprite2");
		root.AddComponent<ResourceLoader>();
		root.SetActive(true);

		// The game's asset-bundle loader is not part of this code: bundles are read with Resources.Load.
		var handler = ResourceManagerHandler.GetInstance();
		// This loader works synchronously. A path that Resources.Load cannot find calls
		// onFailed(true) and returns false; any other path calls onComplete with the asset wrapped
		// in a ResourceHolder, then returns true.
		handler.m_RequestLoad = (path, version, priority, onComplete, onFailed) =>
		{
			var asset = Resources.Load(path);
			if (asset == null) { onFailed(true); return false; }
			onComplete(new ResourceHolder(asset));
			return true;
		};
		// Every request has already finished before RequestLoad returns, so nothing is ever
		// pending, and cancelling or reprioritising just reports success.
		handler.m_CancelLoad = path => true;
		handler.m_SetPriority = (key, priority) => true;
		DynamicSpriteManager.SetVersionDic(new Dictionary<string, int> { { "DAT_pack0_DL", 2 }, { "DAA_pack0_DL", 3 } });
		return root;
	}

	/// <summary>A component on a GameObject that is set while inactive, then activated.</summary>
	public static T Add<T>(Action<T> set, Texture texture = null) where T : Component
	{
		var go = new GameObject(typeof(T).Name);
		go.SetActive(false);
		var component = go.AddComponent<T>();
		// exSprite.Awake builds its mesh only when it has an atlas or a textured material, so a
		// texture given here must be on the material before activation. The Renderer is the one
		// that T's RequireComponent attributes added.
		if (texture != null) { go.GetComponent<Renderer>().sharedMaterial = new Material(DefaultShader) { mainTexture = texture }; }
		set(component);
		go.SetActive(true);
		return component;
	}

	/// <summary>
	/// Starts every load, then runs at most 100 frames. It returns true after the first frame in
	/// which IsLoadComplete holds for every name, and false if that never happens; an empty list
	/// returns true after one frame.
	/// </summary>
	public static bool LoadAndWait(params string[] textureNames)
	{
		foreach (var name in textureNames) { DynamicSpriteManager.LoadAsync(name, 1, ResourceLoader.PRIORITY.DECO_PARTS); }
		for (int frame = 0; frame < 100; frame++)
		{
			Engine.RunFrame();
			if (textureNames.All(DynamicSpriteManager.IsLoadComplete)) { return true; }
		}
		return false;
	}

	static GameObject root;

	static IEnumerable<DynamicAtlas.DynamicAtlas> Atlases()
	{
		// Reads the manager on the root that Main stores, so it must not be called before Build's
		// result has been assigned.
		return root.GetComponent<DynamicAtlasManager>().dynamicsAtlasList;
	}

	static void Main()
	{
		root = Build();
		var dynamicAtlas = ScriptableObject.CreateInstance<exAtlas>();
		dynamicAtlas.dynamic = true;
		var names = new[] { "icon_a", "icon_b" };
		// Each sprite gets its atlas before Awake. Because the atlas has no elements, useAtlas is
		// false, and the first mesh shows the full trimUV until a tile arrives.
		var sprites = names.Select(n => Add<exSprite>(s => { s.atlas = dynamicAtlas; s.textureName = n; })).ToList();

		Console.WriteLine("load " + string.Join(", ", names) + ": " + (LoadAndWait(names) ? "complete" : "not complete"));
		foreach (var atlas in Atlases())
		{
			Console.WriteLine("atlas " + atlas.texture.width + "x" + atlas.texture.height + " " + atlas.texture.format);
		}
		foreach (var sprite in sprites) { DynamicSpriteManager.NotifyBlitComplete(sprite); Print(sprite); }

		foreach (var name in names) { DynamicSpriteManager.CancelLoad(name); }
		Console.WriteLine("released " + string.Join(", ", names));
		// A fresh sprite for icon_b, made after both names were cancelled, shows whether a
		// released name loads again.
		var again = Add<exSprite>(s => { s.atlas = dynamicAtlas; s.textureName = "icon_b"; });
		Console.WriteLine("load icon_b again: " + (LoadAndWait("icon_b") ? "complete" : "not complete"));
		DynamicSpriteManager.NotifyBlitComplete(again);
		Print(again);

		var texture = new Texture2D(100, 100);
		var border = ScriptableObject.CreateInstance<exGUIBorder>();
		border.border = new RectOffset(10, 10, 10, 10);
		// The 100 x 100 texture goes on each plane's material so that its Awake builds a mesh. The
		// 10-pixel insets on all four sides feed both borders of the multi-border sprite and the
		// gauge's single border.
		var quad = Add<exSpriteQuad>(q => q.anchor = exPlane.Anchor.TopLeft, texture);
		var multi = Add<exSpriteMultiBorder>(m => { m.SetBorder(border, null, -1); m.SetBorder2(border, null, -1); m.center = 10; }, texture);
		var gauge = Add<exSpriteBorderGaugeBar>(g => { g.anchor = exPlane.Anchor.TopLeft; g.SetBorder(border, null, -1); g.barValue = 0.95f; }, texture);
		Engine.RunFrame();
		PrintMesh("exSpriteQuad", quad.meshFilter.sharedMesh);
		PrintMesh("exSpriteMultiBorder", multi.meshFilter.sharedMesh);
		PrintMesh("exSpriteBorderGaugeBar at 0.95", gauge.meshFilter.sharedMesh);
	}

	static void Print(exSprite sprite)
	{
		var material = sprite.GetComponent<Renderer>().sharedMaterial;
		var atlas = material.mainTexture as RenderTexture;
		var uv = sprite.meshFilter.sharedMesh.uv;
		// UV y grows upward, so (1 - y) turns it into pixels from the top: a UV of (0.5, 1) prints
		// as (AtlasSize / 2, 0). The last value is true only when the main texture is a
		// RenderTexture and is the first atlas's texture.
		Console.WriteLine(sprite.textureName + ": UVs in atlas pixels from the top " + string.Join(" ", uv.Select(p => "(" + p.x * DynamicAtlas.DynamicAtlas.AtlasSize + ", " + (1 - p.y) * DynamicAtlas.DynamicAtlas.AtlasSize + ")"))
			+ ", material " + material.shader.name + " on the atlas texture: " + (atlas != null && atlas == Atlases().First().texture));
	}

	static void PrintMesh(string what, Mesh mesh)
	{
		var v = mesh.vertices;
		// Each figure is the vertex count, the index count and the x and y extents of the
		// vertices.
		Console.WriteLine(what + ": " + v.Length + " vertices, " + mesh.triangles.Length + " indices, x " + v.Min(p => p.x) + ".." + v.Max(p => p.x) + ", y " + v.Min(p => p.y) + ".." + v.Max(p => p.y));
	}
}
