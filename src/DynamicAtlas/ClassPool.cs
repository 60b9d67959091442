/*
 * Reuses objects: Release stores one, and Acquire returns the last one stored or a new T when none
 * remain. Objects are not reset, and the constructor creates initCapacity of them up front.
 */
using System;
using System.Collections.Generic;

namespace DynamicAtlas
{
	public class ClassPool<T> where T:new()
	{
		private List<T> freeList;
		
		public ClassPool(int initCapacity) {
			freeList = new List<T>();
			for (int i = 0; i < initCapacity; i++) {
				Release(new T());
			}
		}
		
		public T Acquire() {
			if (freeList.Count <= 0) { return new T(); }
			
			var idx = freeList.Count - 1;
			var ret = freeList[idx];
			freeList.RemoveAt(idx);
			
			return ret;
		}
		
		public void Release(T obj) {
			freeList.Add(obj);
		}
	}
}
