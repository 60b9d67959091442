/*
 * Builds and maintains a Unity mesh made of two nine-slice panels placed side by side, each cut
 * into a 4x4 vertex grid by its own border insets and textured from a shared atlas or the
 * renderer's main texture. Property setters and SetBorder/SetBorder2 record what changed by OR-ing
 * bits into updateFlags, and UpdateMesh later rebuilds only the flagged arrays (vertices, UVs,
 * colors, triangles), then clears the flags. Commit and ForceUpdateMesh are the entry points to
 * UpdateMesh; ForceUpdateMesh sets every flag for a full rebuild. Awake creates a non-saved mesh
 * and forces that rebuild once a border and a texture source exist.
 */
using UnityEngine;

[AddComponentMenu("ex2D Sprite/Sprite Multi Border"), RequireComponent(typeof(MeshFilter))]
[ExecuteInEditMode]
[RequireComponent(typeof(MeshRenderer))]
public class exSpriteMultiBorder : exSpriteBase {
	//-------------------------------------------------------------------------
	#region Serialized Variables
	[SerializeField]
	protected float centerX_ = 0.0f;

    /// <summary>
    /// Insets of the left panel; its horizontal and vertical totals are the minimums that the width
    /// and height setters enforce, and its top/bottom insets set the row heights of both panels.
    /// </summary>
    [SerializeField]
    protected exGUIBorder guiBorder_ = null;

    /// <summary>
    /// Insets of the right panel; only its left/right values shape geometry, because the rows come
    /// from guiBorder_.
    /// </summary>
    [SerializeField]
    protected exGUIBorder guiBorder2_ = null;

    /// <summary>
    /// One atlas serves both panels; index_ and index2_ both select elements from it.
    /// </summary>
    [SerializeField]
    protected exAtlas atlas_ = null;

	/// <summary>
	/// Unscaled sizes; UpdateMesh multiplies them by scale_ when placing vertices.
	/// </summary>
	[SerializeField]
	protected float width_ = 100.0f;

	[SerializeField]
	protected float height_ = 100.0f;

	/// <summary>
	/// -1 means no element; UpdateMesh then maps both panels onto the whole main texture.
	/// </summary>
	[SerializeField]
	protected int index_ = -1;

	[SerializeField]
	protected int index2_ = -1;

