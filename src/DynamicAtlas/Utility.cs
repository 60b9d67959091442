/*
 * Static helpers: an editor-only assertion and a trailing-zero bit count.
 */
using System;
using System.Diagnostics;
using UnityEngine;

namespace DynamicAtlas
{
	public class Utility : MonoBehaviour
	{
		/// <summary>
		/// Calls compile away unless UNITY_EDITOR is defined, so a false condition throws only in
		/// editor builds.
		/// </summary>
		[Conditional("UNITY_EDITOR")]
		public static void Assert(bool e)
		{
			if (!e)
			{
				throw new Exception();
			}
		}

		/// <summary>Number of trailing zero bits</summary>
		public static int Ntz(uint x)
		{
			// A zero input returns 32.
			return System.Numerics.BitOperations.TrailingZeroCount(x);
		}
	}

}
