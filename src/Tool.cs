using UnityEngine;

public class Tool
{
    public string name;
    // The marker that ToolController copies into the scene while this tool is selected.
    public GameObject visPart;

    public Tool(string name)
    {
        this.name = name;
    }

    public virtual void startUse(Vector3 position, GameObject hitObject) { }

    public virtual void OnDragging(Vector3 position) { }

    public virtual void EndUse() { }

    public virtual void updateVisPart() { }
}
