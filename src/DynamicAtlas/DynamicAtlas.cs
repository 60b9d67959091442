/*
 * Packs rectangular tiles into 1024×1024 render textures and returns where each tile went, the UVs
 * for its quads, and a context that DynamicAtlasRenderer draws later. Space is cut into vertical
 * columns opened left to right from usedWidth. Each column is one ring of RuntimeTile nodes split
 * by height. Free tiles are also filed in buckets indexed by width and height, with a bit mask per
 * width marking the non-empty height buckets and totalFreeArea summing free height per width.
 * PrepareRender allocates, Release frees and merges neighbours, and the static Init must run
 * before any allocation because tiles come from a shared pool.
 */
using System.Collections.Generic;
using UnityEngine;
using System;
using DynamicAtlas;

namespace DynamicAtlas
{
	[Serializable]
	public class DynamicAtlas
	{
		/// <summary>テクスチャアトラスの余白</summary>
		public const int Padding = 2;
		/// <summary>テクスチャチャンクの最小分割幅</summary>
		public const int MinTileSize = 16;
		/// <summary>テクスチャチャンクの分割高さ</summary>
		public const int DivideSize = 18;
		/// <summary>テクスチャチャンクの分割リンク数(幅)</summary>
		public const int MaxLinkWidth = 8;
		public const int MaxLinkHeight = 8;
		/// <summary>テクスチャチャンクの最大リンク幅</summary>
		public const int MaxLinkWidth2 = 8;
		/// <summary>アトラスのテクスチャサイズ</summary>
		public const int AtlasSize = 1024;
		/// <summary>
		/// Caps height indices at 30, so index 30 holds every chunk of 540 pixels or more; it also
		/// masks the shift amount in the bit operations.
		/// </summary>
		private const int MaxTileChunkHeight = 31;

		/// <summary>作成するテクスチャフォーマット</summary>
		public RenderTextureFormat AtlasFormat = RenderTextureFormat.ARGB32;
		/// <summary>描画テクスチャーとしてのレンダーテクスチャー</summary>
		[NonSerialized]
		public RenderTexture texture = null;
		
		/// <summary>テクスチャチャンクの幅単位の未使用面積</summary>
		private int[] totalFreeArea = null;
		/// <summary>保持しているテクスチャチャンクの最大幅</summary>
		private int usedWidth = 0;
		/// <summary>未使用テクスチャチャンク</summary>
		private CircularLinkedListNode<RuntimeTile>[,] freeTileChunks = null;
		/// <summary>未使用高さのテクスチャチャンクのビットパターン配列</summary>
		private uint[] existFreeTileBits = null;
		/// <summary>確保中のテクスチャチャンク数</summary>
		private int allocTileCount = 0;
		/// <summary>テクスチャチャンクのプール</summary>
		private static ClassPool<RuntimeTile> runtimeTilePool = null;


		/// <summary>テクスチャチャンクの高さ計算</summary>
		public static int NormalizeTileHeight(int size) {
			// Rounds up to a multiple of DivideSize: 20 gives (20+17)/18 = 2, so 36.
			return (size + DivideSize - 1) / DivideSize * DivideSize;
		}

		/// <summary>テクスチャチャンクの幅計算</summary>
		public static int NormalizeTileWidth(int size) {
			// Rounds the width minus padding up to a multiple of MinTileSize and adds Padding
			// back: 20 gives (18+15)/16 = 2, so 32+2 = 34.
			return ((size - Padding + MinTileSize - 1) / MinTileSize) * MinTileSize + Padding;
		}
	
		/// <summary>テクスチャからマテリアルを取得</summary>
		public Material GetMaterial(Shader shader) 
		{
			return MaterialManager.I.GetMaterial (shader, this.texture);
		}

		/// <summary>初期化処理</summary>
		public void Initialize(bool _isCompressAtlas)
		{
			// ARGB4444 is used only when it is requested and the device supports it; otherwise the
			// ARGB32 default stays. This must run before PrepareRender, which reads texture and
			// the tile tables.
			if(_isCompressAtlas && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGB4444))
			{
				this.AtlasFormat = RenderTextureFormat.ARGB4444;
			}
			this._CreateRenderTexture();
			this._InitTiles();
		}

