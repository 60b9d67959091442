/*
 * Maps a requested texture name to the packed source it belongs to, loads that source's pack data
 * and packing texture through the injected loaders, blits the result into a dynamic atlas and
 * hands tiles and UVs to sprites. The static entry points forward to the instance registered in
 * Awake. spriteTable holds one reference-counted context per packing name, and each context owns a
 * PackingResource whose state goes None, LoadingAsync, Rendering, Completed, or Abort on failure
 * or release. Callers start a load, poll IsLoadComplete, then call NotifyBlitComplete per sprite,
 * and CancelLoad gives back one reference. The load coroutine waits until SetVersionDic has
 * supplied a dictionary.
 */
using UnityEngine;
using System.Linq;
using System.Collections;
using System.Collections.Generic;

namespace DynamicAtlas
{
	public class DynamicSpriteManager : MonoBehaviour
	{
		// Spriteからの参照情報
		private class SpriteContext
		{
			public LinkedListNode<SpriteContext> nodeInResource;
			public DynamicAtlasMappingData.Data mapping;
			public PackingResource resource;
			/// <summary>
			/// Starts at 1 because the _Load call that creates the context counts as the first
			/// reference. Later _Load calls for the same packing name increment it, and Release
			/// decrements it.
			/// </summary>
			public int refCount = 1;

			public SpriteContext()
			{
				nodeInResource = new LinkedListNode<SpriteContext>(this);
			}
		}

		// !1 キーは分割元画像
		// !3 値はどの分割画像で使われているか
		private Dictionary<string, SpriteContext> spriteTable = new Dictionary<string, SpriteContext>();

		/// <summary>
		/// Set in Awake. While it is null, every static entry point does nothing or returns false.
		/// </summary>
		private static DynamicSpriteManager	I;
		private DynamicAtlasManager atlasManager;

		// 分割画像1枚に対するリソース
		private class PackingResource
		{
			public enum	State
			{
				None,
				LoadingAsync, // ローディング中
				Rendering,    // レンダリング中
				Completed,    // 完了
				Abort,        // 解放指定
			}

			public	State	state;
			public DynamicAtlas.RenderResource renderResource;
			/// <summary>
			/// packingTexture is set to null once rendering completes, so only packData outlives
			/// the blit.
			/// </summary>
			public ResourceLoader.Handle packData;//TexturePackはここに入る
			public ResourceLoader.Handle packingTexture;
			/// <summary>
			/// The running load coroutine, kept so Release can stop it.
			/// </summary>
			public IEnumerator IEnum;
			/// <summary>
			/// Fallback version, used when the version dictionary has no entry for the texture or
			/// data asset name.
			/// </summary>
			public int version;
			public readonly DynamicAtlasMappingData.Key key;

			public ResourceLoader.PRIORITY priority = ResourceLoader.PRIORITY.DECO_PARTS;

			public PackingResource(DynamicAtlasMappingData.Key key,  int version, ResourceLoader.PRIORITY priority)
			{
				this.key = key;
				this.version = version;
				this.priority = priority;
			}
		}


		// 解放待機中データ
		private class ReleaseWait
		{
			public SpriteContext context;
			public string packingName;
			public int Count;
		}

		// 解放待機中キュー
		private List<ReleaseWait> spriteWaitRelease = new List<ReleaseWait>();
		/// <summary>
		/// Set by Release. Update then calls Resources.UnloadUnusedAssets once the accumulated
		/// timer passes 5 seconds.
		/// </summary>
		private bool UnloadUnusedAssetsFlag;
		private float UnloadUnusedAssetsTime;

		// 初期化処理
		private static DynamicAtlasMappingData m_MappingData = null;
		/// <summary>
		/// Maps a source texture name to its packing name. Init uses TryAdd, so for a duplicate
		/// texture name the first entry wins.
		/// </summary>
		private static Dictionary<string, string> m_MappingDic = new Dictionary<string, string>();
		/// <summary>
		/// Stays null until SetVersionDic is called, and the load coroutine yields every frame
		/// until then.
		/// </summary>
		private static Dictionary<string, int> m_VersionDic = null;

