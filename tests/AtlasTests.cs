#define UNITY_EDITOR
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DynamicAtlas;
using Xunit;
using Atlas = DynamicAtlas.DynamicAtlas;

/// <summary>One scene for the process, as DynamicSpriteManager's mapping and ResourceLoader are static.</summary>
static class Shared
{
	public static readonly GameObject Root = Scene.Build();
	public static readonly exAtlas DynamicAtlas = ScriptableObject.CreateInstance<exAtlas>();
	static Shared() { DynamicAtlas.dynamic = true; }
}

public class AtlasTests
{
	readonly ResourceManagerHandler handler = ResourceManagerHandler.GetInstance();
	readonly GameObject root = Shared.Root;

	static exSprite Sprite(string textureName)
	{
		return Scene.Add<exSprite>(s => { s.atlas = Shared.DynamicAtlas; s.textureName = textureName; });
	}

	static Mesh MeshOf(exSprite sprite) { return sprite.meshFilter.sharedMesh; }

	// UVs as atlas pixels, counted from the top as tiles are.
	static string Pixels(Vector2[] uvs, int size = Atlas.AtlasSize)
	{
		return string.Join(" ", uvs.Select(p => "(" + p.x * size + ", " + (1 - p.y) * size + ")"));
	}

	static TexturePack Pack(int width, int height, int count = 1)
	{
		var pack = ScriptableObject.CreateInstance<TexturePack>();
		pack.tileSize = Enumerable.Repeat(new Vector2Int(width, height), count).ToArray();
		pack.tileSizeNormalized = Enumerable.Repeat(new Vector2Int(Atlas.NormalizeTileWidth(width), Atlas.NormalizeTileHeight(height)), count).ToArray();
		pack.needTileArea = new[] { new TexturePack.TileArea { width = Atlas.NormalizeTileWidth(width), totalHeight = Atlas.NormalizeTileHeight(height) * count } };
		pack.tileRectOnPack = new Rect[count];
		pack.tileTextures = Enumerable.Range(0, count).Select(i => new TexturePack.TileTexture { vertices = new Vector2[4] }).ToArray();
		return pack;
	}

	static Atlas NewAtlas()
	{
		Atlas.Init();
		var atlas = new Atlas();
		atlas.Initialize(false);
		return atlas;
	}

	[Fact]
	public void LoadShowAndRelease_ThroughTheScene()
	{
		var a = Sprite("icon_a");
		var b = Sprite("icon_b");
		Assert.True(Scene.LoadAndWait("icon_a", "icon_b"));
		Assert.True(DynamicSpriteManager.NotifyBlitComplete(a));
		Assert.True(DynamicSpriteManager.NotifyBlitComplete(b));
		Assert.Equal("(-32, -32, 0) (32, -32, 0) (-32, 32, 0) (32, 32, 0)", string.Join(" ", MeshOf(a).vertices));
		Assert.Equal(new[] { 0, 2, 1, 1, 2, 3 }, MeshOf(a).triangles);
		// Each UV rect is the picture (64 x 64, 32 x 48) inside its 1 px padded tile.
		var uvA = MeshOf(a).uv;
		Assert.Equal(64, (uvA[1].x - uvA[0].x) * Atlas.AtlasSize);
		Assert.Equal(64, (uvA[2].y - uvA[0].y) * Atlas.AtlasSize);
		Assert.Equal(32, (MeshOf(b).uv[1].x - MeshOf(b).uv[0].x) * Atlas.AtlasSize);
		var material = a.GetComponent<Renderer>().sharedMaterial;
		Assert.Contains(root.GetComponent<DynamicAtlasManager>().dynamicsAtlasList, atlas => atlas.texture == material.mainTexture);
		Assert.Same(Scene.DefaultShader, material.shader);

		Assert.True(DynamicSpriteManager.CancelLoad("icon_a"));
		Assert.True(DynamicSpriteManager.CancelLoad("icon_b"));
		Assert.False(DynamicSpriteManager.CancelLoad("icon_a"));
		// The emptied atlas is dropped; the next load takes the same places in a new one.
		Assert.True(Scene.LoadAndWait("icon_b"));
		var c = Sprite("icon_b");
		Assert.True(DynamicSpriteManager.NotifyBlitComplete(c));
		Assert.Equal(Pixels(MeshOf(b).uv), Pixels(MeshOf(c).uv));
		DynamicSpriteManager.CancelLoad("icon_b");
	}