		/// <summary>テクスチャの解放処理</summary>
		public void ReleaseResource()
		{
			if (this.texture != null) 
			{
				this.texture.Release();
				Texture.DestroyImmediate(this.texture, true);
				// Setting texture to null makes later calls, from the finalizer or the manager, do
				// nothing.
				this.texture = null;
			}
		}
		~DynamicAtlas() 
		{
			this.ReleaseResource();
		}

		/// <summary>テクスチャ作成処理</summary>
		private void _CreateRenderTexture()
		{
			this.texture = new RenderTexture(AtlasSize, AtlasSize, 0, AtlasFormat);
			this.texture.filterMode = FilterMode.Bilinear;
			this.texture.useMipMap  = false;
			this.texture.generateMips = false;
			this.texture.hideFlags |= HideFlags.DontSave;
			this.texture.Create();
			this._ClearTexture();
		}

		private void _ClearTexture()
		{
			// Only in the editor is the new texture filled with green, which makes unused atlas
			// area visible there.
			if(Application.isEditor)
			{
				var prev = RenderTexture.active;
				RenderTexture.active = this.texture;
				GL.Clear (clearDepth:false, clearColor:true, backgroundColor:Color.green);
				RenderTexture.active = prev;
			}
		}

		/// <summary>描画準備処理</summary>
		public DynamicAtlasRenderer.RenderContext PrepareRender(TexturePack texturePack, out RenderResource outRenderResource)
		{
			outRenderResource = null;
			
			// まずは確保できる可能性があるか確認(確保できなければnullを返す)
			if( !this._EarlyContainCheck(texturePack) )
			{
				return null;
			}
			// テクスチャチャンク情報から、テクスチャアトラス情報を算出
			var srcRects = texturePack.tileRectOnPack;
			Rect[] dstRects;
			RuntimeTile[] runTimeTiles;
			// Allocates either every tile or none; on failure the tiles already taken have been
			// returned.
			if( !this._CreateDstRectAndTile(texturePack, out dstRects, out runTimeTiles) )
			{
				return null;
			}
			RenderResource rr = new RenderResource ();
			{
				rr.atlas = this;
				rr.runtimeTiles = runTimeTiles;
				this._SetUv (rr, texturePack, dstRects);
			}
			outRenderResource = rr;
			// srcRects come straight from the pack, while dstRects are pixel rects in this atlas
			// counted from the top-left, matching the renderer's projection.
			return new DynamicAtlasRenderer.RenderContext
			{
				dst = this.texture,
				dstRects = dstRects,
				srcRects = srcRects,
			};
		}

		/// <summary>UVを算出・格納する</summary>
		private void _SetUv(RenderResource rr, TexturePack texturePack, Rect[] rects)
		{
			var tileTextures = texturePack.tileTextures;
			var texSizes = texturePack.tileSize;
			float uvScaleX = 1f / this.texture.width;
			float uvScaleY = 1f / this.texture.height;
			int cnt = 0;
			rr.uvArray = new Vector2[tileTextures.Length] [];

			// Insets every edge by one texel, so sampling stays inside the copied pixels.
			float offsetX = 1 * uvScaleX;
			float offsetY = 1 * uvScaleY;
			for (int i = 0; i < tileTextures.Length; i++) 
			{
				var tt = tileTextures[i];

				var uvs = new Vector2[tt.vertices.Length];
				// Each group of four vertices is one quad and takes the next rect in order, with
				// cnt running across all tile textures, so the pack must supply exactly one rect
				// per quad.
				for (int j = 0; j < uvs.Length / 4; j++) 
				{
					var rect = rects[cnt];
					var idx = j * 4;

					float x0 = rect.xMin * uvScaleX + offsetX;
					// V is flipped because dst rects count y downward: yMin 36 gives y0 = 1 -
					// 36/1024 - 1/1024.
					float y0 = (1.0f - (rect.yMin * uvScaleY)) - offsetY;
					float x1 = (rect.xMin + texSizes[cnt].x) * uvScaleX - offsetX;
					float y1 = 1f - ((rect.yMin + texSizes[cnt].y) * uvScaleY) + offsetY;

					// Vertex order is bottom-left, bottom-right, top-left, top-right in UV space.
					// Example: xMin 34 with width 32 gives x0 = 35/1024 and x1 = 65/1024.
					uvs[idx+0] = new Vector2(x0, y1);
					uvs[idx+1] = new Vector2(x1, y1);
					uvs[idx+2] = new Vector2(x0, y0);
					uvs[idx+3] = new Vector2(x1, y0);

					cnt++;
				}
				rr.uvArray[i] = uvs;
			}
		}
		
