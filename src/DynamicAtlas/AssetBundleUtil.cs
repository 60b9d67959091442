/*
 * Builds asset names by wrapping a name in a prefix and the "_DL" suffix. Textures get "DAT_" and
 * data gets "DAA_", so "icon" becomes "DAT_icon_DL" or "DAA_icon_DL".
 */
using System.Text;

namespace DynamicAtlas
{
	public static class AssetBundleUtil
	{
		public static readonly string FORMAT_TEXTURE_PREFIX = "DAT_";
		public static readonly string FORMAT_DATA_PREFIX = "DAA_";
		public static readonly string FORMAT_SUFFIX = "_DL";
			
			public static string ToTextureFormat(string name)
			{
				return new StringBuilder().Append(FORMAT_TEXTURE_PREFIX).Append(name).Append(FORMAT_SUFFIX).ToString();
			}

			public static string ToDataFormat(string name)
			{
				return new StringBuilder().Append(FORMAT_DATA_PREFIX).Append(name).Append(FORMAT_SUFFIX).ToString();
			}
	}
}
