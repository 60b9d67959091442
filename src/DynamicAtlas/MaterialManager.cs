/*
 * Shares one Material among all callers asking for the same shader and texture pair, counting
 * references and destroying the material when the count reaches zero. Shaders are first normalized
 * through a table built in Awake that sends both custom shaders to the default one, so all three
 * share materials per texture. Each holder is indexed by its parameters for GetMaterial and by its
 * material for ReleaseMaterial.
 */
using UnityEngine;
using System.Collections.Generic;
/*
 * マテリアル管理
 */
namespace DynamicAtlas
{
	public class MaterialManager : MonoBehaviour
	{
		public Shader DefaultShader;
		public Shader Custom1Shader;
		public Shader Custom2Shader;
		private class MaterialParam 
		{
			public Shader shader;
			public Texture texture;

			public override bool Equals(object obj)
			{
				if ((obj == null) || !(obj is MaterialParam))
				{
					return	false;
				}
				MaterialParam other = (MaterialParam)obj;
				return	(other.texture == this.texture) && (other.shader == this.shader);
			}
			public override int GetHashCode()
			{
				// Puts the shader hash in the high bits and the top 16 bits of the texture hash in
				// the low bits. Equals compares both fields, so equal pairs hash alike.
				return	this.shader.GetHashCode() << 16 | (int)((uint)this.texture.GetHashCode() >> 16);
			}
		}

		private class MaterialHolder
		{
			public MaterialParam	param;
			public Material material;
			public int refCnt;
		}

		// !1 キーはシェーダーとテクスチャ
		// !3 値は生成されたマテリアル
		private	Dictionary<MaterialParam, MaterialHolder>	paramToHolder = new Dictionary<MaterialParam, MaterialHolder>();
		private	Dictionary<Material, MaterialHolder>		materialToHolder = new Dictionary<Material, MaterialHolder>();

		// シェーダー正規化マッピングテーブル
		private	Dictionary<Shader, Shader>					normalizeMapping = new Dictionary<Shader, Shader>();

		// シングルトン
		public static	MaterialManager	I = null;

		public void	Awake()
		{
			I = this;
			// Dictionary.Add throws if any two shader fields hold the same shader or any of them
			// is null.
			normalizeMapping.Add(DefaultShader, DefaultShader);
			normalizeMapping.Add(Custom1Shader, DefaultShader);
			normalizeMapping.Add(Custom2Shader, DefaultShader);
		}

		public	IEnumerable<Material>	GetAllMaterial()
		{
			return materialToHolder.Keys;
		}

		// 正規化
		private Shader _NormalizeShader(Shader shader)
		{
			// Shaders not found in the table pass through unchanged.
			Shader	outShader = DefaultShader;
			if (normalizeMapping.TryGetValue(shader, out outShader))
			{
				shader = outShader;
			}
			return	shader;
		}

		// マテリアル取得
		public Material	GetMaterial(Shader shader_, Texture texture_)
		{
			shader_ = this._NormalizeShader(shader_);

			MaterialParam param = new MaterialParam();
			param.shader = shader_;
			param.texture = texture_;
			
			// パラメータからマテリアルを参照
			MaterialHolder holder = null;
			if (!paramToHolder.TryGetValue(param, out holder))
			{
				holder = new MaterialHolder();
				holder.param = param;
				holder.material = this._CreateMaterial(param);
				// Starts at zero because the increment below counts this first caller.
				holder.refCnt = 0;
				paramToHolder.Add(param, holder);
				materialToHolder.Add(holder.material, holder);
			}

			// 参照カウントをプラス
			holder.refCnt++;
			return	holder.material;
		}

		// マテリアル管理をしているかどうか
		public bool IsManaged(Material material)
		{
			return (material != null) && materialToHolder.ContainsKey(material);
		}

		// マテリアル開放
		public void	ReleaseMaterial(Material material)
		{
			if (material == null)
			{
				return;
			}
			MaterialHolder holder;
			if (materialToHolder.TryGetValue(material, out holder))
			{
				// Materials this manager does not hold are ignored.
				if ((--holder.refCnt) <= 0)
				{
					_ReleaseMaterial(holder);
					return;
				}
			}
		}

		//
		// マテリアルの破棄
		//
		private void	_ReleaseMaterial(MaterialHolder holder)
		{
			Material mat = holder.material;
			paramToHolder.Remove(holder.param);
			materialToHolder.Remove(holder.material);
			holder.material = null;
			DestroyImmediate(mat);
		}

		//
		// マテリアルの生成
		//
		private Material	_CreateMaterial(MaterialParam param)
		{
			Material mat = new Material(param.shader);
			// Keeps the material out of Resources.UnloadUnusedAssets and out of saving, since its
			// lifetime follows refCnt.
			mat.hideFlags |= HideFlags.DontUnloadUnusedAsset | HideFlags.DontSave;

			_SetMainTexture(mat, param.shader, param.texture);
			return	mat;
		}

		//
		// MainTexture設定
		//
		private void _SetMainTexture(Material material, Shader shader, Texture texture)
		{
			// These two shaders receive the texture in _AlphaTex instead of the main texture slot.
			switch (shader.name)
			{
			case "Nyanko/SimpleColor":
			case "ex2D/Alpha Blended Simple Color":
				material.SetTexture("_AlphaTex",  texture);
				break;
			default:
				material.mainTexture = texture;
				break;
			}
		}

	}
}
