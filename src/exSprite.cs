/*
 * Keeps the sprite's mesh in step with its settings lazily. The setters other than textureName
 * only OR flags into updateFlags, and UpdateMesh rewrites just the flagged vertices, UVs, colors
 * or indices, then clears every flag. Commit applies the pending flags to the shared mesh, while
 * Awake and ForceUpdateMesh rebuild all of it at once. The two IDynamicSprite completion callbacks
 * take another path: _SetTile replaces the whole mesh with a tile's own geometry, clears the flags
 * so that a later Commit leaves it alone, and swaps in a material that keeps the current shader.
 */
using UnityEngine;
using DynamicAtlas;

/// <summary>
/// The plain sprite: one quad of four vertices, numbered idx = y * 2 + x with the top row first,
/// showing an atlas element or the trimUV part of the material's texture. As an IDynamicSprite it
/// takes its mesh, UVs and material from a tile of the dynamic atlas.
/// </summary>
[AddComponentMenu("ex2D Sprite/Sprite"), RequireComponent(typeof(MeshFilter))]
[ExecuteInEditMode]
[RequireComponent(typeof(MeshRenderer))]
public class exSprite : exSpriteBase, IDynamicSprite {
	//-------------------------------------------------------------------------
	#region Serialized Variables
	[SerializeField]
	protected exAtlas atlas_ = null;

	/// <summary>
	/// Any value outside 0..elements.Length-1, such as the default -1, means no atlas element;
	/// useAtlas then sends UpdateMesh to trimUV.
	/// </summary>
	[SerializeField]
	protected int index_ = -1;

	[SerializeField]
	protected float width_ = 100.0f;

	[SerializeField]
	protected float height_ = 100.0f;

	[SerializeField]
	protected Color color_ = Color.white;

	[SerializeField]
	protected bool useTextureOffset_ = false;

	[SerializeField]
	protected bool divideUD_ = false;

	[SerializeField]
	protected bool divideLR_ = false;

	/// <summary>
	/// Its setter raises no update flag, because the name changes no mesh data here and is only
	/// read back through GetReadTextureName.
	/// </summary>
	[SerializeField]
	protected string textureName_ = null;

	/// <summary>
	/// Used by UpdateMesh whenever useAtlas is false; the default covers the whole texture.
	/// </summary>
	public Rect trimUV = new Rect(0, 0, 1, 1);
	#endregion // Serialized Variables

	// The texture whose tile the sprite shows now
	private string nowTextureName_ = null;
	//-------------------------------------------------------------------------
	#region Public Properties
	public exAtlas atlas {
		get { return atlas_; }
		set {
			atlas_ = value;
			updateFlags |= exPlane.UpdateFlags.Vertex | exPlane.UpdateFlags.UV;
		}
	}
	public int index {
		get { return index_; }
		set {
			index_ = value;
			updateFlags |= exPlane.UpdateFlags.Vertex | exPlane.UpdateFlags.UV;
		}
	}
	public bool useAtlas {
		// All four tests guard the elements[index_] read in UpdateMesh: a null atlas, null
		// elements or an out-of-range index each give false, and the UVs fall back to trimUV.
		get { return atlas_ != null && atlas_.elements != null && index_ >= 0 && index_ < atlas_.elements.Length; }
	}
	public bool useTextureOffset {
		get { return useTextureOffset_; }
		set {
			useTextureOffset_ = value;
			updateFlags |= exPlane.UpdateFlags.Vertex;
		}
	}
	public bool divideUD {
		get { return divideUD_; }
		set {
			divideUD_ = value;
			updateFlags |= exPlane.UpdateFlags.UV;
		}
	}
	public bool divideLR {
		get { return divideLR_; }
		set {
			divideLR_ = value;
			updateFlags |= exPlane.UpdateFlags.UV;
		}
	}
	public string textureName {
		get { return textureName_; }
		set { textureName_ = value; }
	}
	#endregion // Public Properties
	//-------------------------------------------------------------------------
	#region MeshFilter
	/// <summary>
	/// Places the grid point at the fractions (0 left / top, 1 right / bottom) of a width x height
	/// box about the anchor offsets and shears it as exSpriteMultiBorder does, so that TopLeft
	/// (offsets -width/2, -height/2) hangs right and down from the origin.
	/// </summary>
	public void CalculateVertex(out float px, out float py, float width, float height, float fracX, float fracY, float anchorOffsetX, float anchorOffsetY) {
		// Worked example with width and height 100, no shear and TopLeft offsets of -50: fraction
		// (0, 0) gives (0, 0) and fraction (1, 1) gives (100, -100), so the quad hangs right and
		// down from the origin.
		float x = (fracX - 0.5f) * width - anchorOffsetX;
		float y = (0.5f - fracY) * height + anchorOffsetY;
		px = x + y * shear_.x;
		py = y + x * shear_.y;
	}