		/// <summary>
		/// Returns each tile of rr to the free lists, merging free neighbours, then clears rr's
		/// fields; a second call would find runtimeTiles null.
		/// </summary>
		public void Release(RenderResource rr) 
		{
			var runTimeTiles = rr.runtimeTiles;
			foreach (var tile in runTimeTiles) {
				this._FreeTile(tile);
			}
			rr.uvArray = null;
			rr.runtimeTiles = null;
			rr.atlas = null;
		}


		private static Rect _TileToDrawRect(RuntimeTile tile, Vector2Int size) 
		{
			// Uses the unrounded size, so the padding and rounding slack stay outside the drawn
			// rect.
			return new Rect(tile.position.x, tile.position.y, size.x, size.y);
		}
		
		private bool _CreateDstRectAndTile(TexturePack texturePack, out Rect[] outDstRect, out RuntimeTile[] outRuntimeTiles)
		{
			var tileSizes = texturePack.tileSize;
			var tileSizeNormalized = texturePack.tileSizeNormalized;
			var runtimeTiles = new RuntimeTile[tileSizes.Length];
			var drawRects = new Rect[tileSizes.Length];

			for (int i = 0; i < tileSizes.Length; ++i)
			{
				RuntimeTile tile = this._AllocTile(tileSizeNormalized[i]);
				if (tile != null)
				{
					runtimeTiles[i] = tile;
					// Counted here rather than in _AllocTile; _FreeTile decrements it, so the
					// rollback below keeps the count balanced.
					allocTileCount++;
					drawRects[i] = _TileToDrawRect(tile, tileSizes[i]);
				}
				else
				{
					// Rolls back tiles 0..i-1 so that a failed pack leaves no allocation behind.
					for (int j = 0; j < i ;++j) {
						this._FreeTile(runtimeTiles[j]);
					}
					outDstRect = null;
					outRuntimeTiles = null;
					return false;
				}
			}
			outDstRect = drawRects;
			outRuntimeTiles = runtimeTiles;
			return true;
		}
		
		/// <summary>
		/// Rough feasibility test: for each width whose summed free height is below the needed
		/// total, it charges whole new columns. Example: width 34 with totalHeight 1500 adds 34 *
		/// ceil(1500/1024) = 68. Passing does not guarantee success, because free height can be
		/// split into pieces that are too short; _CreateDstRectAndTile then rolls back.
		/// </summary>
		private bool _EarlyContainCheck(TexturePack texturePack) {
			
			// 確保の可能性があるか確認
			int cost = 0;
			foreach (var area in texturePack.needTileArea) {
				if (this.totalFreeArea[_WidthToChunkIndex(area.width)] < area.totalHeight) {
					cost += area.width * ((area.totalHeight + this.texture.height - 1) / this.texture.height);
				}
			}
			if (usedWidth + cost > this.texture.width) {
				return false;
			}
			return true;
		}

