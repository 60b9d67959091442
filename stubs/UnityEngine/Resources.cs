// Stand-in for the Unity engine (not Unity itself): Resources.Load reads the folder Resources/
// beside the program. path.json is a ScriptableObject of the class that its "type" names, path.png
// a Texture2D sized from the PNG header. Each path gives one object.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
	public class ResourceRequest
	{
	}

	public static class Resources
	{
		private static readonly Dictionary<string, Object> loaded = new Dictionary<string, Object>();
		private static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };

		public static Object Load(string path) { return Load(path, typeof(Object)); }

		public static Object Load(string path, System.Type systemTypeInstance)
		{
			Object obj;
			if (!loaded.TryGetValue(path, out obj))
			{
				obj = _Read(Path.Combine(System.AppContext.BaseDirectory, "Resources", path));
				if (obj == null) { return null; }
				obj.name = Path.GetFileName(path);
				loaded.Add(path, obj);
			}
			return systemTypeInstance.IsInstanceOfType(obj) ? obj : null;
		}

		private static Object _Read(string file)
		{
			if (File.Exists(file + ".json"))
			{
				string json = File.ReadAllText(file + ".json");
				string typeName = JsonDocument.Parse(json).RootElement.GetProperty("type").GetString();
				var type = System.AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(typeName)).First(t => t != null);
				var so = (ScriptableObject)JsonSerializer.Deserialize(json, type, options);
				so.Enable();
				return so;
			}
			if (File.Exists(file + ".png"))
			{
				byte[] header = new byte[24];
				using (var stream = File.OpenRead(file + ".png")) { stream.ReadExactly(header, 0, 24); }
				return new Texture2D(_BigEndian(header, 16), _BigEndian(header, 20));
			}
			return null;
		}

		private static int _BigEndian(byte[] b, int at)
		{
			return b[at] << 24 | b[at + 1] << 16 | b[at + 2] << 8 | b[at + 3];
		}

		public static void UnloadUnusedAssets() { }
	}
}
