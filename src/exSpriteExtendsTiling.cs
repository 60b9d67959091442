/*
 * Stores two serialized integer tiling counts alongside an exSprite component that Unity requires
 * on the same GameObject.
 */
using UnityEngine;

[RequireComponent(typeof(exSprite))]
public class exSpriteExtendsTiling : MonoBehaviour {

    [SerializeField]
    public int TilingX;
    [SerializeField]
    public int TilingY;
	
}
