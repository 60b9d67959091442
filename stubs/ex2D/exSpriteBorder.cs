// Replaces the ex2D plug-in's exSpriteBorder, written from its callers in src/: one 9-slice border
// as a 4x4 grid of 16 vertices stored row by row, top row first, as one half of exSpriteMultiBorder.
using UnityEngine;

[RequireComponent(typeof(MeshFilter)), RequireComponent(typeof(MeshRenderer))]
public class exSpriteBorder : exSpriteBase {
	[SerializeField]
	protected exGUIBorder guiBorder_ = null;
	[SerializeField]
	protected exAtlas atlas_ = null;
	[SerializeField]
	protected int index_ = -1;
	[SerializeField]
	protected float width_ = 100.0f;
	[SerializeField]
	protected float height_ = 100.0f;
	[SerializeField]
	protected Color color_ = Color.white;

	public bool useAtlas {
		get { return atlas_ != null && atlas_.elements != null && index_ >= 0 && index_ < atlas_.elements.Length; }
	}

	public void SetBorder(exGUIBorder _border, exAtlas _atlas, int _index) {
		guiBorder_ = _border;
		atlas_ = _atlas;
		index_ = _index;
		if(atlas_) {
			GetComponent<Renderer>().sharedMaterial = atlas_.material;
		}
		updateFlags |= UpdateFlags.Vertex | UpdateFlags.UV;
	}

	public void UpdateMesh(Mesh _mesh) {
		if(guiBorder_ == null) {
			updateFlags = UpdateFlags.None;
			return;
		}
		RectOffset border = guiBorder_.border;
		if((updateFlags & UpdateFlags.Vertex) != 0) {
			float hw = width_ * scale_.x * 0.5f;
			float hh = height_ * scale_.y * 0.5f;
			// Anchor offsets as exSpriteMultiBorder takes them: TopLeft hangs right and down from the origin.
			float x = ((int)anchor_ % 3 - 1) * hw - offset_.x;
			float y = ((int)anchor_ / 3 - 1) * hh + offset_.y;
			float[] cols = { -hw - x, -hw - x + border.left * scale_.x, hw - x - border.right * scale_.x, hw - x };
			float[] rows = { hh + y, hh + y - border.top * scale_.y, -hh + y + border.bottom * scale_.y, -hh + y };
			Vector3[] vertices = new Vector3[16];
			for(int i = 0; i < 16; ++i) {
				float px = cols[i % 4];
				float py = rows[i / 4];
				vertices[i] = new Vector3(px + py * shear_.x, py + px * shear_.y, 0.0f);
			}
			_mesh.vertices = vertices;
			_mesh.bounds = GetMeshBounds(x, y, hw * 2, hh * 2);
			UpdateBoundRect(x, y, hw * 2, hh * 2);
			if(collisionHelper) {
				collisionHelper.UpdateCollider();
			}
		}
		if((updateFlags & UpdateFlags.UV) != 0) {
			Rect coords = new Rect(0, 0, 1, 1);
			Texture tex = GetComponent<Renderer>().sharedMaterial.mainTexture;
			if(useAtlas) {
				coords = atlas_.elements[index_].coords;
				tex = atlas_.texture;
			}
			float[] us = { coords.xMin, coords.xMin + (float)border.left / tex.width, coords.xMax - (float)border.right / tex.width, coords.xMax };
			float[] vs = { coords.yMax, coords.yMax - (float)border.top / tex.height, coords.yMin + (float)border.bottom / tex.height, coords.yMin };
			Vector2[] uvs = new Vector2[16];
			for(int i = 0; i < 16; ++i) {
				uvs[i] = new Vector2(us[i % 4], vs[i / 4]);
			}
			_mesh.uv = uvs;
		}
		if((updateFlags & UpdateFlags.Color) != 0) {
			Color[] colors = new Color[16];
			for(int i = 0; i < 16; ++i) {
				colors[i] = color_;
			}
			_mesh.colors = colors;
		}
		if((updateFlags & UpdateFlags.Index) != 0) {
			int[] indices = new int[54];
			for(int cell = 0; cell < 9; ++cell) {
				int xx = cell / 3 * 4 + cell % 3;
				int[] quad = { xx, xx + 1, xx + 4, xx + 4, xx + 1, xx + 5 };
				quad.CopyTo(indices, cell * 6);
			}
			_mesh.triangles = indices;
		}
		updateFlags = UpdateFlags.None;
	}

	public void ForceUpdateMesh(Mesh _mesh) {
		if(_mesh == null) {
			return;
		}
		_mesh.Clear();
		updateFlags = UpdateFlags.Vertex | UpdateFlags.UV | UpdateFlags.Color | UpdateFlags.Index;
		UpdateMesh(_mesh);
	}

	public override void Commit() {
		if(updateFlags != UpdateFlags.None && meshFilter && meshFilter_.sharedMesh != null) {
			UpdateMesh(meshFilter_.sharedMesh);
		}
	}

	protected new void Awake() {
		base.Awake();
		if(guiBorder_ != null && meshFilter) {
			meshFilter_.mesh = new Mesh();
			meshFilter_.sharedMesh.hideFlags = HideFlags.DontSave;
			ForceUpdateMesh(meshFilter_.sharedMesh);
		}
	}
}