	public virtual void UpdateMesh(Mesh _mesh) {
		if((updateFlags & exPlane.UpdateFlags.Vertex) != 0) {
			// scale_ and ppfScale_ both multiply the serialized size, so a 100-wide sprite at
			// scale 2 spans 200 units.
			float width = width_ * scale_.x * ppfScale_.x;
			float height = height_ * scale_.y * ppfScale_.y;
			// Anchors run TopLeft..BotRight row by row, so column and row give the offsets.
			float anchorOffsetX = ((int)anchor_ % 3 - 1) * width * 0.5f - offset_.x;
			// Center has index 4, which gives zero offsets; BotRight has index 8, which gives
			// +width/2 and +height/2. Because CalculateVertex subtracts the x offset and adds the
			// y offset, offset_ moves the quad by +offset_.x and +offset_.y.
			float anchorOffsetY = ((int)anchor_ / 3 - 1) * height * 0.5f + offset_.y;
			Vector3[] vertices = new Vector3[4];
			float px, py;
			for(int i = 0; i < 4; ++i) {
				// i % 2 picks the column and i / 2 the row, so the vertices come out as 0
				// top-left, 1 top-right, 2 bottom-left and 3 bottom-right.
				CalculateVertex(out px, out py, width, height, i % 2, i / 2, anchorOffsetX, anchorOffsetY);
				vertices[i] = new Vector3(px, py, 0.0f);
			}
			_mesh.vertices = vertices;
			_mesh.bounds = GetMeshBounds(anchorOffsetX, anchorOffsetY, width, height);
			UpdateBoundRect(anchorOffsetX, anchorOffsetY, width, height);
			if(collisionHelper) {
				collisionHelper.UpdateCollider();
			}
		}
		if((updateFlags & exPlane.UpdateFlags.UV) != 0) {
			Rect uv = useAtlas ? atlas_.elements[index_].coords : trimUV;
			// UV y grows upward, so the top-row vertices 0 and 1 take yMax. The triangles 0,1,2
			// and 2,1,3 below split the quad along the shared edge from 1 to 2.
			_mesh.uv = new Vector2[] {
				new Vector2(uv.xMin, uv.yMax), new Vector2(uv.xMax, uv.yMax),
				new Vector2(uv.xMin, uv.yMin), new Vector2(uv.xMax, uv.yMin) };
		}
		if((updateFlags & exPlane.UpdateFlags.Color) != 0) {
			_mesh.colors = new Color[] { color_, color_, color_, color_ };
		}
		if((updateFlags & exPlane.UpdateFlags.Index) != 0) {
			_mesh.triangles = new int[] { 0, 1, 2, 2, 1, 3 };
		}
		// Every flag is cleared, including ones this method did not act on, so any further change
		// must raise its flag again.
		updateFlags = exPlane.UpdateFlags.None;
	}