	[Fact]
	public void SecondLoadCountsAReferenceAndLastReleaseCancels()
	{
		var requestLoad = handler.m_RequestLoad;
		var cancelLoad = handler.m_CancelLoad;
		var calls = new List<string>();
		handler.m_RequestLoad = (path, version, priority, onComplete, onFailed) => { calls.Add(path + " v" + version); return requestLoad(path, version, priority, onComplete, onFailed); };
		handler.m_CancelLoad = path => { calls.Add("cancel " + path); return true; };
		try
		{
			Assert.True(Scene.LoadAndWait("icon_a", "icon_b"));
			// Versions come from SetVersionDic, not from the load call.
			Assert.Equal(new[] { "DAT_pack0_DL v2", "DAA_pack0_DL v3" }, calls);
			Assert.True(DynamicSpriteManager.CancelLoad("icon_b"));
			Assert.True(DynamicSpriteManager.IsLoadComplete("icon_a"));
			Assert.Equal(2, calls.Count);
			Assert.True(DynamicSpriteManager.CancelLoad("icon_a"));
			Assert.Equal(new[] { "cancel pack0", "cancel pack0" }, calls.Skip(2));
		}
		finally
		{
			handler.m_RequestLoad = requestLoad;
			handler.m_CancelLoad = cancelLoad;
		}
		// Released while its blit is pending, the texture's tiles are freed once the blit ends.
		var atlases = root.GetComponent<DynamicAtlasManager>().dynamicsAtlasList;
		int allocated = atlases.Sum(atlas => atlas.AllocCount());
		DynamicSpriteManager.LoadAsync("icon_a", 1, ResourceLoader.PRIORITY.DECO_PARTS);
		Engine.RunFrame();
		Assert.True(DynamicSpriteManager.CancelLoad("icon_a"));
		Engine.RunFrame();
		Assert.Equal(allocated, atlases.Sum(atlas => atlas.AllocCount()));
	}

	[Fact]
	public void FailedLoadAbortsAndLoadsAnewLater()
	{
		var requestLoad = handler.m_RequestLoad;
		handler.m_RequestLoad = (path, version, priority, onComplete, onFailed) => { onFailed(true); return false; };
		try
		{
			DynamicSpriteManager.LoadAsync("icon_a", 1, ResourceLoader.PRIORITY.DECO_PARTS);
			Engine.RunFrame();
			bool cancelFlag = false;
			Assert.False(DynamicSpriteManager.IsLoadComplete("icon_a", ref cancelFlag));
			Assert.True(cancelFlag);
		}
		finally
		{
			handler.m_RequestLoad = requestLoad;
		}
		Assert.True(Scene.LoadAndWait("icon_a"));
		DynamicSpriteManager.CancelLoad("icon_a");
	}

	[Fact]
	public void SetPriorityForwardsBothBundles()
	{
		var setPriority = handler.m_SetPriority;
		var calls = new List<string>();
		handler.m_SetPriority = (key, priority) => { calls.Add(key + ":" + (int)priority); return true; };
		try
		{
			Assert.False(DynamicSpriteManager.SetPriority("icon_a", ResourceLoader.PRIORITY.LOW));
			Assert.True(Scene.LoadAndWait("icon_a"));
			// With highPriorityWriteFlag only a larger value replaces DECO_PARTS (11).
			Assert.True(DynamicSpriteManager.SetPriority("icon_a", ResourceLoader.PRIORITY.MAX, true));
			Assert.True(DynamicSpriteManager.SetPriority("icon_b", ResourceLoader.PRIORITY.LOW, true));
			Assert.True(DynamicSpriteManager.SetPriority("icon_a", ResourceLoader.PRIORITY.MAX));
			Assert.Equal(new[] { "DAT_pack0_DL:11", "DAA_pack0_DL:11", "DAT_pack0_DL:14", "DAA_pack0_DL:14", "DAT_pack0_DL:0", "DAA_pack0_DL:0" }, calls);
		}
		finally
		{
			handler.m_SetPriority = setPriority;
			DynamicSpriteManager.CancelLoad("icon_a");
		}
	}

