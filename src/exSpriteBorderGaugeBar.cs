/*
 * Shortens a nine-slice border sprite's mesh so that only a fraction of it is drawn along one
 * axis. The fraction is barValue, clamped to 0..1. Setting barValue or IsVertical raises the
 * Vertex and UV update flags. Commit records those flags before the base commit runs, then calls
 * ReBuildMesh on the shared mesh. ReBuildMesh moves the far edge of the 4x4 vertex grid back to
 * the fill point and cuts the texture coordinates there, so the edge border is trimmed rather than
 * squashed.
 */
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
    /// <summary>
    /// Fill fraction in 0..1; 1 draws the whole bar. Unity does not serialize this private field,
    /// so it starts at 1 whenever the component is loaded.
    /// </summary>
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
            // Flags are raised even when the value is unchanged, so the next Commit rebuilds the
            // mesh in either case.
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
            // Clamps to 0..1, for example -0.2 becomes 0 and 1.5 becomes 1.
            float clampedValue = Mathf.Min(Mathf.Max(value, 0), 1);
            // Flags are raised only on a real change, so setting the same value every frame causes
            // no rebuild.
            if (this.barValue_ != clampedValue)
            {
                this.barValue_ = clampedValue;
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
        // At barValue_ 1 the rebuild would leave the mesh unchanged, since the first branch puts
        // the end on the far edge with UV fraction 1. So it only runs for a partial bar.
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
        // Expects a mesh of 16 vertices laid out as the 4x4 grid. The fractions are measured from
        // the mesh's current positions, so the mesh must be at full length when this runs.
        Vector3[] vertices = _mesh.vertices;
        Vector2[] uvs = _mesh.uv;
        float[] fractions = new float[4];
        if (!isVertical)
        {
            // Vertices form a 4x4 grid, four per row (0-3 top, 12-15 bottom). fractions holds each
            // column edge as a fraction of the full width, from the right edge (1) to the left
            // edge (0). For example, columns at x 0, 10, 90, 100 give fractions 1, 0.9, 0.1, 0.
            float length = vertices[3].x - vertices[0].x;
            fractions[0] = (vertices[3].x - vertices[0].x) / length;
            fractions[1] = (vertices[2].x - vertices[0].x) / length;
            fractions[2] = (vertices[1].x - vertices[0].x) / length;
            fractions[3] = (vertices[0].x - vertices[0].x) / length;
            // Picks the column span the fill point falls in and moves every column to its right
            // onto it. With columns at 0, 10, 90, 100 and barValue_ 0.95, the first branch moves
            // only the right column to x 95.
            if (barValue_ >= fractions[1])
            {               
                float barEnd = barValue_ * length + vertices[0].x;
                vertices[3].x = barEnd;
                vertices[7].x = barEnd;
                vertices[11].x = barEnd;
                vertices[15].x = barEnd;
                // With barValue_ 0.95, this gives (0.95 - 0.9) / (1 - 0.9) = 0.5, so the new right
                // edge samples halfway across the right border's texture.
                float segmentFraction = (barValue_ - fractions[1]) / (fractions[0] - fractions[1]);
                float barEndUv = uvs[2].x + (uvs[3].x - uvs[2].x) * segmentFraction;
                uvs[3].x = barEndUv;
                uvs[7].x = barEndUv;
                uvs[11].x = barEndUv;
                uvs[15].x = barEndUv;
            }
            else if (barValue_ >= fractions[2])
            {
                // With barValue_ 0.5 and the same columns, the fill point falls in the middle
                // span, so columns 2 and 3 both move to x 50.
                float barEnd = barValue_ * length + vertices[0].x;
                vertices[2].x = barEnd;
                vertices[3].x = barEnd;
                vertices[6].x = barEnd;
                vertices[7].x = barEnd;
                vertices[10].x = barEnd;
                vertices[11].x = barEnd;
                vertices[14].x = barEnd;
                vertices[15].x = barEnd;
                // For 0.5 this is (0.5 - 0.1) / (0.9 - 0.1) = 0.5, halfway between the UVs of
                // columns 1 and 2.
                float segmentFraction = (barValue_ - fractions[2]) / (fractions[1] - fractions[2]);
                float barEndUv = uvs[1].x + (uvs[2].x - uvs[1].x) * segmentFraction;
                uvs[2].x = barEndUv;
                uvs[3].x = barEndUv;
                uvs[6].x = barEndUv;
                uvs[7].x = barEndUv;
                uvs[10].x = barEndUv;
                uvs[11].x = barEndUv;
                uvs[14].x = barEndUv;
                uvs[15].x = barEndUv;
            }
            else if (barValue_ >= fractions[3])
            {
                // Covers the left border span, down to barValue_ 0. At 0, columns 1 to 3 collapse
                // onto the left edge with UV uvs[0].x, leaving zero width.
                float barEnd = barValue_ * length + vertices[0].x;
                vertices[1].x = barEnd;
                vertices[2].x = barEnd;
                vertices[3].x = barEnd;
                vertices[5].x = barEnd;
                vertices[6].x = barEnd;
                vertices[7].x = barEnd;
                vertices[9].x = barEnd;
                vertices[10].x = barEnd;
                vertices[11].x = barEnd;
                vertices[13].x = barEnd;
                vertices[14].x = barEnd;
                vertices[15].x = barEnd;
                float segmentFraction = (barValue_ - fractions[3]) / (fractions[2] - fractions[3]);
                float barEndUv = uvs[0].x + (uvs[1].x - uvs[0].x) * segmentFraction;
                uvs[1].x = barEndUv;
                uvs[2].x = barEndUv;
                uvs[3].x = barEndUv;
                uvs[5].x = barEndUv;
                uvs[6].x = barEndUv;
                uvs[7].x = barEndUv;
                uvs[9].x = barEndUv;
                uvs[10].x = barEndUv;
                uvs[11].x = barEndUv;
                uvs[13].x = barEndUv;
                uvs[14].x = barEndUv;
                uvs[15].x = barEndUv;
            }
        }
        else
        {
            // Vertical bars fill upward from the bottom row (12 to 15). The length runs from the
            // bottom row to the top row, and the fractions are row heights above the bottom, from
            // 1 for the top row to 0 for the bottom row.
            float length = vertices[0].y - vertices[12].y;
            fractions[0] = (vertices[0].y - vertices[12].y) / length;
            fractions[1] = (vertices[4].y - vertices[12].y) / length;
            fractions[2] = (vertices[8].y - vertices[12].y) / length;
            fractions[3] = (vertices[12].y - vertices[12].y) / length;
            // Each branch lowers the top row and any rows above the fill point, four vertices per
            // row, onto the fill height. The bottom row never moves.
            if (barValue_ >= fractions[1])
            {
                float barEnd = barValue_ * length + vertices[12].y;
                vertices[0].y = barEnd;
                vertices[1].y = barEnd;
                vertices[2].y = barEnd;
                vertices[3].y = barEnd;
                float segmentFraction = (barValue_ - fractions[1]) / (fractions[0] - fractions[1]);
                // Interpolates V between the row just below and the top row, so a partial top
                // border samples only the matching part of its texture.
                float barEndUv = uvs[4].y + (uvs[0].y - uvs[4].y) * segmentFraction;
                uvs[0].y = barEndUv;
                uvs[1].y = barEndUv;
                uvs[2].y = barEndUv;
                uvs[3].y = barEndUv;
            }
            else if (barValue_ >= fractions[2])
            {
                float barEnd = barValue_ * length + vertices[12].y;
                vertices[0].y = barEnd;
                vertices[4].y = barEnd;
                vertices[1].y = barEnd;
                vertices[5].y = barEnd;
                vertices[2].y = barEnd;
                vertices[6].y = barEnd;
                vertices[3].y = barEnd;
                vertices[7].y = barEnd;
                float segmentFraction = (barValue_ - fractions[2]) / (fractions[1] - fractions[2]);
                // Same interpolation one span lower, between the V of rows 2 and 1. The two top
                // rows share the result.
                float barEndUv = uvs[8].y + (uvs[4].y - uvs[8].y) * segmentFraction;
                uvs[0].y = barEndUv;
                uvs[4].y = barEndUv;
                uvs[1].y = barEndUv;
                uvs[5].y = barEndUv;
                uvs[2].y = barEndUv;
                uvs[6].y = barEndUv;
                uvs[3].y = barEndUv;
                uvs[7].y = barEndUv;
            }
            else if (barValue_ >= fractions[3])
            {
                float barEnd = barValue_ * length + vertices[12].y;
                vertices[0].y = barEnd;
                vertices[4].y = barEnd;
                vertices[8].y = barEnd;
                vertices[1].y = barEnd;
                vertices[5].y = barEnd;
                vertices[9].y = barEnd;
                vertices[2].y = barEnd;
                vertices[6].y = barEnd;
                vertices[10].y = barEnd;
                vertices[3].y = barEnd;
                vertices[7].y = barEnd;
                vertices[11].y = barEnd;
                float segmentFraction = (barValue_ - fractions[3]) / (fractions[2] - fractions[3]);
                // Lowest span: V runs from the bottom row's V at barValue_ 0 up to row 2's V at
                // the top of the span.
                float barEndUv = uvs[12].y + (uvs[8].y - uvs[12].y) * segmentFraction;
                uvs[0].y = barEndUv;
                uvs[4].y = barEndUv;
                uvs[8].y = barEndUv;
                uvs[1].y = barEndUv;
                uvs[5].y = barEndUv;
                uvs[9].y = barEndUv;
                uvs[2].y = barEndUv;
                uvs[6].y = barEndUv;
                uvs[10].y = barEndUv;
                uvs[3].y = barEndUv;
                uvs[7].y = barEndUv;
                uvs[11].y = barEndUv;
            }
        }
        // Unity's Mesh.vertices and Mesh.uv return copies, so the edited arrays must be assigned
        // back for the change to reach the mesh.
        _mesh.vertices = vertices;
        _mesh.uv = uvs;
    }
    /// <summary>
    /// Execute all lazy update commands.
    /// Call the function allow you update to date Mesh information to exMesh immediately.
    /// 这个函数在不论是否有刷新都会每桢执行 一次，
    /// 在这个函数中做了能量条的判定
    /// </summary>
    public override void Commit()
    {
        // The flags are read before base.Commit runs, so the check below sees the updates that
        // were pending when Commit was called.
        exPlane.UpdateFlags old = this.updateFlags;
        base.Commit();
        // Rebuilds only when a vertex or UV update was pending and the mesh filter has a mesh.
        // Otherwise the bar keeps whatever mesh it already has.
        if ((old & (exPlane.UpdateFlags.Vertex | exPlane.UpdateFlags.UV)) != 0 && meshFilter && meshFilter_.sharedMesh != null)
            ReBuildMesh(meshFilter_.sharedMesh);
    }
}