		public static void	Init()
		{
			// Called from Awake. If the asset is missing it logs and returns, leaving the mapping
			// table as it was.
			m_MappingData = Resources.Load("_mappingGlobalData") as DynamicAtlasMappingData;
			if (m_MappingData == null)
			{
				Debug.LogError("_mappingGlobalData.asset Not Found !!");
				return;
			}
			foreach (DynamicAtlasMappingData.Data mappingData in m_MappingData.mappingData)
			{
				m_MappingDic.TryAdd(mappingData.textureName, mappingData.packingName);
			}
		}

		/// <summary>
		/// バージョン情報辞書登録
		/// </summary>
		public static void SetVersionDic(Dictionary<string, int> versionDic) {
			m_VersionDic = versionDic;
		}

		//
		// Static Interface
		//
		public static void Load(string textureName, int version, ResourceLoader.PRIORITY priority)
		{
			if (I != null)
			{
				I._Load(textureName, version, priority, false);
			}
		}

		public static void LoadAsync(string textureName, int version, ResourceLoader.PRIORITY priority)
		{
			if (I != null)
			{
				I._Load(textureName, version, priority, true);
			}
		}

		public static bool CancelLoad(string textureName)
		{
			if (I != null)
			{
				return I._CancelLoad(textureName);
			}
			return false;
		}

		// ロード完了をポーリング
		public	static bool	IsLoadComplete(string textureName, ref bool cancelFlag)
		{
			if (I != null)
			{
				return	I._IsLoadComplete(textureName, ref cancelFlag);
			}
			return	false;
		}
		public	static	bool	IsLoadComplete(string textureName)
		{
			bool cancelFlag = false;
			if (I != null)
			{
				return	I._IsLoadComplete(textureName, ref cancelFlag);
			}
			return	false;
		}

		// レンダリング完了通知
		public	static	bool	NotifyBlitComplete(exSprite sprite)
		{
			if (I != null)
			{
				return	I._NotifyBlitComplete(sprite);
			}
			return	false;
		}

		public	static	bool	NotifyBlitComplete(exSprite sprite, string spriteName)
		{
			if (I != null)
			{
				return	I._NotifyBlitComplete(sprite, spriteName);
			}
			return	false;
		}

		// priority の設定
		public	static	bool	SetPriority(string textureName, ResourceLoader.PRIORITY priority, bool highPriorityWriteFlag = false)
		{
			if (I != null)
			{
				return	I._SetPriority(textureName, priority, highPriorityWriteFlag);
			}
			return	false;
		}

		/// <summary>
		/// Only acts on a packing name already in spriteTable with a live resource. It then pushes
		/// the stored priority to both the texture and the data asset, returning false if either
		/// push fails or no delegate is set.
		/// </summary>
		public	bool	_SetPriority(string textureName, ResourceLoader.PRIORITY priority, bool highPriorityWriteFlag)
		{
			if (string.IsNullOrEmpty(textureName))
			{
				return	false;
			}

			// マッピング取得
			string packingName = string.Empty;
			if (!m_MappingDic.TryGetValue(textureName, out packingName))
			{//　テーブルに登録されていない時は　textureName 指定でパッキングしたデータがあるはず
				packingName = textureName;
			}

			// すでにロード中・ロード済みか
			SpriteContext context = null;
			if (!spriteTable.TryGetValue(packingName, out context))
			{
				return	false;
			}
			if (context.resource == null)
			{
				return false;
			}

			// Compares numerically. If DECO_PARTS_NEAR (5) is stored, DECO_PARTS (11) replaces it
			// but MAX (0) does not.
			if (highPriorityWriteFlag){
				if (context.resource.priority < priority){
					context.resource.priority = priority;
				}
			}
			else{
				context.resource.priority = priority;
			}

			if (!ResourceManagerHandler.GetInstance().SetPriority(AssetBundleUtil.ToTextureFormat(packingName), context.resource.priority))
			{
				return	false;
			}
			if (!ResourceManagerHandler.GetInstance().SetPriority(AssetBundleUtil.ToDataFormat(packingName), context.resource.priority))
			{
				return	false;
			}

			return true;
		}

