// Replaces the ex2D plug-in's exAtlas, exGUIBorder and exCollisionHelper, written from their callers in src/.
using UnityEngine;

public class exAtlas : ScriptableObject {
	[System.Serializable]
	public class Element {
		public int originalWidth;
		public int originalHeight;
		public Rect trimRect;
		public Rect coords;
	}

	public Element[] elements;
	public Texture2D texture;
	public Material material;
	public bool dynamic;
}

public class exGUIBorder : ScriptableObject {
	public RectOffset border = new RectOffset();
}

public class exCollisionHelper : MonoBehaviour {
	// The plane beside it hands its mesh to the MeshCollider.
	public void UpdateCollider() {
		GetComponent<exPlane>().UpdateColliderSize(0.0f);
	}
}
