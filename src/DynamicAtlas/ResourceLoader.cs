/*
 * Defines the resource records and handles used by the atlas loader. A Resource holds the loaded
 * object and its state, and each Handle attached to it reads that object and may carry a one-shot
 * completion callback. One ResourceLoader instance persists across scene loads. LoadCompleted
 * stores data on a Resource, marks it completed and calls each handle's pending callback once.
 * ResourceLoaderWithAsset adds static factories for resources and handles and a path helper.
 */
using UnityEngine;
using System.Collections.Generic;
using System.Linq;

namespace DynamicAtlas
{
	public class ResourceLoader : MonoBehaviour
	{
		public delegate void	LoadCompletedOrCanceled(Object data, bool canceled, bool failed = false);

		[SerializeField]
		protected float releaseDelaySecond = 3.0f; // 遅延解放時間（秒指定）

		// !1 キーはパス
		// !3 値はリソース
		protected Dictionary<string, Resource>	loadQueue = new Dictionary<string, Resource>();

		// 解放待機中リソース
		protected LinkedList<Resource>		waitReleaseQueue = new LinkedList<Resource>();

		// ロード済みのリソース
		protected Dictionary<string, Resource>	resources = new Dictionary<string, Resource>();

		public enum ResourceState {
			None,
			Loading,
			LoadCompleted,
			WaitReleased,
		}
		public enum PRIORITY {
			MAX                                          = 0,  // 常に先頭
			INDISPENSABLE                                = 1,  //! ぜったいゲームが開始できない
			UNDISPENSABLE_PREINSTALL                     = 2,  
			UNDISPENSABLE                                = 3,  //! ぜったい表示する必要がある
			DECO_PARTS_VERY_NEAR                         = 4,
			DECO_PARTS_NEAR                              = 5,
			DECO_PARTS_LOW_NEAR                          = 6,
			DECO_SEA_SIDE                                = 7,
			DECO_RIVER_SIDE                              = 8,
			DECO_UPPER_SIDE                              = 9,  
			DECO_PARTS_FAR                               = 10,
			DECO_PARTS                                   = 11, //! そこまで急がないけど
			SHUTTER_OBJECT                               = 12, //! シャッター一時オブジェクト
			SOUND                                        = 13, //! サウンド
			LOW                                          = 14, //! 常に最後尾
		}

		#region MonoBehaviour
		private static ResourceLoader	I;

		// Use this for initialization
		private void Awake()
		{
			// A later duplicate destroys its own GameObject, so the first instance stays in I.
			if (I != null)
			{
				Destroy(gameObject);
				return;
			}

			DontDestroyOnLoad(gameObject);
			I = this;
		}
		#endregion

		//
		// ロード完了通知
		//
		public void	_LoadCompleted(Resource resource, Object data)
		{
			resource.data = data;
			resource.state = ResourceState.LoadCompleted;
			_NotifyLoadCompleted(resource);
		}

		//
		// ロード完了を通知
		//
		protected void	_NotifyLoadCompleted(Resource resource)
		{
			foreach (var v in resource.handleList)
			{
				// !1 キャンセル終了とロード完了が同時に来る
				ResourceLoader.LoadCompletedOrCanceled del = v.onFinished;
				if (del != null)
				{
					// The callback is cleared before it runs, so a second notification does not
					// call it again.
					v.onFinished = null;
					del(resource.data, false);
				}
			}
		}

		//
		// 外部から呼ばれる同期ロード完了通知
		//
		public	static	void	LoadCompleted(Resource resource, Object data)
		{
			I._LoadCompleted(resource, data);
		}

		// ロードしたリソースへのハンドル
		public class Handle
		{
			internal LinkedListNode<Handle> node;
			internal LoadCompletedOrCanceled onFinished;
			internal Resource resource;

			public Handle(Resource resource)
			{
				this.resource = resource;
				node = new LinkedListNode<Handle>(this);
				// Registers itself at the end of the resource's list so _NotifyLoadCompleted
				// reaches it.
				resource.handleList.AddLast(node);
			}
			public Handle(Resource resource, LoadCompletedOrCanceled onLoadCompleted) : this(resource)
			{
				this.onFinished = onLoadCompleted;
			}

			public void MarkNoUnloadAsset()
			{
				resource.noUnloadAsset = true;
			}

			public Object Data
			{
				get
				{
					return resource.data;
				}
			}
		}

		// リソース
		public class Resource
		{
			public		LinkedListNode<Resource>	node;
			public		LinkedList<Handle>			handleList;
			public		ResourceState				state;
			public		string						path;			// キャッシュのため自分が持つ
			public		bool						isTextureData;	// キャッシュ
			public		Object						data;
			public		long						waitReleaseTime;// リリース待機開始時間
			public		bool						noUnloadAsset;	// UnloadUnusedAssets を呼ばないか
			public		ResourceRequest				asyncRequest;
			public		int							version;

			// パッキング回避用
			public ResourceLoader.PRIORITY priority;

			public Resource()
			{
				node = new LinkedListNode<Resource>(this);
				handleList = new LinkedList<Handle>();
			}
		}
	}

	//参照切れで落ちるのを回避するために メインスレッドでの書き出し
	public class ResourceLoaderWithAsset : ResourceLoader
	{
		public static ResourceLoader.Resource CreateResource(string path,ResourceLoader.PRIORITY priority)
		{
			ResourceLoader.Resource res = new ResourceLoader.Resource();
			res.path = path;
			// Treats the resource as texture data purely by this substring of its path.
			res.isTextureData = path.Contains("PackingTexture");
			res.state = ResourceLoader.ResourceState.Loading;
			res.priority = priority;
			return	res;
		}

		public static ResourceLoader.Handle CreateHandle(ResourceLoader.Resource resource, LoadCompletedOrCanceled onFinished)
		{
			return	new ResourceLoader.Handle(resource, onFinished);
		}

		// パスの最後のだけファイル名
		public static string pathToFile(string path)
		{
			// Turns "a/b/c.asset" into "c.asset". A path with no slash is returned whole.
			string[] splitStr = path.Split('/');
			return splitStr[splitStr.Length - 1];
		}
	}
}