		//
		// ロード
		//
		private void _Load(string textureName, int version, ResourceLoader.PRIORITY priority, bool async)
		{
			if (string.IsNullOrEmpty(textureName))
			{
				return;
			}

			// マッピング取得
			string packingName = string.Empty;
			if (!m_MappingDic.TryGetValue(textureName, out packingName))
			{//　テーブルに登録されていない時は　textureName 指定でパッキングしたデータがあるはず
				packingName = textureName;
			}

			// すでにロード済みか
			SpriteContext context = null;
			// An aborted entry is discarded and rebuilt. Any other entry just gains a reference,
			// so the version and priority of this later call are not applied.
			if (spriteTable.TryGetValue(packingName, out context))
			{
				if (context.resource.state == PackingResource.State.Abort){
					spriteTable.Remove(packingName);
					context = null;
				}
				else{
					context.refCount++;
					return;
				}
			}

			// 登録
			context = _CreateSpriteContext(textureName); 
			if(context !=null){
				context.resource = new PackingResource(context.mapping.key,version,priority);	
			}

			// The context enters spriteTable only if the overload below accepts it, which for a
			// fresh resource is the None case.
			if (context != null && _Load(context, async))
			{
				spriteTable.Add(packingName, context);
			}

			return;
		}

		// 書き出しデータからのロード
		private	bool	_Load(SpriteContext context, bool async)
		{
			//ロード
			PackingResource resource = context.resource;
			// None starts the coroutine once and moves to LoadingAsync. LoadingAsync is accepted
			// without starting a second coroutine, and any other state is refused.
			switch (resource.state)
			{
			case PackingResource.State.None:
				resource.state = PackingResource.State.LoadingAsync;
				resource.IEnum = _LoadAsyncRoutine(resource, false);
				StartCoroutine(resource.IEnum); 
				return	true;

			case PackingResource.State.LoadingAsync:
				return	true;
			}
			return	false;
		}

		// ロードキャンセル
		private bool _CancelLoad(string textureName)
		{
			if (string.IsNullOrEmpty(textureName))
			{
				return false;
			}
			SpriteContext context;
			string packingName = string.Empty;
			if (!m_MappingDic.TryGetValue(textureName, out packingName))
			{//　テーブルに登録されていない時は　textureName 指定でパッキングしたデータがあるはず
				packingName = textureName;
				Debug.LogError("textureName m_MappingDic Not Found!!! " + textureName);
			}

			// Returns true whenever an entry exists, even if other references keep the resource
			// alive.
			if (spriteTable.TryGetValue(packingName, out context))
			{
				Release(context, packingName);
				return	true;
			}
			return	false;
		}

		// 解放
		private bool Release(SpriteContext context, string packingName)
		{
			if (context == null) {
				return false;
			}
			context.refCount--;
			// Other references remain, so the resource stays loaded.
			if (context.refCount > 0) {
				return true;
			}

			// レンダリング中はコルーチンが転写完了後に自分で解放する
			if ((context.resource != null) && (context.resource.IEnum != null) && (context.resource.state != PackingResource.State.Rendering))
			{
				// Stopping the coroutine mid-Blit would leak the render resource. When it is left
				// running, the coroutine sees the Abort state that _ReleaseResource sets and
				// releases the render resource itself.
				StopCoroutine(context.resource.IEnum);
				context.resource.IEnum = null;
			}

			//解放前にロード中断
			_ReleaseSprite(context);
			spriteTable.Remove(packingName);
			UnloadUnusedAssetsFlag = true;

			return true;
		}

		//
		// ロード完了ポールリンク
		//
		private bool _IsLoadComplete(string textureName, ref bool cancelFlag)
		{
			if (string.IsNullOrEmpty(textureName))
			{
				return true;
			}

			// マッピング取得
			SpriteContext context;
			string packingName = string.Empty;
			if (!m_MappingDic.TryGetValue(textureName, out packingName))
			{//　テーブルに登録されていない時は　textureName 指定でパッキングしたデータがあるはず
				packingName = textureName;
				Debug.LogError("textureName m_MappingDic Not Found!!! " + textureName);
			}

			//　テクスチャ参照
			if (spriteTable.ContainsKey(packingName))
			{
				context = spriteTable[packingName];
				PackingResource resource = context.resource;
				if (resource == null)
				{
					return	false;
				}
				switch (resource.state)
				{
				case PackingResource.State.Completed:
					return	true;

				case PackingResource.State.Abort:
					cancelFlag = true;
					break;
				}
				return	false;
			}

			return true;
		}

