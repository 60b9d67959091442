/*
 * Serializable asset data for a packed texture: each tile's triangles, vertices and UVs, plus
 * arrays of tile areas, rectangles on the pack and integer tile sizes.
 */
using System;
using UnityEngine;

namespace DynamicAtlas
{
	public class TexturePack : ScriptableObject
	{
		/// <summary>
		/// Serializable so Unity saves these nested objects inside the asset.
		/// </summary>
		[Serializable]
		public class TileTexture
		{
			public string textureName;
			public int[] triangles;
			public int[] reverseTriangles;
			public Vector2[] vertices;
			public Vector2[] uvs;
			public int tileStartIndex;
			public float width;
			public float height;

		}

		[Serializable]
		public class TileArea
		{
			public int width;
			public int totalHeight;
		}

		public TileTexture[] tileTextures;
		public TileArea[] needTileArea;
		public Rect[] tileRectOnPack;
		public Vector2Int[] tileSizeNormalized;
		public Vector2Int[] tileSize;
	}
}