	[Fact]
	public void PackTextureWhileBlitPendingThenAtlasTileOnce()
	{
		var sprite = Sprite("icon_b");
		DynamicSpriteManager.LoadAsync("icon_b", 1, ResourceLoader.PRIORITY.DECO_PARTS);
		Engine.RunFrame();
		Assert.False(DynamicSpriteManager.IsLoadComplete("icon_b"));
		Assert.True(root.GetComponent<DynamicSpriteManager>()._NotifyLoadComplete(sprite));
		var packMaterial = sprite.GetComponent<Renderer>().sharedMaterial;
		Assert.Equal(128, packMaterial.mainTexture.width);
		Assert.Equal("(67, 49) (99, 49) (67, 1) (99, 1)", Pixels(MeshOf(sprite).uv, 128));

		Engine.RunFrame();
		Assert.True(DynamicSpriteManager.NotifyBlitComplete(sprite));
		Assert.IsType<RenderTexture>(sprite.GetComponent<Renderer>().sharedMaterial.mainTexture);
		Assert.False(MaterialManager.I.IsManaged(packMaterial));
		// Once blitted, the packing texture is gone and is not handed any more.
		Assert.False(root.GetComponent<DynamicSpriteManager>()._NotifyLoadComplete(sprite));
		// The name already shown is not handed again.
		sprite.GetComponent<Renderer>().sharedMaterial = null;
		Assert.True(DynamicSpriteManager.NotifyBlitComplete(sprite, "icon_b"));
		Assert.Null(sprite.GetComponent<Renderer>().sharedMaterial);
		// A sprite on a plain atlas takes no tile.
		var plain = Scene.Add<exSprite>(s => { s.atlas = ScriptableObject.CreateInstance<exAtlas>(); s.textureName = "icon_b"; });
		Assert.False(DynamicSpriteManager.NotifyBlitComplete(plain));
		DynamicSpriteManager.CancelLoad("icon_b");
	}

	[Fact]
	public void Atlas_AllocatesSplitsAndInsetsUvs()
	{
		var atlas = NewAtlas();
		var pack = (TexturePack)Resources.Load("DAA_pack0_DL");
		Atlas.RenderResource first, second;
		var context = atlas.PrepareRender(pack, out first);
		Assert.Equal(new[] { "(0, 0)", "(66, 0)" }, first.runtimeTiles.Select(t => t.position.ToString()));
		Assert.Equal(new Rect(0, 0, 66, 66), context.dstRects[0]);
		Assert.Same(pack.tileRectOnPack, context.srcRects);
		Assert.Same(atlas.texture, context.dst);
		Assert.Equal("(1, 65) (65, 65) (1, 1) (65, 1)", Pixels(first.uvArray[0]));
		// The rest of each column is split: the second copy goes below the first.
		atlas.PrepareRender(pack, out second);
		Assert.Equal(new[] { "(0, 72)", "(66, 54)" }, second.runtimeTiles.Select(t => t.position.ToString()));
		Assert.Equal("(67, 103) (99, 103) (67, 55) (99, 55)", Pixels(second.uvArray[1]));
	}

