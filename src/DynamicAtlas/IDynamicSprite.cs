using UnityEngine;
using DynamicAtlas;

namespace DynamicAtlas
{
    public interface IDynamicSprite
    {
        void OnLoadCompletePackTexture(TexturePack.TileTexture tileTexure, Texture packTexture);
        void OnBlitComplete(TexturePack.TileTexture tileTexure, Vector2[] uvs, DynamicAtlas atlas);
    }
}