	[SerializeField]
	protected Color color_ = Color.white;
	#endregion // Serialized Variables
	//-------------------------------------------------------------------------
	#region Public Properties
	public float width {
		get { return width_; }
        // Clamps to the left border's horizontal inset, so with horizontal 20 a request of 10
        // stores 20; vertices are flagged only when the stored value actually changes.
        set {
            float min_width = value;
            if(guiBorder_) {
                min_width = Mathf.Max( guiBorder_.border.horizontal, min_width );
            }
            if( width_ != min_width ) {
                width_ = min_width;
                updateFlags |= exPlane.UpdateFlags.Vertex;
            }
        }
	}
	public float height {
		get { return height_; }
        // Same clamp as width, against the left border's vertical inset.
        set {
            float min_height = value;
            if(guiBorder_) {
                min_height = Mathf.Max( guiBorder_.border.vertical, min_height );
            }
            if( height_ != min_height ) {
                height_ = min_height;
                updateFlags |= exPlane.UpdateFlags.Vertex;
            }
        }
	}
	public float center {
		get { return centerX_; }
		// Moves the split between panels: a positive value widens the left panel and narrows the
		// right by the same amount; vertices are flagged even if the value is unchanged.
		set {
			centerX_ = value;
			updateFlags |= exPlane.UpdateFlags.Vertex;
		}
	}
	public exGUIBorder guiBorder {
		get { return guiBorder_; }
	}
    public exGUIBorder guiBorder2 {
		get { return guiBorder2_; }
	}
    public exAtlas atlas {
        get { return atlas_; }
    }
	public int index {
		get { return index_; }
        // No range check here; an out-of-range index just makes useAtlas false at rebuild time.
        set {
            index_ = value;
            updateFlags |= exPlane.UpdateFlags.UV;
        }
    }
    public int index2 {
        get { return index2_; }
        set {
            index2_ = value;
            updateFlags |= exPlane.UpdateFlags.UV;
        }
    }
    public bool useAtlas {
        // True only when the atlas has elements and index_ falls inside them, so UpdateMesh can
        // index without bounds errors.
        get { return atlas_ != null && atlas_.elements != null && index_ >= 0 && index_ < atlas_.elements.Length; }
    }
    public bool useAtlas2 {
        get { return atlas_ != null && atlas_.elements != null && index2_ >= 0 && index2_ < atlas_.elements.Length; }
    }
	public Color color {
		get { return color_; }
		set {
			// Colors are flagged only on a real change, so reassigning the same color costs
			// nothing.
			if(color_ != value) {
				color_ = value;
				updateFlags |= exPlane.UpdateFlags.Color;
			}
		}
	}
	#endregion // Public Properties
	//-------------------------------------------------------------------------
	#region MeshFilter
	public void UpdateMesh(Mesh _mesh) {
        // run protect
        if(guiBorder_ == null) {
            // Without either border there are no insets to lay out, so pending flags are dropped
            // and the mesh keeps its previous data; a later change must set the flags again.
            updateFlags = exPlane.UpdateFlags.None;
            return;
        }
        if( guiBorder2_ == null ) {
            updateFlags = exPlane.UpdateFlags.None;
            return;
        }

		// atlas element
		exAtlas.Element elem1 = null;
        exAtlas.Element elem2 = null;
        // Elements are looked up up front because the UV block needs both of them; one missing
        // element sends both panels to the fallback.
        if(useAtlas) {
            elem1 = atlas_.elements[index_];
        }
        if( useAtlas2 ) {
            elem2 = atlas_.elements[index2_];
        }

		// Vertex rebuild: compute x and y edges of a 4x4 grid per panel, shift them by anchor and
		// offset, then apply shear.
		if((updateFlags & exPlane.UpdateFlags.Vertex) != 0) {
			float width = width_ * scale_.x;
			float height = height_ * scale_.y;
			float hw = width * 0.5f;
			float hh = height * 0.5f;
			float x = 0;
			float y = 0;
			
			// 32 vertices: 0-15 are the left panel's grid row by row, 16-31 the right panel's.
			Vector3[] vertices = new Vector3[32];
            // set anchor offset
			switch(anchor_) {
			// Each case sets the corner to subtract from the edges; TopLeft gives x = -hw, y =
			// -hh, which later moves the top-left corner to the origin.
			case exPlane.Anchor.TopLeft: {
				x = -hw;
				y = -hh;
			} break;
			case exPlane.Anchor.TopCenter: {
				x = 0;
				y = -hh;
			} break;
			case exPlane.Anchor.TopRight: {
				x = hw;
				y = -hh;
			} break;
			case exPlane.Anchor.MidLeft: {
				x = -hw;
				y = 0;
			} break;
			case exPlane.Anchor.MidCenter: {
				x = 0;
				y = 0;
			} break;
			case exPlane.Anchor.MidRight: {
				x = hw;
				y = 0;
			} break;
			case exPlane.Anchor.BotLeft: {
				x = -hw;
				y = hh;
			} break;
			case exPlane.Anchor.BotCenter: {
				x = 0;
				y = hh;
			} break;
			case exPlane.Anchor.BotRight: {
				x = hw;
				y = hh;
			} break;
			default: {
				x = 0;
				y = 0;
			} break;
			}
            // offset
			x -= offset_.x;
			// Opposite signs because x is subtracted from the edges while y is added, so both
			// offsets move the mesh in their positive direction.
			y += offset_.y;
			
            // center
            float center_width = centerX_;
            // Middle stretch of the left panel: with width_ 100, centerX_ 10 and horizontal inset
            // 20 it is 50 + 10 - 20 = 40, so that panel spans 60 units.
            float left_center_width = width_ / 2.0f + center_width - guiBorder_.border.horizontal;
            // With the same numbers and a right horizontal inset of 20 this is 50 - 10 - 20 = 20;
            // a large centerX_ can make either stretch negative.
            float right_center_width = width_ / 2.0f - center_width - guiBorder2_.border.horizontal;

            // calc mid
            float mid_height = height_ - guiBorder_.border.vertical;

			// Edges start from the top-left of a rectangle centred on the origin; the anchor shift
			// is applied afterwards.
			float left_x = -hw;
			float left_top_y = hh;

			// left border metrics
			//    1  2    3  4
			// 1---+--+---+--+x
			// |   |  |   |  |
			// 2---+--+---+--+
			// |   |  |   |  |
			// 3   |  | 2 |  |
			// |   |  |   |  |
			// 4---+--+---+--+
			// |   |  |   |  |
			// 5---+--+---+--+
			//     |  |   |  |
			//     |Y |m_x|  |
			//     |  |   |  |

            // 1
			float p1 = left_x;
			// 2
			float p2 = p1 + guiBorder_.border.left * scale_.x;
			// 3
			float p3 = p2 + left_center_width * scale_.x;
			// 4
			float p4 = p3 + guiBorder_.border.right * scale_.x;


			// 1
			float p1_ = p4;
			// 2
			float p2_ = p1_ + guiBorder2_.border.left * scale_.x;
			// 3
			float p3_ = p2_ + right_center_width * scale_.x;
			// 4
			float p4_ = p3_ + guiBorder2_.border.right * scale_.x;


			// top border metrics
			//
			// x
			// 1---+
			// |   |
			// |X  |
			// 2---+
			// |   |
			// 3   |
			// |   |
			// 4---+
			// |   |
			// 5---+

            // 1
			float top_y = left_top_y;
			// 2
			float top_y_ = top_y - guiBorder_.border.top * scale_.y;
			// 3
			float top_y__ = top_y_ - mid_height * scale_.y;
			// 4
			float top_y___ = top_y__ - guiBorder_.border.bottom * scale_.y;


            // calc offset
            p1 -= x; p2 -= x; p3 -= x; p4 -= x;
            // Applies the anchor: for TopLeft with width 100 and height 60, p1 = -50 - (-50) = 0
            // and top_y = 30 + (-30) = 0, so the mesh runs right and down from the origin.
            p1_ -= x; p2_ -= x; p3_ -= x; p4_ -= x;
			top_y += y; top_y_ += y; top_y__ += y; top_y___ +=y;

			// shear the matrix
			vertices[0] = new Vector3(p1 + top_y*shear_.x, top_y + p1 * shear_.y, 0.0f);
			// Shear skews each vertex: x gains y * shear_.x and y gains x * shear_.y, so zero
			// shear leaves the grid rectangular.
			vertices[1] = new Vector3(p2 + top_y*shear_.x, top_y + p2 * shear_.y, 0.0f);
			vertices[2] = new Vector3(p3 + top_y*shear_.x, top_y + p3 * shear_.y, 0.0f);
			vertices[3] = new Vector3(p4 + top_y*shear_.x, top_y + p4 * shear_.y, 0.0f);
			
			vertices[4] = new Vector3(p1 + top_y_*shear_.x, top_y_ + p1 * shear_.y, 0.0f);
			vertices[5] = new Vector3(p2 + top_y_*shear_.x, top_y_ + p2 * shear_.y, 0.0f);
			vertices[6] = new Vector3(p3 + top_y_*shear_.x, top_y_ + p3 * shear_.y, 0.0f);
			vertices[7] = new Vector3(p4 + top_y_*shear_.x, top_y_ + p4 * shear_.y, 0.0f);
			
			vertices[8] = new Vector3(p1 + top_y__*shear_.x, top_y__ + p1 * shear_.y, 0.0f);
			vertices[9] = new Vector3(p2 + top_y__*shear_.x, top_y__ + p2 * shear_.y, 0.0f);
			vertices[10] = new Vector3(p3 + top_y__*shear_.x, top_y__ + p3 * shear_.y, 0.0f);
			vertices[11] = new Vector3(p4 + top_y__*shear_.x, top_y__ + p4 * shear_.y, 0.0f);
			
			vertices[12] = new Vector3(p1 + top_y___*shear_.x, top_y___ + p1 * shear_.y, 0.0f);
			vertices[13] = new Vector3(p2 + top_y___*shear_.x, top_y___ + p2 * shear_.y, 0.0f);
			vertices[14] = new Vector3(p3 + top_y___*shear_.x, top_y___ + p3 * shear_.y, 0.0f);
			vertices[15] = new Vector3(p4 + top_y___*shear_.x, top_y___ + p4 * shear_.y, 0.0f);

            // right
			// shear the matrix
			vertices[16] = new Vector3(p1_ + top_y*shear_.x, top_y + p1_ * shear_.y, 0.0f);
			vertices[17] = new Vector3(p2_ + top_y*shear_.x, top_y + p2_ * shear_.y, 0.0f);
			vertices[18] = new Vector3(p3_ + top_y*shear_.x, top_y + p3_ * shear_.y, 0.0f);
			vertices[19] = new Vector3(p4_ + top_y*shear_.x, top_y + p4_ * shear_.y, 0.0f);
			
			vertices[20] = new Vector3(p1_ + top_y_*shear_.x, top_y_ + p1_ * shear_.y, 0.0f);
			vertices[21] = new Vector3(p2_ + top_y_*shear_.x, top_y_ + p2_ * shear_.y, 0.0f);
			vertices[22] = new Vector3(p3_ + top_y_*shear_.x, top_y_ + p3_ * shear_.y, 0.0f);
			vertices[23] = new Vector3(p4_ + top_y_*shear_.x, top_y_ + p4_ * shear_.y, 0.0f);
			
			vertices[24] = new Vector3(p1_ + top_y__*shear_.x, top_y__ + p1_ * shear_.y, 0.0f);
			vertices[25] = new Vector3(p2_ + top_y__*shear_.x, top_y__ + p2_ * shear_.y, 0.0f);
			vertices[26] = new Vector3(p3_ + top_y__*shear_.x, top_y__ + p3_ * shear_.y, 0.0f);
			vertices[27] = new Vector3(p4_ + top_y__*shear_.x, top_y__ + p4_ * shear_.y, 0.0f);
			
			vertices[28] = new Vector3(p1_ + top_y___*shear_.x, top_y___ + p1_ * shear_.y, 0.0f);
			vertices[29] = new Vector3(p2_ + top_y___*shear_.x, top_y___ + p2_ * shear_.y, 0.0f);
			vertices[30] = new Vector3(p3_ + top_y___*shear_.x, top_y___ + p3_ * shear_.y, 0.0f);
			vertices[31] = new Vector3(p4_ + top_y___*shear_.x, top_y___ + p4_ * shear_.y, 0.0f);

			_mesh.vertices = vertices;
			// Bounds use the full anchored rectangle, not the sheared vertices.
			_mesh.bounds = GetMeshBounds(x, y, hw * 2, hh * 2);
			UpdateBoundRect(x, y, hw * 2, hh * 2);
			
			if(collisionHelper) {
				collisionHelper.UpdateCollider();
			}
		}

		// UV rebuild: each grid's four columns and four rows map to the outer edges and inset
		// lines of its texture rectangle.
		if((updateFlags & exPlane.UpdateFlags.UV) != 0) {
			// uv
			Vector2[] uvs = new Vector2[32];
            // Atlas mapping needs both elements; otherwise the else branch fills all 32 UVs.
            if( elem1 != null && elem2 != null ) {
                // left
                float uv_left_x = elem1.coords.x;
                float uv_left_y = elem1.coords.y;
                float uv_left_xm = elem1.coords.xMax;
                float uv_left_ym = elem1.coords.yMax;


                // Pixel insets become UV fractions of the atlas texture: a 16-pixel left inset on
                // a 512-wide texture is 16 / 512 = 0.03125.
                float guiBorder_left_width = (float)guiBorder_.border.left / (float)atlas_.texture.width;
                float guiBorder_right_width = (float)guiBorder_.border.right / (float)atlas_.texture.width;
                float guiBorder_top_height = (float)guiBorder_.border.top / (float)atlas_.texture.height;
                float guiBorder_bottom_height = (float)guiBorder_.border.bottom / (float)atlas_.texture.height;




                // 1
                float left1_uv_pos_x = uv_left_x;
                // 2
                float left2_uv_pos_x = uv_left_x + guiBorder_left_width;
                // 3
                float left3_uv_pos_x = uv_left_xm - guiBorder_right_width;
                // 4
                float left4_uv_pos_x = uv_left_xm;


                // Vertex rows go top to bottom while UV v grows upward, so the first row takes
                // yMax and the last takes y.
                float uv1_top_y = uv_left_ym;
                float uv2_top_y = uv_left_ym - guiBorder_top_height;
                float uv3_top_y = uv_left_y + guiBorder_bottom_height;
                float uv4_top_y = uv_left_y;

                uvs[0] = new Vector2(left1_uv_pos_x, uv1_top_y);
                uvs[1] = new Vector2(left2_uv_pos_x, uv1_top_y);
                uvs[2] = new Vector2(left3_uv_pos_x, uv1_top_y);
                uvs[3] = new Vector2(left4_uv_pos_x, uv1_top_y);

                uvs[4] = new Vector2(left1_uv_pos_x, uv2_top_y);
                uvs[5] = new Vector2(left2_uv_pos_x, uv2_top_y);
                uvs[6] = new Vector2(left3_uv_pos_x, uv2_top_y);
                uvs[7] = new Vector2(left4_uv_pos_x, uv2_top_y);

                uvs[8] = new Vector2(left1_uv_pos_x, uv3_top_y);
                uvs[9] = new Vector2(left2_uv_pos_x, uv3_top_y);
                uvs[10] = new Vector2(left3_uv_pos_x, uv3_top_y);
                uvs[11] = new Vector2(left4_uv_pos_x, uv3_top_y);

                uvs[12] = new Vector2(left1_uv_pos_x, uv4_top_y);
                uvs[13] = new Vector2(left2_uv_pos_x, uv4_top_y);
                uvs[14] = new Vector2(left3_uv_pos_x, uv4_top_y);
                uvs[15] = new Vector2(left4_uv_pos_x, uv4_top_y);

                //Next Cell
                // right
                uv_left_x = elem2.coords.x;
                uv_left_y = elem2.coords.y;
                uv_left_xm = elem2.coords.xMax;
                uv_left_ym = elem2.coords.yMax;


                // Right panel: same steps using elem2's rectangle and guiBorder2_'s insets.
                guiBorder_left_width = (float)guiBorder2_.border.left / (float)atlas_.texture.width;
                guiBorder_right_width = (float)guiBorder2_.border.right / (float)atlas_.texture.width;
                guiBorder_top_height = (float)guiBorder2_.border.top / (float)atlas_.texture.height;
                guiBorder_bottom_height = (float)guiBorder2_.border.bottom / (float)atlas_.texture.height;




                // 1
                left1_uv_pos_x = uv_left_x;
                // 2
                left2_uv_pos_x = uv_left_x + guiBorder_left_width;
                // 3
                left3_uv_pos_x = uv_left_xm - guiBorder_right_width;
                // 4
                left4_uv_pos_x = uv_left_xm;


                uv1_top_y = uv_left_ym;
                uv2_top_y = uv_left_ym - guiBorder_top_height;
                uv3_top_y = uv_left_y + guiBorder_bottom_height;
                uv4_top_y = uv_left_y;

                uvs[16] = new Vector2(left1_uv_pos_x, uv1_top_y);
                uvs[17] = new Vector2(left2_uv_pos_x, uv1_top_y);
                uvs[18] = new Vector2(left3_uv_pos_x, uv1_top_y);
                uvs[19] = new Vector2(left4_uv_pos_x, uv1_top_y);

                uvs[20] = new Vector2(left1_uv_pos_x, uv2_top_y);
                uvs[21] = new Vector2(left2_uv_pos_x, uv2_top_y);
                uvs[22] = new Vector2(left3_uv_pos_x, uv2_top_y);
                uvs[23] = new Vector2(left4_uv_pos_x, uv2_top_y);

                uvs[24] = new Vector2(left1_uv_pos_x, uv3_top_y);
                uvs[25] = new Vector2(left2_uv_pos_x, uv3_top_y);
                uvs[26] = new Vector2(left3_uv_pos_x, uv3_top_y);
                uvs[27] = new Vector2(left4_uv_pos_x, uv3_top_y);

                uvs[28] = new Vector2(left1_uv_pos_x, uv4_top_y);
                uvs[29] = new Vector2(left2_uv_pos_x, uv4_top_y);
                uvs[30] = new Vector2(left3_uv_pos_x, uv4_top_y);
                uvs[31] = new Vector2(left4_uv_pos_x, uv4_top_y);

            } else {
                // Fallback covers the whole texture, from 0 to 1 on both axes, for both panels.
                float tex_x = 0;
                float tex_y = 0;
                float tex_width = 1;
                float tex_height = 1;

                // Needs the renderer's shared material to have a main texture; its pixel size
                // turns insets into fractions.
                Texture tex = GetComponent<Renderer>().sharedMaterial.mainTexture;

                float guiBorder_left_width = (float)guiBorder_.border.left / (float)tex.width;
                float guiBorder_right_width = (float)guiBorder_.border.right / (float)tex.width;
                float guiBorder_top_height = (float)guiBorder_.border.top / (float)tex.height;
                float guiBorder_bottom_height = (float)guiBorder_.border.bottom / (float)tex.height;


                // left

                // 1
                float left1_uv_pos_x = tex_x;
                // 2
                float left2_uv_pos_x = tex_x + guiBorder_left_width;
                // 3
                float left3_uv_pos_x = tex_width - guiBorder_right_width;
                // 4
                float left4_uv_pos_x = tex_width;


                // Inner rows sit at 1 - top and 0 + bottom fractions, e.g. a 16-pixel top inset on
                // a 256-high texture gives 1 - 0.0625 = 0.9375.
                float uv1_top_y = tex_height;
                float uv2_top_y = tex_height - guiBorder_top_height;
                float uv3_top_y = tex_y + guiBorder_bottom_height;
                float uv4_top_y = tex_y;

                uvs[0] = new Vector2(left1_uv_pos_x, uv1_top_y);
                uvs[1] = new Vector2(left2_uv_pos_x, uv1_top_y);
                uvs[2] = new Vector2(left3_uv_pos_x, uv1_top_y);
                uvs[3] = new Vector2(left4_uv_pos_x, uv1_top_y);

                uvs[4] = new Vector2(left1_uv_pos_x, uv2_top_y);
                uvs[5] = new Vector2(left2_uv_pos_x, uv2_top_y);
                uvs[6] = new Vector2(left3_uv_pos_x, uv2_top_y);
                uvs[7] = new Vector2(left4_uv_pos_x, uv2_top_y);

                uvs[8] = new Vector2(left1_uv_pos_x, uv3_top_y);
                uvs[9] = new Vector2(left2_uv_pos_x, uv3_top_y);
                uvs[10] = new Vector2(left3_uv_pos_x, uv3_top_y);
                uvs[11] = new Vector2(left4_uv_pos_x, uv3_top_y);

                uvs[12] = new Vector2(left1_uv_pos_x, uv4_top_y);
                uvs[13] = new Vector2(left2_uv_pos_x, uv4_top_y);
                uvs[14] = new Vector2(left3_uv_pos_x, uv4_top_y);
                uvs[15] = new Vector2(left4_uv_pos_x, uv4_top_y);

                // right

                // 1
                left1_uv_pos_x = tex_x;
                // 2
                left2_uv_pos_x = tex_x + guiBorder_left_width;
                // 3
                left3_uv_pos_x = tex_width - guiBorder_right_width;
                // 4
                left4_uv_pos_x = tex_width;


                // The right grid gets the same UVs as the left one, built from guiBorder_'s
                // insets.
                uv1_top_y = tex_height;
                uv2_top_y = tex_height - guiBorder_top_height;
                uv3_top_y = tex_y + guiBorder_bottom_height;
                uv4_top_y = tex_y;

                uvs[16] = new Vector2(left1_uv_pos_x, uv1_top_y);
                uvs[17] = new Vector2(left2_uv_pos_x, uv1_top_y);
                uvs[18] = new Vector2(left3_uv_pos_x, uv1_top_y);
                uvs[19] = new Vector2(left4_uv_pos_x, uv1_top_y);

                uvs[20] = new Vector2(left1_uv_pos_x, uv2_top_y);
                uvs[21] = new Vector2(left2_uv_pos_x, uv2_top_y);
                uvs[22] = new Vector2(left3_uv_pos_x, uv2_top_y);
                uvs[23] = new Vector2(left4_uv_pos_x, uv2_top_y);

                uvs[24] = new Vector2(left1_uv_pos_x, uv3_top_y);
                uvs[25] = new Vector2(left2_uv_pos_x, uv3_top_y);
                uvs[26] = new Vector2(left3_uv_pos_x, uv3_top_y);
                uvs[27] = new Vector2(left4_uv_pos_x, uv3_top_y);

                uvs[28] = new Vector2(left1_uv_pos_x, uv4_top_y);
                uvs[29] = new Vector2(left2_uv_pos_x, uv4_top_y);
                uvs[30] = new Vector2(left3_uv_pos_x, uv4_top_y);
                uvs[31] = new Vector2(left4_uv_pos_x, uv4_top_y);

            }

            _mesh.uv = uvs;
		}

		if((updateFlags & exPlane.UpdateFlags.Color) != 0) {
			// color
			Color[] colors = new Color[32];
			// Every vertex takes the same color, so tinting is uniform across both panels.
			for(int i = 0; i < 32; ++i) {
				colors[i] = color_;
			}
			_mesh.colors = colors;
		}

		// Triangle rebuild: 2 panels x 9 cells x 2 triangles x 3 indices = 108.
		if((updateFlags & exPlane.UpdateFlags.Index) != 0) {
			// index
			int[] indices = new int[108];
			// Cell at row y, column x starts at vertex xx = 4y + x; for y 1, x 2 that is 6,
			// written at index 30 as triangles (6,7,10) and (10,7,11).
			for(int y = 0; y < 3; ++y) {
				int yy = 4*y;
				for(int x = 0; x < 3; ++x) {
					int xx = yy + x;
					int index = 6*(y*3+x);
					indices[index] = xx;
					indices[index+1] = xx+1;
					indices[index+2] = xx+4;
					indices[index+3] = xx+4;
					indices[index+4] = xx+1;
					indices[index+5] = xx+5;
				}
			}
            for( int y = 0; y < 3; ++y ) {
                int yy = 4 * y;
                for( int x = 0; x < 3; ++x ) {
                    int xx = yy + x;
                    // The right panel's triangles start after the left's 54 indices and point at
                    // vertices shifted by 16.
                    int index = (54 + 6 * ( y * 3 + x ));
                    indices[index] = xx + 16;
                    indices[index + 1] = xx + 1 + 16;
                    indices[index + 2] = xx + 4 + 16;
                    indices[index + 3] = xx + 4 + 16;
                    indices[index + 4] = xx + 1 + 16;
                    indices[index + 5] = xx + 5 + 16;
                }
            }

			_mesh.triangles = indices;
		}
		
		// Clearing the flags marks the mesh current until the next setter or SetBorder call.
		updateFlags = exPlane.UpdateFlags.None;
	}
	public void ForceUpdateMesh(Mesh _mesh) {
		// A null mesh returns early and leaves updateFlags untouched.
		if(_mesh == null) {
			return;
		}
		
		// Clearing first drops old vertex, UV and triangle data before all four arrays are
		// rebuilt.
		_mesh.Clear();
		
		updateFlags = exPlane.UpdateFlags.Vertex
			| exPlane.UpdateFlags.UV
			| exPlane.UpdateFlags.Color
			| exPlane.UpdateFlags.Index;
		
		UpdateMesh(_mesh);
	}
	#endregion // MeshFilter
	//-------------------------------------------------------------------------
	#region ex2DBase
	public override void Commit() {
		// Only an existing shared mesh is updated; pending flags wait until one exists.
		if(meshFilter && meshFilter_.sharedMesh != null) {
			UpdateMesh(meshFilter_.sharedMesh);
		}
	}