	public void ForceUpdateMesh(Mesh _mesh) {
		if(_mesh == null) {
			return;
		}
		// Clearing first and then raising every flag makes UpdateMesh write all four parts, so
		// nothing from a previous layout, such as a tile's extra vertices, survives.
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
		// With no shared mesh the pending flags stay set, so the first mesh that exists later
		// receives them all.
		if(meshFilter && meshFilter_.sharedMesh != null) {
			UpdateMesh(meshFilter_.sharedMesh);
		}
	}

	/// <summary>
	/// This hides the base Awake and calls it first. A mesh is made only when there is an atlas or
	/// a textured material; otherwise Commit does nothing until _SetTile creates one.
	/// </summary>
	protected new void Awake() {
		base.Awake();
		Material material = GetComponent<Renderer>().sharedMaterial;
		if(atlas_ != null || (material != null && material.mainTexture != null)) {
			if(meshFilter) {
				meshFilter_.mesh = new Mesh();
				// DontSave keeps this runtime-made mesh out of saved scenes and assets.
				meshFilter_.sharedMesh.hideFlags = HideFlags.DontSave;
				ForceUpdateMesh(meshFilter_.sharedMesh);
			}
		}
	}
	#endregion // ex2DBase
	//-------------------------------------------------------------------------
	#region IDynamicSprite
	public string GetReadTextureName() {
		return textureName_;
	}
	public string GetNowTextureName() {
		return nowTextureName_;
	}
	public void SetNowTextureName(string name) {
		nowTextureName_ = name;
	}

	public void OnLoadCompletePackTexture(TexturePack.TileTexture tileTexture, Texture packTexture) {
		// The material is fetched from MaterialManager for the sprite's current shader on the
		// whole pack texture, and the UVs come from the tile itself.
		_SetTile(tileTexture, tileTexture.uvs, MaterialManager.I.GetMaterial(_GetShader(), packTexture));
	}

	public void OnBlitComplete(TexturePack.TileTexture tileTexture, Vector2[] uvs, DynamicAtlas.DynamicAtlas atlas) {
		// Here the caller supplies the UVs, and the material is the atlas's own material for the
		// sprite's current shader.
		_SetTile(tileTexture, uvs, atlas.GetMaterial(_GetShader()));
	}

	private Shader _GetShader() {
		Material material = GetComponent<Renderer>().sharedMaterial;
		// Reusing the current material's shader lets a custom-shader sprite keep that shader
		// across tile swaps; a sprite with no material gets the manager's default.
		return material != null ? material.shader : MaterialManager.I.DefaultShader;
	}

	// The tile's own vertices and triangles become the mesh; a managed material held before is released.
	private void _SetTile(TexturePack.TileTexture tileTexture, Vector2[] uvs, Material material) {
		if(meshFilter && meshFilter_.sharedMesh == null) {
			meshFilter_.mesh = new Mesh();
			meshFilter_.sharedMesh.hideFlags = HideFlags.DontSave;
		}
		Mesh mesh = meshFilter_.sharedMesh;
		mesh.Clear();
		Vector3[] vertices = new Vector3[tileTexture.vertices.Length];
		Color[] colors = new Color[vertices.Length];
		for(int i = 0; i < vertices.Length; ++i) {
			vertices[i] = tileTexture.vertices[i];
			// Each vertex takes the sprite's single color_, just as the quad path does.
			colors[i] = color_;
		}
		mesh.vertices = vertices;
		mesh.uv = uvs;
		mesh.colors = colors;
		mesh.triangles = tileTexture.triangles;
		// Clearing the flags here stops a later Commit from overwriting the tile geometry with the
		// four-vertex quad until some setter flags it again.
		updateFlags = exPlane.UpdateFlags.None;

		Renderer renderer = GetComponent<Renderer>();
		// The old material is read before the swap and handed back only if MaterialManager manages
		// it, so a material assigned from outside, such as the one Scene.Add builds, is left
		// alone.
		Material old = renderer.sharedMaterial;
		renderer.sharedMaterial = material;
		if(MaterialManager.I.IsManaged(old)) {
			MaterialManager.I.ReleaseMaterial(old);
		}
	}
	#endregion // IDynamicSprite
}
