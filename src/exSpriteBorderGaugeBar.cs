using UnityEngine;

/// <summary>
/// ex2D Sprite
/// Sprite Border 拉伸条，和exSpriteSection面积差不多，
/// 它的描边也可以伸缩,可以作为各种进度条用
/// 支持任意九宫格只要图片保证的规格符大小是统一的，
/// 可设部分描边部分拉伸。
/// 
/// 使用方法:
/// Add "exSpriteBorderGaugeBar.cs" to your exSprite or prite object.
/// </summary>
[RequireComponent(typeof(MeshFilter))]
[AddComponentMenu("ex2D Sprite/Sprite Border GaugeBar")]
[ExecuteInEditMode]
[RequireComponent(typeof (MeshRenderer))]
public class exSpriteBorderGaugeBar : exSpriteBorder
{
    /// <summary>
    ///是否垂直拉伸条    /// </summary>
    [SerializeField]
    bool isVertical;
    float barValue_ = 1f;
    /// <summary>
    /// 属性:为true时垂直拉伸条
    /// </summary>
    public bool IsVertical
    {
        get
        {
            return this.isVertical;
        }
        set
        {
            this.isVertical = value;
            // Orientation changes both positions and texture coordinates, so both are flagged.
            this.updateFlags |= exPlane.UpdateFlags.Vertex | exPlane.UpdateFlags.UV;
        }
    }
    /// <summary>
    /// 属性:拉伸条的拉伸百分比，
    /// 外部用
    /// </summary>
    public float barValue
    {
        get
        {
            return this.barValue_;
        }
        set
        {
            float tempValue = value;
            // The value is clamped to 0..1, so 1.5 becomes 1 and -0.2 becomes 0. An unchanged
            // value sets no flags and causes no rebuild.
            tempValue = Mathf.Min(Mathf.Max(tempValue, 0), 1);
            if (this.barValue_ != tempValue)
            {
                this.barValue_ = tempValue;
                this.updateFlags |= exPlane.UpdateFlags.Vertex | exPlane.UpdateFlags.UV;
            }
        }
    }
    /// <summary>
    /// 为了保证编辑器中对边界的预览，
    /// 游戏启动立即计算值，设定值达到预览的效果
    /// </summary>
    void Start()
    {
        // A full bar needs no change, so only a value below 1 rebuilds here.
        if (barValue_ < 1 && meshFilter
                && meshFilter_.sharedMesh != null)
            ReBuildMesh(meshFilter_.sharedMesh);
    }
    /// <summary>
    /// 边界拉伸的核心方法，
    /// </summary>
    /// <param name="_mesh">拉伸能量条已被绘制的网格</param>
    public void ReBuildMesh(Mesh _mesh)
    {
        // Fractions are taken from the mesh as it stands, so this must run on full-size geometry.
        // On a mesh that is already shrunk, they are measured against the shrunk extent.
        Vector3[] temV3 = _mesh.vertices;
        Vector2[] temV2 = _mesh.uv;
        float[] temf = new float[4];
        if (!isVertical)
        {
            // Vertices form a 4x4 grid, four per row (0-3 top, 12-15 bottom). temf holds each
            // column edge as a fraction of the full width, from the right edge (1) to the left
            // edge (0). For example, columns at x 0, 10, 90, 100 give temf 1, 0.9, 0.1, 0.
            float tem = temV3[3].x - temV3[0].x;
            temf[0] = (temV3[3].x - temV3[0].x) / tem;
            temf[1] = (temV3[2].x - temV3[0].x) / tem;
            temf[2] = (temV3[1].x - temV3[0].x) / tem;
            temf[3] = (temV3[0].x - temV3[0].x) / tem;
            // Only the column edges to the right of the fill point move onto it. u is interpolated
            // inside the crossed segment, so the border texture is cropped rather than squeezed.
            // With the numbers above, 0.95 puts the right edge at 95 and u halfway between the u
            // of columns 2 and 3.
            if (barValue_ >= temf[1])
            {               
                float temvalue = barValue_ * tem + temV3[0].x;
                temV3[3].x = temvalue;
                temV3[7].x = temvalue;
                temV3[11].x = temvalue;
                temV3[15].x = temvalue;
                float temuvva = (barValue_ - temf[1]) / (temf[0] - temf[1]);
                float temuvval = temV2[2].x + (temV2[3].x - temV2[2].x) * temuvva;
                temV2[3].x = temuvval;
                temV2[7].x = temuvval;
                temV2[11].x = temuvval;
                temV2[15].x = temuvval;
            }
            else if (barValue_ >= temf[2])
            {
                float temvalue = barValue_ * tem + temV3[0].x;
                temV3[2].x = temvalue;
                temV3[3].x = temvalue;
                temV3[6].x = temvalue;
                temV3[7].x = temvalue;
                temV3[10].x = temvalue;
                temV3[11].x = temvalue;
                temV3[14].x = temvalue;
                temV3[15].x = temvalue;
                float temuvva = (barValue_ - temf[2]) / (temf[1] - temf[2]);
                float temuvval = temV2[1].x + (temV2[2].x - temV2[1].x) * temuvva;
                temV2[2].x = temuvval;
                temV2[3].x = temuvval;
                temV2[6].x = temuvval;
                temV2[7].x = temuvval;
                temV2[10].x = temuvval;
                temV2[11].x = temuvval;
                temV2[14].x = temuvval;
                temV2[15].x = temuvval;
            }
            else if (barValue_ >= temf[3])
            {
                // At 0, every column edge except the left one collapses onto the left edge,
                // leaving zero width.
                float temvalue = barValue_ * tem + temV3[0].x;
                temV3[1].x = temvalue;
                temV3[2].x = temvalue;
                temV3[3].x = temvalue;
                temV3[5].x = temvalue;
                temV3[6].x = temvalue;
                temV3[7].x = temvalue;
                temV3[9].x = temvalue;
                temV3[10].x = temvalue;
                temV3[11].x = temvalue;
                temV3[13].x = temvalue;
                temV3[14].x = temvalue;
                temV3[15].x = temvalue;
                float temuvva = (barValue_ - temf[3]) / (temf[2] - temf[3]);
                float temuvval = temV2[0].x + (temV2[1].x - temV2[0].x) * temuvva;
                temV2[1].x = temuvval;
                temV2[2].x = temuvval;
                temV2[3].x = temuvval;
                temV2[5].x = temuvval;
                temV2[6].x = temuvval;
                temV2[7].x = temuvval;
                temV2[9].x = temuvval;
                temV2[10].x = temuvval;
                temV2[11].x = temuvval;
                temV2[13].x = temuvval;
                temV2[14].x = temuvval;
                temV2[15].x = temuvval;
            }
        }
        else
        {
            // Vertical mode measures from the bottom row (12-15) up to the top row (0-3), so the
            // bar shrinks toward the bottom.
            float tem = temV3[0].y - temV3[12].y;
            temf[0] = (temV3[0].y - temV3[12].y) / tem;
            temf[1] = (temV3[4].y - temV3[12].y) / tem;
            temf[2] = (temV3[8].y - temV3[12].y) / tem;
            temf[3] = (temV3[12].y - temV3[12].y) / tem;
            // Row 4's fraction marks where the top border begins. Above it, only the top row
            // moves, and v is cropped between rows 4 and 0.
            if (barValue_ >= temf[1])
            {
                float temvalue = barValue_ * tem + temV3[12].y;
                temV3[0].y = temvalue;
                temV3[1].y = temvalue;
                temV3[2].y = temvalue;
                temV3[3].y = temvalue;
                float temuvva = (barValue_ - temf[1]) / (temf[0] - temf[1]);
                float temuvval = temV2[4].y + (temV2[0].y - temV2[4].y) * temuvva;
                temV2[0].y = temuvval;
                temV2[1].y = temuvval;
                temV2[2].y = temuvval;
                temV2[3].y = temuvval;
            }
            else if (barValue_ >= temf[2])
            {
                float temvalue = barValue_ * tem + temV3[12].y;
                temV3[0].y = temvalue;
                temV3[4].y = temvalue;
                temV3[1].y = temvalue;
                temV3[5].y = temvalue;
                temV3[2].y = temvalue;
                temV3[6].y = temvalue;
                temV3[3].y = temvalue;
                temV3[7].y = temvalue;
                float temuvva = (barValue_ - temf[2]) / (temf[1] - temf[2]);
                float temuvval = temV2[8].y + (temV2[4].y - temV2[8].y) * temuvva;
                temV2[0].y = temuvval;
                temV2[4].y = temuvval;
                temV2[1].y = temuvval;
                temV2[5].y = temuvval;
                temV2[2].y = temuvval;
                temV2[6].y = temuvval;
                temV2[3].y = temuvval;
                temV2[7].y = temuvval;
            }
            else if (barValue_ >= temf[3])
            {
                float temvalue = barValue_ * tem + temV3[12].y;
                temV3[0].y = temvalue;
                temV3[4].y = temvalue;
                temV3[8].y = temvalue;
                temV3[1].y = temvalue;
                temV3[5].y = temvalue;
                temV3[9].y = temvalue;
                temV3[2].y = temvalue;
                temV3[6].y = temvalue;
                temV3[10].y = temvalue;
                temV3[3].y = temvalue;
                temV3[7].y = temvalue;
                temV3[11].y = temvalue;
                float temuvva = (barValue_ - temf[3]) / (temf[2] - temf[3]);
                float temuvval = temV2[12].y + (temV2[8].y - temV2[12].y) * temuvva;
                temV2[0].y = temuvval;
                temV2[4].y = temuvval;
                temV2[8].y = temuvval;
                temV2[1].y = temuvval;
                temV2[5].y = temuvval;
                temV2[9].y = temuvval;
                temV2[2].y = temuvval;
                temV2[6].y = temuvval;
                temV2[10].y = temuvval;
                temV2[3].y = temuvval;
                temV2[7].y = temuvval;
                temV2[11].y = temuvval;
            }
        }
        _mesh.vertices = temV3;
        _mesh.uv = temV2;
    }
    /// <summary>
    /// Execute all lazy update commands.
    /// Call the function allow you update to date Mesh information to exMesh immediately.
    /// 这个函数在不论是否有刷新都会每桢执行 一次，
    /// 在这个函数中做了能量条的判定
    /// </summary>
    public override void Commit()
    {
        // Flags are read before base.Commit, so the test sees what was pending when Commit began.
        // The shrink is then applied to the geometry that base.Commit just produced.
        exPlane.UpdateFlags old = this.updateFlags;
        base.Commit();
        if ((old & (exPlane.UpdateFlags.Vertex | exPlane.UpdateFlags.UV)) != 0 && meshFilter && meshFilter_.sharedMesh != null)
            ReBuildMesh(meshFilter_.sharedMesh);
    }
}
