/*
 * Highlights a selection by tinting, every frame, each renderer under the same parent except this
 * object's own toward cyan, written through a property block so shared materials stay unchanged,
 * and restores the material colours when disabled.
 */
using UnityEngine;

/// <summary>
/// 运行期给父物体下所有子物体 Renderer 的 <c>_Color</c> 再混一层 cyan，做出选中物体的半高亮效果。
/// 用 MaterialPropertyBlock 写入颜色。
/// </summary>
public class SelectionTint : MonoBehaviour
{
    private MaterialPropertyBlock mpb;
    // 35% 混 cyan
    private const float STRENGTH = 0.35f;
    private static readonly Color TINT_TARGET = new Color(0f, 1f, 1f, 1f);

    private void Awake()
    {
        mpb = new MaterialPropertyBlock();
    }

    private void LateUpdate()
    {
        if (transform.parent == null) return;
        // The renderer list is gathered again each frame, so renderers added under the parent are
        // tinted from the next frame on.
        foreach (Renderer r in transform.parent.GetComponentsInChildren<Renderer>())
        {
            if (r.gameObject == gameObject) continue; // 避开自引用
            if (r.sharedMaterial == null || !r.sharedMaterial.HasProperty("_Color")) continue;
            Color srcColor = r.sharedMaterial.color;
            // Example: a white material becomes (0.65, 1, 1), since each channel moves 35% of the
            // way to cyan.
            Color dstColor = Color.Lerp(srcColor, TINT_TARGET, STRENGTH);
            // Reading the current block first keeps any other properties already set on the
            // renderer.
            r.GetPropertyBlock(mpb);
            mpb.SetColor("_Color", dstColor);
            r.SetPropertyBlock(mpb);
        }
    }

    // 取消选中（禁用或销毁本组件）时把兄弟 Renderer 的 _Color 还原为材质本色；重新启用后 LateUpdate 再混色。
    private void OnDisable()
    {
        if (transform.parent == null) return;
        foreach (Renderer r in transform.parent.GetComponentsInChildren<Renderer>())
        {
            if (r.gameObject == gameObject) continue;
            if (r.sharedMaterial == null || !r.sharedMaterial.HasProperty("_Color")) continue;
            r.GetPropertyBlock(mpb);
            // Restoring writes the material's colour into the block rather than clearing the
            // block, so other overrides survive.
            mpb.SetColor("_Color", r.sharedMaterial.color);
            r.SetPropertyBlock(mpb);
        }
    }
}
