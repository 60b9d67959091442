/*
 * Queues render contexts and, after the camera on this GameObject renders, copies their source
 * rects into atlas render textures with Graphics.DrawTexture. At most maxBlitTexturePerFrame rects
 * are drawn per frame across all contexts. A context that does not finish keeps its progress and
 * stays at the head of the queue, and its onFinished runs once, when its last rect is drawn.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


namespace DynamicAtlas
{
	public class DynamicAtlasRenderer : MonoBehaviour 
	{
		[SerializeField]
		public Material blitMaterial;
		[SerializeField]
		private int maxBlitTexturePerFrame = 32;

		private Queue<RenderContext> renderQueue;

		public void Enqueue(RenderContext context)
		{
			renderQueue.Enqueue(context);
		}

		private void Awake()
		{
			renderQueue = new Queue<RenderContext>();
		}
		
		void OnPostRender()
		{
			if ( renderQueue.Count > 0 ) 
			{
				this.Render();
			}
		}

		private void Render() 
		{
			var previous = RenderTexture.active;
			RenderTexture target = null;
			GL.PushMatrix();
			// Pixel projection from 0 to 1024 with y running down from the top, matching the dst
			// rects the atlas computes.
			GL.LoadProjectionMatrix(Matrix4x4.Ortho(0f, DynamicAtlas.AtlasSize, DynamicAtlas.AtlasSize, 0f, -1f, 100f));
			int blits = 0;
			while (blits < this.maxBlitTexturePerFrame && renderQueue.Count > 0) 
			{
				var context = renderQueue.Peek();
				// The active target changes only when dst differs from the previous context's.
				if (context.dst != target)
				{
					target = context.dst;
					RenderTexture.active = target;
					target.MarkRestoreExpected();
					if(Application.isEditor)
					{
						if(!target.IsCreated())
						{
							Debug.LogError("target.IsCreated() == false");
						}
					}
				}
				if (this._Render(context, ref blits)) 
				{
					renderQueue.Dequeue();
					this._OnRenderFinished(context);
				}
			}

			GL.PopMatrix();
			RenderTexture.active = previous;
		}

		private void _OnRenderFinished(RenderContext context)
		{
			var callback = context.onFinished;
			// Cleared before invoking, so the callback runs only once.
			context.onFinished = null; 
			if (callback != null) 
			{
				callback();
			}
		}

		private bool _Render(RenderContext context, ref int blits) 
		{
			var dstRects = context.dstRects;
			var srcRects = context.srcRects;
			var texture  = context.src;
			// Example: with a budget of 32, 20 already used, and a context of 30 rects with 5
			// done, min(12, 25) = 12 rects are drawn, 5 through 16. It returns false, and with the
			// budget spent the loop in Render ends.
			int size = Mathf.Min ( this.maxBlitTexturePerFrame - blits, srcRects.Length - context.blits);
			for (int i = context.blits, end = context.blits + size; i < end; ++i) 
			{
				Graphics.DrawTexture(dstRects[i], texture, srcRects[i], 0, 0, 0, 0, blitMaterial);

			}
			blits += size;
			context.blits += size;

			return context.blits == srcRects.Length;
		}

		public class RenderContext
		{
			public System.Action onFinished;
			public RenderTexture dst;
			public Texture2D src;
			public Rect[] srcRects;
			public Rect[] dstRects;
			public int blits;
		}

	}
}
