/*
 * Keeps a list of atlases, places each texture pack into the first atlas that accepts it or into a
 * new one, and queues the copy on the DynamicAtlasRenderer on the same GameObject. Placement
 * happens at once, so the returned resource is usable immediately, but the pixels are drawn later
 * by the renderer, which then calls onBlitFinished. Each frame, atlases with no allocated tiles
 * are removed and their textures released.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace DynamicAtlas
{
	public class DynamicAtlasManager : MonoBehaviour 
	{
		private static bool m_isCompressAtlas = false;
		/// <summary>
		/// Read only when an atlas is created, so changing it affects only atlases created later.
		/// </summary>
		public static bool IsCompressAtlas//テクスチャデータからAtlasに転写するときにARGB4444に変換してメモリを減らす
		{ 
			get { return m_isCompressAtlas; }
			set
			{
				m_isCompressAtlas = value; 

			}
		}


		/// <summary>アトラスの情報</summary>
		[SerializeField]
		public List<DynamicAtlas> dynamicsAtlasList;

		private DynamicAtlasRenderer atlasRenderer;

		private void Awake()
		{
			dynamicsAtlasList = new List<DynamicAtlas>();
			atlasRenderer = this.GetComponent<DynamicAtlasRenderer>();
			DynamicAtlas.Init();
		}

		void OnDestroy()
		{
			foreach (var atlas in dynamicsAtlasList) {
				atlas.ReleaseResource();
			}
		}

		public DynamicAtlas.RenderResource Blit(TexturePack pack, Texture2D packingTexture, Action onBlitFinished)
		{
			DynamicAtlas.RenderResource outRenderResource;
			var context = this._PrepareRender(pack, packingTexture, out outRenderResource);
			if (context == null)
			{
				// Returns null only when even a fresh atlas cannot hold the pack.
				return null;
			}
			context.onFinished = onBlitFinished;
			atlasRenderer.Enqueue(context);
			return outRenderResource;
		}



		public void ReleaseRenderResource( DynamicAtlas.RenderResource resource ) 
		{
			resource.atlas.Release (resource);
		}


		DynamicAtlasRenderer.RenderContext _PrepareRender(TexturePack pack, Texture2D packingTexture, out DynamicAtlas.RenderResource outRenderResource)
		{
			DynamicAtlasRenderer.RenderContext context = null;
			outRenderResource = null;
			foreach (var atlas in dynamicsAtlasList)
			{
				context = atlas.PrepareRender(pack, out outRenderResource);
				if (context != null)
				{
					break;
				}
			}
			if (context == null) 
			{
				// The new atlas is added to the list even if the pack still does not fit; with no
				// tiles allocated, Update removes it next frame.
				var atlas = new DynamicAtlas();
				atlas.Initialize(m_isCompressAtlas);
				dynamicsAtlasList.Add(atlas);
				context = atlas.PrepareRender(pack, out outRenderResource);
			}
			if (context != null) 
			{
				context.src = packingTexture;
			}
			return context;
		}

		// Update is called once per frame
		void Update()
		{
			bool needsUnloadUnused = false;
			for (int i = 0; i < dynamicsAtlasList.Count;) 
			{
				var atlas = dynamicsAtlasList[i];
				if ( atlas.AllocCount() == 0 ) 
				{
					needsUnloadUnused = true;
					dynamicsAtlasList.RemoveAt(i);
					atlas.ReleaseResource();
				} 
				else 
				{
					++i;
				}
			}
			if (needsUnloadUnused) 
			{
				Resources.UnloadUnusedAssets();
				GC.Collect();
			}
		}

	}
}
