/*
 * Describes one rectangle of an atlas by position, width and height. It starts marked free and
 * carries two circular list nodes that point back to it.
 */
using UnityEngine;

namespace DynamicAtlas
{
	public class RuntimeTile
	{
		public CircularLinkedListNode<RuntimeTile>	freeNode;
		public CircularLinkedListNode<RuntimeTile>	node;
		public Vector2Int							position;
		public int									width;
		public int									height;
		public bool									free;

		public RuntimeTile()
		{
			freeNode = new CircularLinkedListNode<RuntimeTile>(this);
			node = new CircularLinkedListNode<RuntimeTile>(this);
			free = true;
		}
	}
}
