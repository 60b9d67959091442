/*
 * Forwards load, cancel and priority requests for assets to delegates assigned from outside,
 * through one lazily created instance. When a delegate is unset, RequestLoad and CancelLoad log an
 * error and return false, while SetPriority returns false without logging.
 */
using UnityEngine;
using System;

namespace DynamicAtlas
{ 
	public class ResourceManagerHandler
	{
		public delegate bool RequestLoadDelegate(string path, int version, ResourceLoader.PRIORITY priority, System.Action<ResourceHolder> oncomplete,System.Action<bool> onfailed);
		public delegate bool CancelLoadDelegate(string path);
		public delegate bool SetPriorityDelegate(string key, ResourceLoader.PRIORITY priority);

		//
		// 各種機能設定可能
		//
		public ResourceManagerHandler.RequestLoadDelegate		m_RequestLoad;	// AssetBundle のリクエスト
		public ResourceManagerHandler.CancelLoadDelegate		m_CancelLoad;		// AssetBundle のキャンセル
		public ResourceManagerHandler.SetPriorityDelegate		m_SetPriority;	// AssetBundle の優先度設定

		private static ResourceManagerHandler instance;

		private ResourceManagerHandler() { }
		public static ResourceManagerHandler GetInstance()
		{
			// The private constructor leaves this as the only way to obtain an instance.
			if (instance == null)	{		instance = new ResourceManagerHandler(); }
			return instance;
		}

		public bool RequestLoad(
			string path,
			int version,
			ResourceLoader.PRIORITY priority,
			Action<ResourceHolder> oncomplete,
			Action<bool> onfailed)
		{
			if (m_RequestLoad == null)
			{
				Debug.LogError("RequestLoad is null.");
				return	false;
			}
			return	m_RequestLoad(path, version, priority, oncomplete, onfailed);
		}

		public bool CancelLoad(string path)
		{
			if (m_CancelLoad == null)
			{
				Debug.LogError("CancelLoad is null.");
				return	false;
			}
			return	m_CancelLoad(path);
		}

		public bool SetPriority(string key, ResourceLoader.PRIORITY priority)
		{
			if (m_SetPriority == null)
			{
				return	false;
			}
			return	m_SetPriority(key, priority);
		}

	}
}