		//
		// 非同期ロード
		//
		private IEnumerator _LoadAsyncRoutine(PackingResource resource, bool skipLoad)
		{
			ResourceLoader.Resource resPackData = null;
			ResourceHolder resPackDataHolder = null;

			ResourceLoader.Resource resPackTexture = null;
			ResourceHolder resPackTextureHolder = null;

			string fileName = null;
			string textureName = null;
			string dataName = null;
			int textureVersion = 0;
			int dataVersion = 0;
			int tempVersion = 0;

			if (!skipLoad)
			{
				bool cancel = false;

				// 書き出しデータのロード
				if (resource.state != PackingResource.State.Abort)
				{
					resPackData = ResourceLoaderWithAsset.CreateResource(resource.key.packingDataPath, resource.priority);
					resPackDataHolder = null;
					resPackTexture = ResourceLoaderWithAsset.CreateResource(resource.key.packingTexturePath, resource.priority);
					resPackTextureHolder = null;
					// Both asset names are derived from this last path segment of the data path.
					fileName = ResourceLoaderWithAsset.pathToFile(resource.key.packingDataPath);

					//　バージョンの辞書がセットされるまで待つ
					do
					{
						// The do-while yields at least one frame even when the dictionary is
						// already set.
						yield return null;
					} while (m_VersionDic == null);

					// 非同期ロード開始
					System.Action<ResourceHolder> onPackTextureComplete = (res) =>
					{
						resPackTextureHolder = res;
					};
					
					// Latches: once either request reports failure, cancel stays true.
					System.Action<bool> onPackTextureFailed = (failed) =>
					{
						if (cancel == false)
						{
							cancel = failed;
						}
					};

					if(resPackTexture != null){
						// バージョン確認
						textureName = AssetBundleUtil.ToTextureFormat(fileName);
						// A version found in the dictionary takes precedence; otherwise the
						// resource's own version is used.
						if(m_VersionDic.TryGetValue(textureName,out tempVersion))
						{ 
							textureVersion = tempVersion;
						}
						else
						{
							textureVersion = resource.version;
						}

						ResourceManagerHandler.GetInstance().RequestLoad(textureName, textureVersion, resource.priority, onPackTextureComplete, onPackTextureFailed);
					}

					System.Action<ResourceHolder> onPackDataComplete = (res) =>
					{
						resPackDataHolder = res;
					};
					
					System.Action<bool> onPackDataFailed = (failed) =>
					{
						if (cancel == false)
						{
							cancel = failed;
						}
					};
					
					if(resPackData != null){
						// バージョン確認
						dataName = AssetBundleUtil.ToDataFormat(fileName);
						if(m_VersionDic.TryGetValue(dataName,out tempVersion))
						{ 
							dataVersion = tempVersion;
						}
						else
						{
							dataVersion = resource.version;
						}

						ResourceManagerHandler.GetInstance().RequestLoad(dataName, dataVersion, resource.priority, onPackDataComplete, onPackDataFailed);
					}

					// 両方ロードできるか取消か
					while (true)
					{
						if (cancel)
						{
							break;
						}
						if ((resPackDataHolder != null) &&
							(resPackTextureHolder != null) &&
							(resPackDataHolder.Resource != null) &&
							(resPackTextureHolder.Resource != null))
						{
							break;
						}
						yield return null;
					}

					// LoadCompleted stores the loaded object on each Resource, so the handles
					// created just after read it through Data.
					if ((resPackDataHolder != null) && (resPackTextureHolder != null))
					{
						// ロードしたリソースの更新
						ResourceLoader.LoadCompleted(resPackData, resPackDataHolder.Resource);
						ResourceLoader.LoadCompleted(resPackTexture, resPackTextureHolder.Resource);

						// ハンドリング
						resource.packData = ResourceLoaderWithAsset.CreateHandle(resPackData, null);
						resource.packingTexture = ResourceLoaderWithAsset.CreateHandle(resPackTexture, null);

						// アンロードを防ぐ
						resource.packData.MarkNoUnloadAsset();
					}
				}

			
				// 書き出しデータのロードが終わったのでレンダリング
				if (cancel || (resource.state == PackingResource.State.Abort))
				{
					resource.state = PackingResource.State.Abort;
					resPackData = null;
					resPackTexture = null;
					resPackDataHolder = null;
					resPackTextureHolder = null;
					yield break;
				}
			}
			else
			{
				// 書き出しデータのロードが終わったのでレンダリング
				if (resource.state == PackingResource.State.Abort)
				{
					yield break;
				}
			}

			// From this point Release no longer stops the coroutine.
			resource.state = PackingResource.State.Rendering;

			// エリアアロケータ
			bool finished = false;
			DynamicAtlas.RenderResource renderResource = atlasManager.Blit(
				(TexturePack)resource.packData.Data,
				(Texture2D)resource.packingTexture.Data,
				() => { 
					finished = true;
				});
			// The Blit callback may arrive on a later frame, so the coroutine polls the flag once
			// per frame.
			while (!finished)
			{
				yield return null;
			}

			// レンダリングした後に破棄されたので勝手に解放する
			if (resource.state == PackingResource.State.Abort)
			{
				atlasManager.ReleaseRenderResource(renderResource);
				yield break;
			}

			// Dropping packingTexture afterwards makes _NotifyLoadComplete refuse this resource
			// from now on.
			resource.renderResource = renderResource;
			resource.state = PackingResource.State.Completed;

			resource.packingTexture = null;
			resPackData = null;
			resPackTexture = null;
			resPackDataHolder = null;
			resPackTextureHolder = null;
		}

