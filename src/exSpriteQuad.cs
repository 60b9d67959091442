/*
 * Builds a sprite mesh as a 3×3 grid of nine vertices, forming four cells and eight triangles, and
 * fills only the parts of the mesh whose bits are set in the inherited updateFlags. Vertex
 * positions come from the sprite size times the combined scale, shifted by an anchor offset. When
 * texture offset is on, that anchor offset also accounts for the trim rectangle of the atlas
 * element or main texture. The inherited CalculateVertex, GetMeshBounds and UpdateBoundRect then
 * place the grid and record its bounds. UVs come from the atlas element's coords or from trimUV,
 * and can be mirrored per half. The flags are cleared at the end, so each change must set its flag
 * again before the next call.
 */
using UnityEngine;

/// <summary>
/// The renderer required here is what the texture branch below reads through
/// GetComponent&lt;Renderer&gt;() when no atlas element is used.
/// </summary>
[RequireComponent(typeof(MeshRenderer))]
[ExecuteInEditMode, RequireComponent(typeof(MeshFilter)), AddComponentMenu("ex2D Sprite/SpriteQuad")]
public class exSpriteQuad : exSprite
{
    /// <summary>
    /// Each of the four sections runs only when its flag is set, so a colour-only change leaves
    /// vertices, UVs and triangles untouched.
    /// </summary>
    public override void UpdateMesh(Mesh _mesh)
    {
        exAtlas.Element element = null;
        // The element is fetched only for atlas sprites, and index_ must lie inside
        // atlas_.elements. Otherwise element stays null and the texture or trimUV paths are used.
        if (useAtlas)
        {
            element = atlas_.elements[index_];
        }

        if ((updateFlags & UpdateFlags.Vertex) != 0)
        {
            // Sprite scale and ppfScale_ are multiplied per axis, e.g. scale (2,1) with ppfScale_
            // (0.5,0.5) gives (1,0.5).
            Vector2 realScale = new Vector2(scale_.x * ppfScale_.x, scale_.y * ppfScale_.y);
            
            // Half of the scaled size, e.g. width_ 100 at realScale.x 1 gives 50. The anchor cases
            // below add or subtract these halves.
            float extHalfWidth = width_ * realScale.x * 0.5f;
            float extHalfHeight = height_ * realScale.y * 0.5f;
            float anchorOffsetX = 0;
            float anchorOffsetY = 0;

            // Vertices are stored row by row, at index y*3+x, which the UV table and triangle list
            // rely on.
            Vector3[] verts = new Vector3[9];
            Vector3[] normals = new Vector3[9];

            // With texture offset, the anchor is measured against the full untrimmed size
            // (texWidth, texHeight) and then shifted by where the trimmed rect sits inside it. All
            // of these are in scaled units.
            if (useTextureOffset_)
            {
                float texWidth = 0;
                float texHeight = 0;
                // If there is neither an atlas element nor a material texture, texWidth and
                // texHeight stay 0 and this unit rect is used.
                Rect texRect = new Rect(0, 0, 1, 1);

                if (element != null)
                {
                    texWidth = element.originalWidth * realScale.x;
                    texHeight = element.originalHeight * realScale.y;
                    texRect = new Rect(element.trimRect.x * realScale.x, element.trimRect.y * realScale.y, element.trimRect.width * realScale.x, element.trimRect.height * realScale.y);
                }
                else if (GetComponent<Renderer>().sharedMaterial != null && GetComponent<Renderer>().sharedMaterial.mainTexture != null)
                {
                    Texture tex = GetComponent<Renderer>().sharedMaterial.mainTexture;
                    texWidth = tex.width * realScale.x;
                    texHeight = tex.height * realScale.y;
                    // trimUV counts y from the bottom, so 1 - height - y gives the distance from
                    // the top. For example, y 0.25 and height 0.5 put the rect 0.25*texHeight from
                    // the top.
                    texRect = new Rect(trimUV.x * texWidth, (1 - trimUV.height - trimUV.y) * texHeight, trimUV.width * texWidth, trimUV.height * texHeight);
                }

                switch (anchor_)
                {
                    case Anchor.TopLeft:
                        anchorOffsetX = -extHalfWidth - texRect.x;
                        anchorOffsetY = -extHalfHeight - texRect.y;
                        break;
                    case Anchor.TopCenter:
                        // Centre cases place the trimmed rect where it sits in the full texture.
                        // For example, texWidth 100 with rect x 30 and width 60 gives
                        // (100-60)*0.5-30 = -10, and a centred trim (x 20) gives 0.
                        anchorOffsetX = (texWidth - texRect.width) * 0.5f - texRect.x;
                        anchorOffsetY = -extHalfHeight - texRect.y;
                        break;
                    case Anchor.TopRight:
                        anchorOffsetX = extHalfWidth + texWidth - texRect.xMax;
                        anchorOffsetY = -extHalfHeight - texRect.y;
                        break;
                    case Anchor.MidLeft:
                        anchorOffsetX = -extHalfWidth - texRect.x;
                        anchorOffsetY = (texHeight - texRect.height) * 0.5f - texRect.y;
                        break;
                    case Anchor.MidCenter:
                        anchorOffsetX = (texWidth - texRect.width) * 0.5f - texRect.x;
                        anchorOffsetY = (texHeight - texRect.height) * 0.5f - texRect.y;
                        break;
                    case Anchor.MidRight:
                        anchorOffsetX = extHalfWidth + texWidth - texRect.xMax;
                        anchorOffsetY = (texHeight - texRect.height) * 0.5f - texRect.y;
                        break;
                    case Anchor.BotLeft:
                        anchorOffsetX = -extHalfWidth - texRect.x;
                        anchorOffsetY = extHalfHeight + texHeight - texRect.yMax;
                        break;
                    case Anchor.BotCenter:
                        anchorOffsetX = (texWidth - texRect.width) * 0.5f - texRect.x;
                        anchorOffsetY = extHalfHeight + texHeight - texRect.yMax;
                        break;
                    case Anchor.BotRight:
                        anchorOffsetX = extHalfWidth + texWidth - texRect.xMax;
                        anchorOffsetY = extHalfHeight + texHeight - texRect.yMax;
                        break;
                    // Any other anchor value is treated like MidCenter.
                    default:
                        anchorOffsetX = (texWidth - texRect.width) * 0.5f - texRect.x;
                        anchorOffsetY = (texHeight - texRect.height) * 0.5f - texRect.y;
                        break;
                }
            }
            else
            {
                // Without texture offset, the offset is only ± the half extent on each axis, or 0
                // for centre.
                switch (anchor_)
                {
                    case Anchor.TopLeft:
                        anchorOffsetX = -extHalfWidth;
                        anchorOffsetY = -extHalfHeight;
                        break;
                    case Anchor.TopCenter:
                        anchorOffsetX = 0;
                        anchorOffsetY = -extHalfHeight;
                        break;
                    case Anchor.TopRight:
                        anchorOffsetX = extHalfWidth;
                        anchorOffsetY = -extHalfHeight;
                        break;
                    case Anchor.MidLeft:
                        anchorOffsetX = -extHalfWidth;
                        anchorOffsetY = 0;
                        break;
                    case Anchor.MidCenter:
                        anchorOffsetX = 0;
                        anchorOffsetY = 0;
                        break;
                    case Anchor.MidRight:
                        anchorOffsetX = extHalfWidth;
                        anchorOffsetY = 0;
                        break;
                    case Anchor.BotLeft:
                        anchorOffsetX = -extHalfWidth;
                        anchorOffsetY = extHalfHeight;
                        break;
                    case Anchor.BotCenter:
                        anchorOffsetX = 0;
                        anchorOffsetY = extHalfHeight;
                        break;
                    case Anchor.BotRight:
                        anchorOffsetX = extHalfWidth;
                        anchorOffsetY = extHalfHeight;
                        break;
                    default:
                        anchorOffsetX = 0;
                        anchorOffsetY = 0;
                        break;
                }
            }
            // offset_.x is subtracted while offset_.y is added, so the two axes take opposite
            // signs when combined with the anchor offset.
            anchorOffsetX = anchorOffsetX - offset_.x;
            anchorOffsetY = anchorOffsetY + offset_.y;

            // Start values for the extent search. For coordinates inside ±9999, the first vertex
            // replaces them.
            float minX = 9999;
            float minY = 9999;
            float maxX = -9999;
            float maxY = -9999;
    
            float px, py;
            for (int y = 0; y < 3; ++y)
            {
                for (int x = 0; x < 3; ++x)
                {
                    int idx = y * 3 + x;
                    // The fractions 0, 0.5 and 1 pick the left, middle and right columns (and rows
                    // for fracY) of the grid.
                    float fracX = x / 2.0f;
                    float fracY = y / 2.0f;

                    CalculateVertex(out px, out py, width_ * realScale.x, height_ * realScale.y, fracX, fracY, anchorOffsetX, anchorOffsetY);

                    verts[idx] = new Vector3(px, py, 0);
                    // Every normal is (0,0,-1), pointing along negative Z.
                    normals[idx] = new Vector3(0, 0, -1);

                    if (px < minX)
                        minX = px;
                    if (px > maxX)
                        maxX = px;
                    if (py < minY)
                        minY =  py;
                    if (py > maxY)
                        maxY = py;
                } 
            }
            // The axis-aligned size of the nine points is passed together with the anchor offset
            // to both bound helpers.
            float aabbWidth = maxX - minX;
            float aabbHeight = maxY - minY;

            _mesh.vertices = verts;
            _mesh.normals = normals;
            _mesh.bounds = GetMeshBounds(anchorOffsetX, anchorOffsetY, aabbWidth, aabbHeight);
            UpdateBoundRect(anchorOffsetX, anchorOffsetY, aabbWidth, aabbHeight);

            // The collider is refreshed only here, after the geometry changes, and only when a
            // collision helper is attached.
            if (collisionHelper)
            {
                collisionHelper.UpdateCollider();
            }
        }
        if ((updateFlags & UpdateFlags.UV) != 0)
        {
            Vector2[] uv = new Vector2[9];
  
            float fMinX, fMinY, fMidX, fMidY, fMaxX, fMaxY;

            // The atlas element's coords rect supplies the UVs. Without an element, trimUV is used
            // in the same way.
            if (element != null)
            {
                float rawXMin = element.coords.x;
                float rawYMin = element.coords.y;
                float rawXMax = element.coords.xMax;
                float rawYMax = element.coords.yMax;
                
                
                fMinX = rawXMin;
                fMaxX = rawXMax;
                fMidX = (rawXMin + rawXMax) * 0.5f;
                fMaxY = rawYMax;
                fMinY = rawYMin;
                fMidY = (rawYMin + rawYMax) * 0.5f;
            }
            else
            {
                float rawXMin = trimUV.x;
                float rawYMin = trimUV.y;
                float rawXMax = trimUV.xMax;
                float rawYMax = trimUV.yMax;
                
                
                fMinX = rawXMin;
                fMaxX = rawXMax;
                fMidX = (rawXMin + rawXMax) * 0.5f;
                fMaxY = rawYMax;
                fMinY = rawYMin;
                fMidY = (rawYMin + rawYMax) * 0.5f;
            }
            
            // In the plain layout, row 0 samples fMaxY, row 1 the mid value and row 2 fMinY, and
            // columns go from min to max, so the texture spans the grid once.
            if (!divideUD_ && !divideLR_)
            {
                uv[0] = new Vector2(fMinX, fMaxY);
                uv[1] = new Vector2(fMidX, fMaxY);
                uv[2] = new Vector2(fMaxX, fMaxY);
                uv[3] = new Vector2(fMinX, fMidY);
                uv[4] = new Vector2(fMidX, fMidY);
                uv[5] = new Vector2(fMaxX, fMidY);
                uv[6] = new Vector2(fMinX, fMinY);
                uv[7] = new Vector2(fMidX, fMinY);
                uv[8] = new Vector2(fMaxX, fMinY);
            }
            else if (divideUD_ && !divideLR_)
            {
                uv[0] = new Vector2(fMinX, fMaxY);
                uv[1] = new Vector2(fMidX, fMaxY);
                uv[2] = new Vector2(fMaxX, fMaxY);
                uv[3] = new Vector2(fMinX, fMinY);
                uv[4] = new Vector2(fMidX, fMinY);
                uv[5] = new Vector2(fMaxX, fMinY);
                uv[6] = new Vector2(fMinX, fMaxY);
                uv[7] = new Vector2(fMidX, fMaxY);
                uv[8] = new Vector2(fMaxX, fMaxY); 
            }
            else if (!divideUD_ && divideLR_)
            {
                uv[0] = new Vector2(fMinX, fMaxY);
                uv[1] = new Vector2(fMaxX, fMaxY);
                uv[2] = new Vector2(fMinX, fMaxY);
                uv[3] = new Vector2(fMinX, fMidY);
                uv[4] = new Vector2(fMaxX, fMidY);
                uv[5] = new Vector2(fMinX, fMidY);
                uv[6] = new Vector2(fMinX, fMinY);
                uv[7] = new Vector2(fMaxX, fMinY);
                uv[8] = new Vector2(fMinX, fMinY);
            }
            else if (divideUD_ && divideLR_)
            {
                uv[0] = new Vector2(fMinX, fMaxY);
                uv[1] = new Vector2(fMaxX, fMaxY);
                uv[2] = new Vector2(fMinX, fMaxY);
                uv[3] = new Vector2(fMinX, fMinY);
                uv[4] = new Vector2(fMaxX, fMinY);
                uv[5] = new Vector2(fMinX, fMinY);
                uv[6] = new Vector2(fMinX, fMaxY);
                uv[7] = new Vector2(fMaxX, fMaxY);
                uv[8] = new Vector2(fMinX, fMaxY);
            }

            _mesh.uv = uv;
        }
        if ((updateFlags & UpdateFlags.Color) != 0)
        {
            // One colour per vertex, all equal to color_, so the sprite is tinted uniformly.
            Color[] colors = new Color[9];
            for (int i = 0; i < 9; i++)
            {
                colors[i] = color_;
            }
            _mesh.colors = colors;
        }
        if ((updateFlags & UpdateFlags.Index) != 0)
        {
            // Two triangles per cell over the four cells. For example, the top-left cell uses
            // vertices 0,1,3,4 as (0,1,3) and (3,1,4), and the bottom-right cell uses 4,5,7,8.
            int[] indice = new int[24] { 
                0, 1, 3,
                3, 1, 4,
                1, 2, 4,
                4, 2, 5,
                3, 4, 6,
                6, 4, 7,
                4, 5, 7,
                7, 5, 8 };
            
            _mesh.triangles = indice;
        }

        // Clearing the flags makes a repeated call do nothing until some field change sets a flag
        // again.
        updateFlags = UpdateFlags.None;
    }
}