	[Fact]
	public void Atlas_FreedNeighboursMerge()
	{
		var atlas = NewAtlas();
		Atlas.RenderResource a, b, c;
		atlas.PrepareRender(Pack(66, 66), out a);
		atlas.PrepareRender(Pack(66, 66), out b);
		atlas.Release(a);
		atlas.Release(b);
		// Unmerged, the 144 px tile could only go below the two freed 72 px tiles.
		atlas.PrepareRender(Pack(66, 144), out c);
		Assert.Equal("(0, 0)", c.runtimeTiles[0].position.ToString());
		Assert.Equal(144, c.runtimeTiles[0].height);
	}

	[Fact]
	public void Atlas_TallTileSkipsShorterFreeTileInTopBucket()
	{
		var atlas = NewAtlas();
		Atlas.RenderResource a, b, c, d, e;
		atlas.PrepareRender(Pack(66, 540), out a);
		atlas.PrepareRender(Pack(66, 468), out b);
		atlas.PrepareRender(Pack(66, 720), out c);
		atlas.PrepareRender(Pack(66, 288), out d);
		atlas.Release(c);
		atlas.Release(a);
		// Free tiles from 540 px up share one list: the 540 px tile comes first, the 720 px one fits.
		atlas.PrepareRender(Pack(66, 612), out e);
		Assert.Equal("(66, 0)", e.runtimeTiles[0].position.ToString());
		Assert.Equal(612, e.runtimeTiles[0].height);
	}

	[Fact]
	public void AtlasManager_OpensDropsCompressesAndReleases()
	{
		var go = new GameObject("atlases");
		go.SetActive(false);
		go.AddComponent<DynamicAtlasRenderer>();
		var manager = go.AddComponent<DynamicAtlasManager>();
		go.SetActive(true);
		// Seven columns of 130 x 1008 fill an atlas as far as a second copy can't fit.
		var full = Pack(130, 1008, 7);
		int blits = 0;
		var first = manager.Blit(full, new Texture2D(8, 8), () => blits++);
		var firstAtlas = first.atlas;
		var second = manager.Blit(full, new Texture2D(8, 8), () => blits++);
		Assert.NotSame(firstAtlas, second.atlas);
		Assert.Equal(RenderTextureFormat.ARGB32, firstAtlas.AtlasFormat);
		var empty = NewAtlas();
		manager.dynamicsAtlasList.Add(empty);
		// A column whose free space is taken exactly leaves no free tile, yet the atlas is in use.
		var exact = NewAtlas();
		Atlas.RenderResource top, rest;
		exact.PrepareRender(Pack(66, 66), out top);
		exact.PrepareRender(Pack(66, 936), out rest);
		manager.dynamicsAtlasList.Add(exact);
		Engine.RunFrame();
		Assert.Equal(2, blits);
		Assert.Equal(new[] { firstAtlas, second.atlas, exact }, manager.dynamicsAtlasList);
		Assert.Null(empty.texture);
		exact.Release(top);
		exact.Release(rest);
		Engine.RunFrame();
		Assert.Null(exact.texture);

		manager.ReleaseRenderResource(first);
		Assert.Same(firstAtlas, manager.Blit(full, new Texture2D(8, 8), null).atlas);
		DynamicAtlasManager.IsCompressAtlas = true;
		var compressed = manager.Blit(full, new Texture2D(8, 8), null);
		DynamicAtlasManager.IsCompressAtlas = false;
		Assert.Equal(RenderTextureFormat.ARGB4444, compressed.atlas.AtlasFormat);
		UnityEngine.Object.Destroy(go);
		Assert.Null(firstAtlas.texture);
	}