	protected new void Awake() {
		base.Awake();
        // A mesh is built only when a left border exists and either an atlas or a material texture
        // is available for UVs.
        if( guiBorder_ != null ) {
            if( atlas_ != null || ( GetComponent<Renderer>().sharedMaterial != null && GetComponent<Renderer>().sharedMaterial.mainTexture != null ) ) {
                if( meshFilter ) {
                    meshFilter_.mesh = new Mesh();
                    // DontSave keeps the runtime-generated mesh out of saved scenes and assets.
                    meshFilter_.sharedMesh.hideFlags = HideFlags.DontSave;

                    // Forcing every flag makes this first build complete; if guiBorder2_ is null,
                    // UpdateMesh returns early and the new mesh stays empty.
                    ForceUpdateMesh( meshFilter_.sharedMesh );

                    var col = GetComponent<Collider>() as MeshCollider;
                    if( col && col.sharedMesh == null ) {
                        // Called only for a MeshCollider that has no mesh of its own yet.
                        this.UpdateColliderSize( 0.2f );
                    }
                }
            }
        }
	}

	new protected void OnEnable() {
		// Hides the base method with new and only forwards to it.
		base.OnEnable();
	}

	new protected void OnDisable() {
		base.OnDisable();
	}

	#endregion // ex2DBase
	//-------------------------------------------------------------------------
	#region Public Methods for Atlas
	public void Clear() {
		// Resets atlas, indices and left border; guiBorder2_, size, center and color keep their
		// values.
		atlas_ = null;
		index_ = -1;
        index2_ = -1;
        guiBorder_ = null;
		if(GetComponent<Renderer>() != null) {
			GetComponent<Renderer>().sharedMaterial = null;
		}
		if(meshFilter) {
			// The second argument allows destroying an asset mesh; the reference is then nulled so
			// no destroyed mesh stays assigned.
			Object.DestroyImmediate(meshFilter_.sharedMesh, true);
			meshFilter_.sharedMesh = null;
		}
	}
	public exAtlas.Element GetCurrentElement() {
	    // Returns null whenever index_ does not name a valid element.
	    if(useAtlas) {
	        return atlas_.elements[index_];
	    }
	    
	    return null;
    }
    public exAtlas.Element GetCurrentElement2() {
        // Same as GetCurrentElement, for the right panel's index.
        if( useAtlas2 ) {
            return atlas_.elements[index2_];
        }

        return null;
    }
    public void SetBorder( exGUIBorder _border, exAtlas _atlas, int _index ) {
		// A border is required; a null atlas is accepted with any index, but a non-null atlas
		// needs elements and an index in range.
		if(_border == null || (_atlas != null && (_atlas.elements == null || _index < 0 || _index >= _atlas.elements.Length))) {
			Debug.LogWarning("Invalid input in SetBorder.");
			return;
		}
		
		if(guiBorder_ != _border) {
			// Vertices and UVs are rebuilt only when the inset values differ, not when a different
			// border object has the same insets.
			if(guiBorder_ == null || guiBorder_.border != _border.border) {
				updateFlags |= exPlane.UpdateFlags.Vertex | exPlane.UpdateFlags.UV;
			}
			guiBorder_ = _border;
		}
        // Changing the atlas here also changes the right panel's source, since atlas_ is shared.
        if(atlas_ != _atlas) {
            atlas_ = _atlas;
            if(atlas_) {
                // A null atlas leaves the current material in place.
                GetComponent<Renderer>().sharedMaterial = _atlas.material;
			}
			updateFlags |= exPlane.UpdateFlags.UV;
        }
		// A new index affects UVs only; the vertex layout depends on borders, size and center.
		if(index_ != _index) {
			index_ = _index;
			updateFlags |= exPlane.UpdateFlags.UV;
		}
	}

    public void SetBorder2( exGUIBorder _border, exAtlas _atlas, int _index ) {
        // Mirrors SetBorder for the right panel's border and index, with the same warning text.
        if( _border == null || ( _atlas != null && ( _atlas.elements == null || _index < 0 || _index >= _atlas.elements.Length ) ) ) {
            Debug.LogWarning( "Invalid input in SetBorder." );
            return;
        }

        if( guiBorder2_ != _border ) {
            if( guiBorder2_ == null || guiBorder2_.border != _border.border ) {
                updateFlags |= exPlane.UpdateFlags.Vertex | exPlane.UpdateFlags.UV;
            }
            guiBorder2_ = _border;
        }
        // Sets the same shared atlas as SetBorder, so the last caller decides both panels' atlas
        // and material.
        if( atlas_ != _atlas ) {
            atlas_ = _atlas;
            if( atlas_ ) {
                GetComponent<Renderer>().sharedMaterial = _atlas.material;
            }
            updateFlags |= exPlane.UpdateFlags.UV;
        }
        if( index2_ != _index ) {
            index2_ = _index;
            updateFlags |= exPlane.UpdateFlags.UV;
        }
    }
    #endregion // Public Methods
}