		//
		// ロード完了通知
		//
		public bool _NotifyLoadComplete(exSprite sprite)
		{
			if (sprite == null)
			{
				return false;
			}
			// マッピング取得
			SpriteContext context = null;
			string packingName = string.Empty;
			if (!m_MappingDic.TryGetValue(sprite.GetReadTextureName(), out packingName))
			{//　テーブルに登録されていない時は　textureName 指定でパッキングしたデータがあるはず
				// The fallback uses sprite.textureName rather than the name read for the lookup.
				packingName = sprite.textureName;
				Debug.LogError("textureName m_MappingDic Not Found!!! " + sprite.GetReadTextureName());
			}

			// パッキングされたデータをロード済みの時
			if (spriteTable.TryGetValue(packingName, out context))
			{
				// ロード前と転写後はパッキングテクスチャを持っていない
				if ((context.resource.packData == null) || (context.resource.packingTexture == null))
				{
					return	false;
				}
				// メモリ永続化用
				context.mapping = DynamicAtlasMappingData.GetFromName(sprite.GetReadTextureName());

				//レンダリング
				TexturePack tp = (TexturePack)context.resource.packData.Data;
				Texture packingTexture = (Texture) context.resource.packingTexture.Data;
				var mapping = context.mapping;

				TexturePack.TileTexture tileTexture = tp.tileTextures[mapping.tileTextureIndex];
				sprite.OnLoadCompletePackTexture(tileTexture, packingTexture);
				return	true;
			}
			return	false;
		}

		//
		// レンダリング完了通知
		//
		public bool _NotifyBlitComplete(exSprite sprite)
		{
			if (sprite == null)
			{
				return	false;
			}
			if (string.IsNullOrEmpty(sprite.GetReadTextureName()))
			{
				return	true;
			}
			return	_NotifyBlitComplete(sprite, sprite.GetReadTextureName());
		}

		/// <summary>
		/// Requires a dynamic atlas and a Completed resource. It then passes the sprite its tile,
		/// that tile's UVs in the rendered atlas, and the atlas texture.
		/// </summary>
		public bool _NotifyBlitComplete(exSprite sprite, string spriteName)
		{
			if (sprite == null)
			{
				return	false;
			}
			if (string.IsNullOrEmpty(spriteName))
			{
				return	false;
			}
			if(sprite.atlas == null){
				Debug.LogError("textureName Atlas Not Found!!! " + spriteName);
				return false;
			}

			if(!sprite.atlas.dynamic){ return false; }
				
			// マッピング取得
			SpriteContext context = null;
			string packingName = string.Empty;
			if (!m_MappingDic.TryGetValue(spriteName, out packingName))
			{//　テーブルに登録されていない時は　textureName 指定でパッキングしたデータがあるはず
				packingName = sprite.textureName;
				Debug.LogError("textureName m_MappingDic Not Found!!! " + spriteName);
			}

			// ロードの完了していない状態
			if (!spriteTable.TryGetValue(packingName, out context))
			{
				return	false;
			}
			if (context.resource == null) {
				return	false;
			}
			if (context.resource.state != PackingResource.State.Completed) {
				return	false;
			}

			// 最後に登録したテクスチャならば更新しない
			if (spriteName.Equals(sprite.GetNowTextureName()))
			{
				return	true;
			}
			sprite.SetNowTextureName(spriteName);

			// メモリ永続化用
			context.mapping = DynamicAtlasMappingData.GetFromName(spriteName);

			//レンダリング
			TexturePack tp              = (TexturePack)context.resource.packData.Data;
			Vector2[][] uvArray         = context.resource.renderResource.uvArray;
			var mapping                 = context.mapping;
			TexturePack.TileTexture tileTexture = tp.tileTextures[mapping.tileTextureIndex];
			// uvArray is indexed by the same tileTextureIndex as tileTextures. For index 3, tile
			// 3's UV set is passed.
			Vector2[] uvs               = uvArray[mapping.tileTextureIndex];
			sprite.OnBlitComplete(tileTexture, uvs, context.resource.renderResource.atlas);
			return	true;
		}

