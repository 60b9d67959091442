/*
 * Two callbacks: one receives a tile and its pack texture, the other UVs and the atlas.
 */
using UnityEngine;
using DynamicAtlas;

namespace DynamicAtlas
{
    public interface IDynamicSprite
    {
        void OnLoadCompletePackTexture(TexturePack.TileTexture tileTexture, Texture packTexture);
        void OnBlitComplete(TexturePack.TileTexture tileTexture, Vector2[] uvs, DynamicAtlas atlas);
    }
}
