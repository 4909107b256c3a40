using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Creates the map tools and routes the left mouse button to the selected one, at the terrain or
/// item under the mouse.
/// </summary>
public class ToolController : MonoBehaviour
{
    public static ToolController instance;

    public Camera orthographicCamera;
    // The brush marker; the selected tool's visPart is copied into ToolVisPartInstance.
    public GameObject heightChangerVisPart;
    public GameObject ToolVisPartInstance;

    private readonly Dictionary<int, Tool> tools = new Dictionary<int, Tool>();
    private Tool currentTool;
    private LineRenderer dragVisualizer;
    private Eraser eraser;

    private void Awake()
    {
        instance = this;

        GameObject line = new GameObject("dragVisualizer");
        line.transform.SetParent(transform, false);
        dragVisualizer = line.AddComponent<LineRenderer>();
        dragVisualizer.positionCount = 5;
        dragVisualizer.enabled = false;

        eraser = new Eraser("Eraser", this);
        tools[0] = new HeightBush("HeightBush");
        tools[1] = new HeightSmudge("HeightSmudge");
        tools[2] = eraser;
        tools[23] = new AssaumblePlaceTool("AssaumblePlaceTool");
    }

    public LineRenderer GetDragVisualizer()
    {
        return dragVisualizer;
    }

    public void setToolWithIndex(int index)
    {
        currentTool = tools[index];
        if (ToolVisPartInstance != null) Destroy(ToolVisPartInstance);
        ToolVisPartInstance = null;
        if (currentTool.visPart != null)
        {
            ToolVisPartInstance = Instantiate(currentTool.visPart);
            ToolVisPartInstance.SetActive(true);
        }
    }

    // A scene button reaches only a component, so the eraser's item type is handed on here.
    public void setEraserType(string typeName)
    {
        eraser.setType(System.Type.GetType(typeName));
        setToolWithIndex(2);
    }

    private void Update()
    {
        if (currentTool == null) return;
        Camera cam = orthographicCamera != null ? orthographicCamera : Camera.main;
        if (cam != null && Physics.Raycast(cam.ScreenPointToRay(Input.mousePosition), out RaycastHit hit, Mathf.Infinity))
        {
            if (Input.GetMouseButtonDown(0)) currentTool.startUse(hit.point, hit.collider.gameObject);
            else if (Input.GetMouseButton(0)) currentTool.OnDragging(hit.point);
        }
        if (Input.GetMouseButtonUp(0)) currentTool.EndUse();
        currentTool.updateVisPart();
    }
}
