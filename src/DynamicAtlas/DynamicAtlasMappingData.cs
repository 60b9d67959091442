/*
 * Looks up per-texture mapping entries by texture name from one asset loaded from Resources under
 * "_mappingGlobalData" on first use. OnEnable builds the name dictionary from the serialized list,
 * and GetFromName returns null for an unknown name.
 */
using System.Collections.Generic;
using UnityEngine;
using System;

namespace DynamicAtlas
{
	[Serializable]
	public class DynamicAtlasMappingData : ScriptableObject
	{
		private static DynamicAtlasMappingData instance;
		private static DynamicAtlasMappingData I
		{
			get { if (instance != null) { return instance; } return instance = (DynamicAtlasMappingData)Resources.Load("_mappingGlobalData", typeof(DynamicAtlasMappingData)); }
		}
		[Serializable]
		public class Data
		{
			public string textureName;
			public string packingName;
			public int tileTextureIndex;
			public bool isPreinstall;
			public Key key;
		}

		[Serializable]
		public class Key
		{
			public string packingDataPath;
			public string packingTexturePath;

			/// <summary>
			/// Equality and hash use only packingDataPath, so keys that differ only in
			/// packingTexturePath are equal.
			/// </summary>
			public override bool Equals(object other)
			{
				if (other == null || !(other is Key))
				{ return false; }

				Key k = (Key)other;
				return packingDataPath.Equals(k.packingDataPath);
			}

			public override int GetHashCode()
			{
				return packingDataPath.GetHashCode();
			}
		}

		/// <summary>初期インストールテクスチャ</summary>
		public List<Data> mappingData;
		/// <summary>取得用のDic</summary>
		private Dictionary<string, Data> name2mappingData = null;


		/// <summary>テクスチャ名からデータ取得</summary>
		public static DynamicAtlasMappingData.Data GetFromName(string name)
		{
			return I._GetFromName(name);
		}
		public DynamicAtlasMappingData.Data _GetFromName(string name)
		{
			Data res;
			this.name2mappingData.TryGetValue(name, out res);
			return res;
		}


		void OnEnable()
		{
			CreateMappingCache();
		}

		public void CreateMappingCache()
		{
			// Rebuilt from scratch on each call; a null list leaves an empty dictionary.
			this.name2mappingData = new Dictionary<string, Data>();
			if (this.mappingData == null)
			{
				return;
			}
			//初期登録分
			foreach (var data in this.mappingData)
			{
				var key = data.textureName;
				// The first entry with a given name wins; later duplicates are skipped and are
				// logged only in the editor.
				if (!this.name2mappingData.ContainsKey(key))
				{
					this.name2mappingData.Add(key, data);
				}
				else
				{
					if(Application.isEditor)
					{
						Debug.LogError("テクスチャの名前が被っています " + key+":"+ this.name2mappingData[ key ].textureName);
					}
				}
			}
		}
	}
}