		/// <summary>テクスチャアトラス初期化処理</summary>
		private void _InitTiles()
		{
			// Width buckets cover widths up to 16*8+2 = 130, which is index 7, giving eight
			// buckets. Height 1024 maps to min(57, 30) = 30, giving 31 height buckets; wider tiles
			// would index past the arrays.
			var widthSize = _WidthToChunkIndex (MinTileSize*MaxLinkWidth2+Padding) + 1;
			var heightSize = _HeightToIndex(this.texture.height)+1;
			
			this.totalFreeArea = new int[widthSize];
			this.freeTileChunks = new CircularLinkedListNode<RuntimeTile>[widthSize , heightSize];
			this.existFreeTileBits = new uint[widthSize];
			
			for (int i = 0; i < widthSize; i++) 
			{
				for (int j = 0; j < heightSize; j++) 
				{
					// Each bucket head is a sentinel whose Value is null, and the search in
					// _AllocTile stops on that null.
					this.freeTileChunks [i,j] = new CircularLinkedListNode<RuntimeTile>();
					this.freeTileChunks [i,j].Value = null;
				}
			}
		}

		/// <summary>高さからインデックスを算出する</summary>
		private static int _HeightToIndex(int height)
		{
			// Ceiling of height/18, capped at 30: 36 gives 2, and 1008 gives 30.
			return Mathf.Min((height + DivideSize -1)/DivideSize, MaxTileChunkHeight - 1);
		}

		/// <summary>幅からインデックスを算出する</summary>
		private static int _WidthToChunkIndex(int width)
		{
			// Normalized width 18 gives 0, 34 gives 1, and 130 gives 7.
			return (width - Padding + MinTileSize - 1) / MinTileSize - 1;
		}


		/// <summary>テクスチャチャンクの返却処理</summary>
		private void _FreeTile(RuntimeTile tile)
		{
			var index = _WidthToChunkIndex (tile.width);
			allocTileCount--;
			// Merges with Prev and then Next in the column ring; either one may be the tile itself
			// once the ring has one node, and _MergeTileIfFree ignores that case.
			tile = this._MergeTileIfFree( tile, tile.node.Prev.Value , index );
			tile = this._MergeTileIfFree( tile, tile.node.Next.Value , index );
			this._AttachFreeTile( tile, index );
		}
		
		private RuntimeTile _MergeTileIfFree(RuntimeTile tile, RuntimeTile merge, int widthIndex)
		{
			// The ring wraps from the top tile back to the bottom one, so adjacency is checked on
			// y: merge must sit directly above or below tile.
			if (tile == merge || merge.free == false) { return tile; }
			if (tile.position.y != merge.position.y + merge.height && merge.position.y != tile.position.y + tile.height) { return tile; }
			
			// merge is detached while its height still selects its bucket; tile itself is not in
			// any free list yet.
			this._DetachFreeTile(merge, widthIndex);
			tile.position.y = Mathf.Min(tile.position.y, merge.position.y);
			tile.height += merge.height;
			// The absorbed tile leaves the column ring and returns to the pool.
			merge.node.Remove ();
			_ReleaseTile(merge);
			return tile;
		}
		
		private RuntimeTile _AllocTile(Vector2Int size)
		{
			var width = NormalizeTileWidth(size.x);
			var height = NormalizeTileHeight(size.y);
			var widthIndex = _WidthToChunkIndex(width);
			// Fast path: reuse a free chunk from this width bucket when the bucket's summed free
			// height could hold the request.
			if (totalFreeArea[widthIndex] >= height) 
			{
				var heightIndex = _HeightToIndex(height);
				// Keeps only the buckets whose index is at least the request's; heightIndex 2
				// clears bits 0 and 1.
				var heightBits  = this.existFreeTileBits[widthIndex] & ~((1u << heightIndex) - 1u);
				if (heightBits != 0u) 
				{
					heightIndex = Utility.Ntz(heightBits);
					// 最大の高さインデックスには要求より低いチャンクも入るので、収まるものを探す
					var node = this.freeTileChunks[widthIndex, heightIndex].First;
					while (node.Value != null && node.Value.height < height) { node = node.Next; }
					// When no chunk in the bucket fits, control falls through to opening a new
					// column.
					if (node.Value != null)
					{
						// Detached before _DivideTile shrinks its height, so the bucket and
						// totalFreeArea are updated with the old height; the cut-off upper part is
						// filed back as free.
						var tile = this._DetachFreeTile(node.Value, widthIndex);
						if (tile.height > height) {
							this._AttachFreeTile(this._DivideTile(tile, height), widthIndex);
						}
						return tile;
					}
				}
			}
			// Slow path: open a new column at usedWidth. usedWidth never shrinks, so a fully freed
			// column stays as free tiles of its width.
			if (usedWidth + width <= this.texture.width) 
			{
				var x = usedWidth;
				usedWidth += width;
				
				var tile = _AcquireTile();
				var rest = _AcquireTile();
				// tile and rest form the column's two-node ring. rest covers the column above tile
				// up to 1024/18*18 = 1008, so height 36 leaves 972.
				tile.node.Next = rest.node;
				tile.node.Prev = rest.node;
				rest.node.Next = tile.node;
				rest.node.Prev = tile.node;
				rest.position.x = x;
				rest.position.y = height;
				rest.width = width;
				rest.height = this.texture.height / DivideSize * DivideSize - height;
				this._AttachFreeTile(rest, widthIndex);
				tile.free = false;
				tile.position.x = x;
				tile.position.y = 0;
				tile.width = width;
				tile.height = height;

				return tile;
			}
			// null makes _CreateDstRectAndTile roll back.
			return null;
		}

