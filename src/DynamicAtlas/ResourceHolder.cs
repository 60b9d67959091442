using UnityEngine;

namespace DynamicAtlas
{
	/// <summary>The object that the game's asset loader hands back for a request</summary>
	public class ResourceHolder
	{
		public Object Resource { get; private set; }

		public ResourceHolder(Object resource)
		{
			Resource = resource;
		}
	}
}
