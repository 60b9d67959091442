// Replaces the ex2D plug-in's exSpriteBase, written from its callers in src/: scale, shear and the
// pixel scale that every sprite multiplies its sizes by.
using UnityEngine;

public class exSpriteBase : exPlane {
	[SerializeField]
	protected Vector2 scale_ = Vector2.one;
	[SerializeField]
	protected Vector2 shear_ = Vector2.zero;
	protected Vector2 ppfScale_ = Vector2.one;
}
