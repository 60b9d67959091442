/*
 * Node of a circular doubly linked list in which a head node acts as sentinel: Next pointing to
 * itself means the list is empty, and First is the first element. AddAfter splices a node in after
 * this one, and Remove unlinks this node but leaves its own links unchanged.
 */
using System;

namespace DynamicAtlas
{
	public class CircularLinkedListNode<Type>
	{
		public Type Value;
		public CircularLinkedListNode<Type> Next;
		public CircularLinkedListNode<Type> Prev;

		public CircularLinkedListNode() 
		{
			Value = default(Type);
			Clear();
		}

		public CircularLinkedListNode( Type value ) 
		{
			Value = value;
			Clear();
		}

		public CircularLinkedListNode<Type> First
		{
			get { return Next; }
		}

		public bool Empty
		{
			get { return Next == this; }
		}

		public void AddAfter( CircularLinkedListNode<Type> node )
		{
			var tmpNode = this.Next;
			this.Next    = node;
			node.Prev      = this;
			node.Next      = tmpNode;
			tmpNode.Prev = node;
		}

		public void Remove()
		{
			var next = this.Next;
			var prev = this.Prev;
			next.Prev = prev;
			prev.Next    = next;
		}

		public void Clear()
		{
			Next = Prev = this;
		}
	}
}