	[Fact]
	public void MaterialManager_OneMaterialPerNormalisedShaderAndTexture()
	{
		var materials = root.GetComponent<MaterialManager>();
		var texture = new Texture2D(4, 4);
		var material = materials.GetMaterial(Shader.Find("Custom/Sprite1"), texture);
		Assert.Same(material, materials.GetMaterial(Scene.DefaultShader, texture));
		Assert.Same(Scene.DefaultShader, material.shader);
		Assert.Same(texture, material.mainTexture);
		Assert.Contains(material, materials.GetAllMaterial());
		var simpleColor = materials.GetMaterial(Shader.Find("Nyanko/SimpleColor"), texture);
		Assert.NotSame(material, simpleColor);
		Assert.Same(texture, simpleColor.GetTexture("_AlphaTex"));
		Assert.Null(simpleColor.mainTexture);

		materials.ReleaseMaterial(material);
		Assert.True(materials.IsManaged(material));
		materials.ReleaseMaterial(material);
		Assert.False(materials.IsManaged(material));
		Assert.True(material == null);
	}

	[Fact]
	public void ResourceLoader_CompletesEachHandleOnceAndStaysSingle()
	{
		var resource = ResourceLoaderWithAsset.CreateResource("DynamicAtlas/PackingTexture/pack0", ResourceLoader.PRIORITY.LOW);
		Assert.True(resource.isTextureData);
		Assert.Equal("pack0", ResourceLoaderWithAsset.pathToFile(resource.path));
		var seen = new List<UnityEngine.Object>();
		var handle = ResourceLoaderWithAsset.CreateHandle(resource, (data, canceled, failed) => seen.Add(data));
		ResourceLoaderWithAsset.CreateHandle(resource, (data, canceled, failed) => seen.Add(data));
		var texture = new Texture2D(1, 1);
		ResourceLoader.LoadCompleted(resource, texture);
		ResourceLoader.LoadCompleted(resource, texture);
		Assert.Equal(new[] { texture, texture }, seen);
		Assert.Same(texture, handle.Data);
		Assert.Equal(ResourceLoader.ResourceState.LoadCompleted, resource.state);

		var second = new GameObject("second loader");
		second.AddComponent<ResourceLoader>();
		Assert.True(second == null);
	}

	[Fact]
	public void Handler_WithoutDelegatesAnswersFalse()
	{
		var saved = (handler.m_RequestLoad, handler.m_CancelLoad, handler.m_SetPriority);
		handler.m_RequestLoad = null;
		handler.m_CancelLoad = null;
		handler.m_SetPriority = null;
		try
		{
			Assert.False(handler.RequestLoad("DAT_pack0_DL", 1, ResourceLoader.PRIORITY.LOW, holder => { }, failed => { }));
			Assert.False(handler.CancelLoad("pack0"));
			Assert.False(handler.SetPriority("DAT_pack0_DL", ResourceLoader.PRIORITY.LOW));
		}
		finally
		{
			(handler.m_RequestLoad, handler.m_CancelLoad, handler.m_SetPriority) = saved;
		}
	}

	[Fact]
	public void Mapping_FindsShippedTexturesAndKeepsFirstOfRepeatedName()
	{
		Assert.Equal(1, DynamicAtlasMappingData.GetFromName("icon_b").tileTextureIndex);
		Assert.Null(DynamicAtlasMappingData.GetFromName("missing"));
		// A manager awakened again, as after a scene reload, reads the same mapping again.
		DynamicSpriteManager.Init();
		var mapping = ScriptableObject.CreateInstance<DynamicAtlasMappingData>();
		mapping.mappingData = new List<DynamicAtlasMappingData.Data>
		{
			new DynamicAtlasMappingData.Data { textureName = "x", packingName = "first" },
			new DynamicAtlasMappingData.Data { textureName = "x", packingName = "second" },
		};
		mapping.CreateMappingCache();
		Assert.Equal("first", mapping._GetFromName("x").packingName);
		Assert.Equal("DAT_pack0_DL", AssetBundleUtil.ToTextureFormat("pack0"));
		Assert.Equal("DAA_pack0_DL", AssetBundleUtil.ToDataFormat("pack0"));
	}

	[Fact]
	public void Utility_AssertThrowsInEditorBuilds()
	{
		Utility.Assert(true);
		Assert.ThrowsAny<Exception>(() => Utility.Assert(false));
	}
}