		private RuntimeTile _DivideTile(RuntimeTile tile, int height) 
		{
			// tile keeps the lower part and child takes the rest above it, following tile in the
			// ring so the ring stays in ascending y. Example: a 90-high tile at y 36 split at 36
			// becomes 36 at y 36 and 54 at y 72. child is not marked free here; the caller
			// attaches it.
			RuntimeTile child	= _AcquireTile();
			child.width			= tile.width;
			child.height		= tile.height - height;
			child.position.x	= tile.position.x;
			child.position.y	= tile.position.y + height;
			tile.height			= height;
			tile.node.AddAfter( child.node );
			return child;
		}
		
		private void _AttachFreeTile(RuntimeTile tile, int widthIndex) 
		{
			// Files tile under its current height. The bit is set when the bucket goes from empty
			// to non-empty, and heightIndex never exceeds 30, so the shift fits a uint.
			tile.free					= true;
			totalFreeArea[widthIndex]	+= tile.height;
			var heightIndex = _HeightToIndex(tile.height);
			var first = this.freeTileChunks[ widthIndex, heightIndex ];
			if ( first.Empty ) {
				this.existFreeTileBits[ widthIndex ] |= 1u << (heightIndex & MaxTileChunkHeight);
			}
			// Uses freeNode, which is separate from the column ring node, so a tile can be in both
			// lists.
			first.AddAfter ( tile.freeNode );
		}

		public int AllocCount()
		{
			// Tiles handed out and not yet freed; DynamicAtlasManager drops the atlas when this is
			// zero.
			return allocTileCount;
		}

		private RuntimeTile _DetachFreeTile(RuntimeTile tile, int widthIndex) 
		{
			// Must be called before the tile's height changes, because a different height would
			// select a different bucket.
			var heightIndex = _HeightToIndex( tile.height );
			var first = this.freeTileChunks[ widthIndex, heightIndex ];
			var node  = tile.freeNode;
			node.Remove();
			if (first.Empty) {
				this.existFreeTileBits[ widthIndex ] &= ~(1u << (heightIndex & MaxTileChunkHeight));
			}
			totalFreeArea[widthIndex]	-= tile.height;
			tile.free					= false;
			return tile;
		}

		public static void Init()
		{
			// Creates the shared pool once, with 32 tiles; this must run before any allocation.
			if(runtimeTilePool == null)
			{
				runtimeTilePool = new ClassPool<RuntimeTile> (32);
			}
		}
		private static RuntimeTile _AcquireTile() {
			return runtimeTilePool.Acquire ();

		}
		private static void _ReleaseTile(RuntimeTile tile) {
			runtimeTilePool.Release (tile);
		}
		/// <summary>
		/// Handed back by PrepareRender and passed to Release to free its tiles; uvArray[i] holds
		/// the UVs for tileTextures[i].
		/// </summary>
		public class RenderResource 
		{
			public DynamicAtlas atlas;
			public RuntimeTile[] runtimeTiles;
			public Vector2[][] uvArray;
		}
	}
}