		//
		// SpriteContext生成
		//
		private SpriteContext	_CreateSpriteContext(string textureName)
		{
			DynamicAtlasMappingData.Data mapping = DynamicAtlasMappingData.GetFromName(textureName);
			if (mapping == null)
			{
				return null;
			}
			SpriteContext	context = new SpriteContext();
			context.mapping = mapping;
			return context;
		}

		// テクスチャ破棄
		bool	_ReleaseSprite(SpriteContext context)
		{
			if (context == null)
			{
				return	false;
			}
			PackingResource resource = context.resource;
			if(resource == null){
				return false;
			}

			string sourceName = ResourceLoaderWithAsset.pathToFile( context.resource.key.packingDataPath);
			string packingName = ResourceLoaderWithAsset.pathToFile( context.resource.key.packingTexturePath);
			ResourceManagerHandler.GetInstance().CancelLoad(sourceName);
			ResourceManagerHandler.GetInstance().CancelLoad(packingName);

			context.resource = null;
			// リース
			_ReleaseResource(resource);

			//　キャンセル失敗していてもとる
			return true;
		}

		/// <summary>
		/// Drops both handles and returns the render resource to the atlas manager. Setting Abort
		/// at the end is what a coroutine still in Blit checks afterwards.
		/// </summary>
		void	_ReleaseResource(PackingResource resource)
		{
			// PackDataに持たせる参照を解放
			if (resource.packData != null)
			{
				resource.packData = null; // リリース
			}

			// パッキングに使ったresourceを破棄
			if (resource.packingTexture != null) // Nullは書き出し時にレンダリングへ渡した後に破棄されています
			{
				resource.packingTexture =  null; // リリース
			}

			// resourceは必ずあるはずなんだけど
			if (resource.renderResource != null)
			{
				atlasManager.ReleaseRenderResource(resource.renderResource);
				resource.renderResource = null;
			}

			resource.state = PackingResource.State.Abort;
		}
		#region MonoBehaviour

		/// <summary>
		/// Requires a DynamicAtlasManager on the same GameObject. Each new instance replaces I.
		/// </summary>
		private void Awake()
		{
			I = this;
			atlasManager = GetComponent<DynamicAtlasManager>();

			Init();
		}

		private void Update()
		{
			//遅延解放
			for(int i=0; i< spriteWaitRelease.Count; i++){ 
				var wait = spriteWaitRelease.ElementAt(i);
				if(wait == null){ continue; }
				if(wait.context == null){ continue; }

				if(wait.context.resource.state == PackingResource.State.Abort
					|| wait.context.resource.state == PackingResource.State.Completed){ 
					Release(wait.context, wait.packingName);
					spriteWaitRelease.RemoveAt(i);
					i--; 
				}
			}

			// The timer runs even while the flag is clear and resets only after an unload. If the
			// flag is set at 12 seconds, the unload happens on the next Update.
			UnloadUnusedAssetsTime += Time.deltaTime;
			if (UnloadUnusedAssetsFlag && UnloadUnusedAssetsTime > 5f)
			{
				Resources.UnloadUnusedAssets();
				UnloadUnusedAssetsFlag = false;
				UnloadUnusedAssetsTime = 0;
			}
		}
		#endregion
	}
}
