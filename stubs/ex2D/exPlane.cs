// Replaces the ex2D plug-in's exPlane, written from its callers in src/: an anchored plane whose
// mesh is rebuilt in Commit, every frame from LateUpdate, while update flags are raised.
using UnityEngine;

public class exPlane : MonoBehaviour {
	public enum Anchor {
		TopLeft, TopCenter, TopRight,
		MidLeft, MidCenter, MidRight,
		BotLeft, BotCenter, BotRight,
	}

	[System.Flags]
	public enum UpdateFlags {
		None = 0,
		Vertex = 1,
		UV = 2,
		Color = 4,
		Index = 8,
	}

	[SerializeField]
	protected Anchor anchor_ = Anchor.MidCenter;
	[SerializeField]
	protected Vector2 offset_ = Vector2.zero;

	public UpdateFlags updateFlags = UpdateFlags.None;
	public Rect boundRect;
	protected MeshFilter meshFilter_;

	public Anchor anchor {
		get { return anchor_; }
		set {
			anchor_ = value;
			updateFlags |= UpdateFlags.Vertex;
		}
	}

	public MeshFilter meshFilter {
		get {
			if(meshFilter_ == null) {
				meshFilter_ = GetComponent<MeshFilter>();
			}
			return meshFilter_;
		}
	}

	public exCollisionHelper collisionHelper {
		get { return GetComponent<exCollisionHelper>(); }
	}

	public virtual void Commit() {
	}

	// The anchor offset (x, y) puts the box's centre at (-x, y) from the origin.
	public Bounds GetMeshBounds(float _offsetX, float _offsetY, float _width, float _height) {
		return new Bounds(new Vector3(-_offsetX, _offsetY, 0.0f), new Vector3(_width, _height, 0.0f));
	}

	public void UpdateBoundRect(float _offsetX, float _offsetY, float _width, float _height) {
		boundRect = new Rect(-_offsetX - _width * 0.5f, _offsetY - _height * 0.5f, _width, _height);
	}

	public void UpdateColliderSize(float _length) {
		var col = GetComponent<Collider>() as MeshCollider;
		if(col && meshFilter) {
			col.sharedMesh = meshFilter_.sharedMesh;
		}
	}

	protected void Awake() {
		meshFilter_ = GetComponent<MeshFilter>();
	}

	protected void OnEnable() {
	}

	protected void OnDisable() {
	}

	void LateUpdate() {
		Commit();
	}
}
