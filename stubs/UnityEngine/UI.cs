// Stand-in for the Unity engine: events, UI components and TextMeshPro text and input fields.
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T>(T arg);

    public abstract class UnityEventBase { }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T> : UnityEventBase
    {
        readonly List<UnityAction<T>> listeners = new List<UnityAction<T>>();
        public void AddListener(UnityAction<T> call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();
        public void Invoke(T arg) { foreach (UnityAction<T> call in listeners.ToArray()) call(arg); }
    }
}

namespace UnityEngine.UI
{
    public sealed class CanvasRenderer : Component { }

    public class VertexHelper
    {
        internal readonly List<Vector3> vertices = new List<Vector3>();
        internal readonly List<int> triangles = new List<int>();
        public int currentVertCount => vertices.Count;
        public void Clear() { vertices.Clear(); triangles.Clear(); }
        /// <summary>
        /// This stub keeps only the position and drops colour and uv, which Unity's VertexHelper
        /// stores with each vertex.
        /// </summary>
        public void AddVert(Vector3 position, Color color, Vector2 uv) => vertices.Add(position);
        public void AddTriangle(int a, int b, int c) { triangles.Add(a); triangles.Add(b); triangles.Add(c); }
    }

    public abstract class Graphic : MonoBehaviour
    {
        public Color color = Color.white;
        readonly VertexHelper mesh = new VertexHelper();
        public RectTransform rectTransform => transform as RectTransform;
        /// <summary>
        /// The mesh is rebuilt at once here, while Unity only marks the graphic and rebuilds it at
        /// the next canvas update.
        /// </summary>
        public void SetVerticesDirty() => OnPopulateMesh(mesh);
        protected virtual void OnPopulateMesh(VertexHelper helper) => helper.Clear();
    }

    public abstract class MaskableGraphic : Graphic { }
    public sealed class Image : MaskableGraphic { }

    public sealed class RawImage : MaskableGraphic
    {
        public Texture texture;
    }

    public class Selectable : MonoBehaviour
    {
        public bool interactable = true;
    }

    public sealed class Button : Selectable
    {
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        public sealed class ButtonClickedEvent : UnityEvent { }
    }

    public sealed class ScrollRect : MonoBehaviour
    {
        public RectTransform viewport;
        public RectTransform content;
    }

    public sealed class AspectRatioFitter : MonoBehaviour
    {
        public float aspectRatio = 1f;
    }

    public static class LayoutRebuilder
    {
        /// <summary>There is no layout engine in the stand-in, so nothing is rebuilt.</summary>
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.UI;

    public abstract class TMP_Text : MaskableGraphic
    {
        public string text = "";
    }

    public sealed class TextMeshProUGUI : TMP_Text { }

    public sealed class TMP_InputField : Selectable
    {
        string value = "";
        public OnChangeEvent onValueChanged = new OnChangeEvent();

        public string text
        {
            get => value;
            set { string old = this.value; this.value = value ?? ""; if (old != this.value) onValueChanged.Invoke(this.value); }
        }

        public void SetTextWithoutNotify(string input) => value = input ?? "";
        public void Select() { }

        public sealed class OnChangeEvent : UnityEvent<string> { }
    }
}
