// The host's part, in Unity's place: builds the editor scene in code, runs frames and feeds it a
// user's clicks, typing, keys and mouse drags read from standard input, a line at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public static class Example
{
    public const string SceneName = "Editor";
    /// <summary>
    /// Absolute map folder from the command line. Start sets it before the scene loads, because
    /// BuildScene copies it into the collaboration panel.
    /// </summary>
    static string mapFolder;
    /// <summary>
    /// Parentless roots made during a build. They stay inactive until every field has been wired,
    /// and then BuildScene activates them together.
    /// </summary>
    static readonly List<GameObject> built = new List<GameObject>();

    // Where a field's object sits when it is not directly under its owner.
    static readonly Dictionary<string, string> placement = new Dictionary<string, string>
    {
        ["serverInput"] = "connectionDialog", ["projectInput"] = "connectionDialog", ["userInput"] = "connectionDialog",
        ["tokenInput"] = "connectionDialog", ["connectButton"] = "connectionDialog", ["disconnectButton"] = "connectionDialog",
        ["connectionCloseButton"] = "connectionDialog", ["branchNameInput"] = "createDialog", ["createFromLabel"] = "createDialog",
        ["createConfirmButton"] = "createDialog", ["createCancelButton"] = "createDialog", ["confirmationTitle"] = "confirmationDialog",
        ["confirmationText"] = "confirmationDialog", ["confirmationAcceptButton"] = "confirmationDialog",
        ["confirmationCancelButton"] = "confirmationDialog", ["searchInput"] = "branchSidebar", ["treeContent"] = "branchSidebar",
        ["treeEmptyLabel"] = "branchSidebar", ["rowTemplate"] = "branchSidebar", ["commitGraph"] = "details", ["historyMoreButton"] = "details",
        ["historyHintLabel"] = "details", ["customText"] = "customArea", ["applyButton"] = "customArea",
        ["parentInput"] = "customArea", ["parentLabel"] = "customArea",
    };

    // Text fields that are the captions of buttons.
    static readonly Dictionary<string, string> captions = new Dictionary<string, string>
    {
        ["switchLabel"] = "switchButton", ["confirmationAcceptLabel"] = "confirmationAcceptButton", ["disclosureLabel"] = "disclosureButton",
    };

    /// <summary>
    /// Runs one command per input line until input ends, echoing each as "&gt; line" followed by
    /// what the command printed.
    /// </summary>
    public static void Main(string[] args)
    {
        // Both the map folder and the data folder are required; with fewer arguments only the
        // usage line prints and no scene is built.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: dotnet run --project example -- MAPFOLDER DATAFOLDER < input.txt");
            return;
        }
        Start(args[0], args[1]);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Blank lines and lines whose first non-space character is '#' are skipped without
            // being echoed.
            if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            Console.Write(Execute(line));
        }
    }

    /// <summary>
    /// The order matters. The map folder is made absolute and created before the scene build reads
    /// it, and the data path is set before anything stores files under it. The builder is
    /// registered before the scene loads, and one frame runs so the scene is live before the first
    /// command.
    /// </summary>
    public static void Start(string map, string data)
    {
        mapFolder = Path.GetFullPath(map);
        Directory.CreateDirectory(mapFolder);
        Application.persistentDataPath = Path.GetFullPath(data);
        // A 1024 by 1024 screen matches the canvas and the camera: with orthographicSize 512 the
        // camera shows 1024 world units top to bottom, one unit per pixel.
        EngineHost.SetScreenSize(1024, 1024);
        EngineHost.RegisterScene(SceneName, BuildScene);
        SceneManager.LoadScene(SceneName);
        EngineHost.RunFrame();
    }

    /// <summary>
    /// Parentless objects are deactivated before any component is added and are recorded in built.
    /// Objects with a parent keep their local values and take their activity from the root above
    /// them.
    /// </summary>
    static GameObject Make(string name, Transform parent, params Type[] components)
    {
        var go = new GameObject(name, typeof(RectTransform));
        if (parent == null) { go.SetActive(false); built.Add(go); }
        go.transform.SetParent(parent, false);
        foreach (Type type in components) go.AddComponent(type);
        return go;
    }

    static T Make<T>(string name, Transform parent) where T : Component => Make(name, parent, typeof(T)).GetComponent<T>();

    /// <summary>
    /// Turns a field type into a new object. GameObject and RectTransform fields get a bare object;
    /// any other type is added as a component, with the extra parts listed below.
    /// </summary>
    static object Create(Type type, string name, Transform parent)
    {
        if (type == typeof(GameObject)) return Make(name, parent);
        if (type == typeof(RectTransform)) return Make(name, parent).transform;
        // TMP_Text is abstract, so the concrete UI text component is added instead; it still fits
        // a TMP_Text field.
        if (type == typeof(TMP_Text)) type = typeof(TextMeshProUGUI);
        GameObject go = Make(name, parent, type);
        // Every created button gets an Image and a child text named "label", which Fill's captions
        // and Show read as the button's caption.
        if (type == typeof(Button)) { go.AddComponent<Image>(); Make<TextMeshProUGUI>("label", go.transform); }
        if (type == typeof(RawImage)) go.AddComponent<AspectRatioFitter>();
        // includeInactive is needed because the object may sit under an inactive root, and
        // IsInstanceOfType lets a field of a base type take the added subclass.
        return go.GetComponentsInChildren<Component>(true).First(type.IsInstanceOfType);
    }

    // Gives every unset public field of a scene type an object named after the field, placed under
    // its container (see placement) or under the owner.
    static void Fill(Component owner, Transform under = null)
    {
        // Only public instance fields that are still null are filled, so fields set beforehand,
        // such as the view's launcher and window, are kept. Sorting false before true puts plain
        // fields first, placed fields next and captions last: a container that is itself a field
        // exists before its placed fields look for it, and switchButton exists before switchLabel
        // borrows its text.
        var fields = owner.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
            .Where(f => f.GetValue(owner) == null && (f.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(f.FieldType)))
            .OrderBy(f => captions.ContainsKey(f.Name)).ThenBy(f => placement.ContainsKey(f.Name)).ToList();
        foreach (FieldInfo field in fields)
        {
            Transform parent = under ?? owner.transform;
            // A container not found below the parent leaves the field directly under the parent.
            // historyMoreButton, for example, finds the details object that BuildScene made under
            // the window.
            if (placement.TryGetValue(field.Name, out string container))
                parent = Find(parent, container) ?? parent;
            // A caption field gets no object of its own; it takes the text inside its button, so
            // switchLabel becomes the label child of switchButton.
            field.SetValue(owner, captions.TryGetValue(field.Name, out string button)
                ? ((Button)owner.GetType().GetField(button).GetValue(owner)).GetComponentInChildren<TMP_Text>()
                : Create(field.FieldType, field.Name, parent));
        }
    }

    /// <summary>
    /// Depth-first search that checks the root itself first and returns the first object with that
    /// name, or null.
    /// </summary>
    static Transform Find(Transform root, string name)
    {
        if (root.name == name) return root;
        foreach (Transform child in root)
        {
            Transform found = Find(child, name);
            if (found != null) return found;
        }
        return null;
    }

    static void BuildScene()
    {
        built.Clear();
        Camera camera = Make<Camera>("orthographicCamera", null);
        camera.orthographicSize = 512;
        // Placed 1000 units above the middle of the 1024-unit terrain and turned 90 degrees about
        // x, the camera looks straight down. Screen right runs along world x and screen up along
        // world z, so pixel (300, 700) lies over world x 300, z 700.
        camera.transform.position = new Vector3(512, 1000, 512);
        camera.transform.rotation = Quaternion.Euler(90, 0, 0);

        // Resolution 257 gives 256 intervals over 1024 units, one sample every 4 units; size.y 100
        // is the full height that Height divides by.
        var terrainData = new TerrainData { size = new Vector3(1024, 100, 1024), heightmapResolution = 257 };
        GameObject terrain = Make("terrain", null, typeof(Terrain), typeof(TerrainCollider));
        terrain.GetComponent<Terrain>().terrainData = terrainData;
        terrain.GetComponent<TerrainCollider>().terrainData = terrainData;

        MetaMap metaMap = Make<MetaMap>("metaMap", null);
        // These are the wall type and mesh template that the prototypes name: material "brick" and
        // template_ref "tree".
        metaMap.wallTypes.Add(new MetaMap.WallType { name = "brick", depth = 1 });
        metaMap.meshTemplates.Add(new MetaMap.MeshTemplate { name = "tree", extend = new Vector3(6, 4, 6) });
        Make<MapImporter>("mapImporter", null);
        Make<Syncer>("syncer", null);
        Make<CtrlZer>("ctrlZer", null);
        ToolController tools = Make<ToolController>("toolController", null);
        tools.orthographicCamera = camera;
        tools.heightChangerVisPart = Make("heightChangerVisPart", null);

        Transform canvas = Make("canvas", null).transform;
        ((RectTransform)canvas).sizeDelta = new Vector2(1024, 1024);
        // The toolbar buttons sit on the canvas, while the prototypes they place go under a
        // separate parentless root, away from the map.
        BuildToolbar(Make("toolbar", canvas).transform, Make("assemblies", null).transform);

        CollaborationPanel panel = Make<CollaborationPanel>("collaborationPanel", canvas);
        panel.mapFolder = mapFolder;
        CollaborationView view = panel.view = Make<CollaborationView>("view", canvas);
        // Set before Fill, so Fill leaves it alone; the same holds for modal, window and details
        // below.
        view.launcher = (Button)Create(typeof(Button), "launcher", canvas);
        // Anchors from zero to one with a zero sizeDelta stretch the modal over the whole canvas.
        view.modal = Make("modal", canvas);
        view.window = Make("window", view.modal.transform).transform as RectTransform;
        ((RectTransform)view.modal.transform).anchorMin = Vector2.zero;
        ((RectTransform)view.modal.transform).anchorMax = Vector2.one;
        ((RectTransform)view.modal.transform).sizeDelta = Vector2.zero;
        // Made under the window before Fill, so the fields placed in "details" find it.
        view.details = Make("details", view.window).transform as RectTransform;
        Fill(view, view.window);

        // Fill has already made the commit graph; its scroll chain is built here by hand, and the
        // scroll's content doubles as the graph's content, holding the edge lines and the node
        // template.
        CollaborationCommitGraph graph = view.commitGraph;
        graph.scroll = Make<ScrollRect>("scroll", graph.transform);
        graph.scroll.viewport = Make("viewport", graph.scroll.transform).transform as RectTransform;
        graph.content = graph.scroll.content = Make("content", graph.scroll.viewport).transform as RectTransform;
        graph.lines = Make<CollaborationGraphEdges>("lines", graph.content);
        graph.nodeTemplate = Make<CollaborationCommitNode>("nodeTemplate", graph.content);
        Fill(graph.nodeTemplate);

        // The card and customArea come first, so the merge fields placed in customArea land there
        // and the rest land in the card.
        CollaborationMergeDialog merge = view.mergeDialog;
        merge.card = Make("card", merge.transform).transform as RectTransform;
        merge.customArea = Make("customArea", merge.card);
        Fill(merge, merge.card);
        Fill(view.rowTemplate);
        // ToArray copies the list before activating the roots. Prototypes stay inactive afterwards
        // because each was deactivated on its own object.
        foreach (GameObject root in built.ToArray()) root.SetActive(true);
    }

    static void BuildToolbar(Transform toolbar, Transform assemblies)
    {
        void Add(string name, Action action) => ((Button)Create(typeof(Button), name, toolbar)).onClick.AddListener(() => action());
        Add("brushButton", () => ToolController.instance.setToolWithIndex(0));
        Add("smudgeButton", () => ToolController.instance.setToolWithIndex(1));
        // Eraser erases rectangles only, and buildings are the rectangles that this scene places.
        Add("eraseBuildingButton", () => ToolController.instance.setEraserType("Building"));

        // Prototype raises the box by half its height, so this 10-unit box gets centre (5, 5, -5)
        // and spans 0 to 10 upward; the rectangle itself is 20 by 20.
        var building = Prototype<Building>("building", assemblies, new Vector3(10, 10, 10), new Vector3(5, 0, -5));
        building.size = new Vector2(20, 20);
        // The wall runs in SVG space from (0, 1) to (60, 1) and names the brick wall type
        // registered on the meta map.
        var wall = Prototype<Wall>("wall", assemblies, new Vector3(30, 6, 2), new Vector3(15, 0, 0));
        wall.material = "brick";
        wall.positionLine.Add(new Vector2(0, 1));
        wall.positionLine.Add(new Vector2(60, 1));
        var mesh = Prototype<MeMesh>("mesh", assemblies, new Vector3(6, 8, 6), Vector3.zero);
        mesh.templated = true;
        mesh.template_ref = "tree";
        foreach (MapItem item in new MapItem[] { building, wall, mesh })
        {
            var assembly = new AssaumbleStore { name = item.id, items = { item } };
            // Button names come from ids: "building" gives placeBuildingButton, "wall"
            // placeWallButton and "mesh" placeMeshButton, the names that click commands use.
            Add("place" + char.ToUpper(item.id[0]) + item.id.Substring(1) + "Button", () =>
            {
                // PlaceAt places whatever Current holds, so the assembly is set before the
                // placement tool is activated.
                AssaumbleStore.Current = assembly;
                new AssaumblePlaceTool("AssaumblePlaceTool").Activate();
            });
        }
    }

    // A prototype sits inactive outside the map, with a box that raycasts hit and a renderer to tint.
    static T Prototype<T>(string id, Transform parent, Vector3 size, Vector3 center) where T : MapItem
    {
        var go = new GameObject(id);
        go.SetActive(false);
        go.transform.SetParent(parent, false);
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = center + new Vector3(0, size.y / 2, 0);
        go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { color = new Color(0.8f, 0.7f, 0.5f) };
        T item = go.AddComponent<T>();
        item.id = id;
        return item;
    }

    // ---------------------------------------------------------------- input

    public static string Execute(string line)
    {
        // words splits at every space. parts stops at three pieces, so the last keeps its inner
        // spaces: "type searchInput a b" gives parts[1] "searchInput" and parts[2] "a b".
        string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        string[] parts = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
        var output = new StringWriter();
        // Console output written during the command is captured along with the command's own
        // output; the finally block restores the console even when the command throws.
        TextWriter console = Console.Out;
        Console.SetOut(output);
        try
        {
            switch (words[0])
            {
                case "click": Click(words[1], output); break;
                case "type": TypeInto(parts[1], parts.Length > 2 ? parts[2] : "", output); break;
                case "key":
                    // Key names are parsed ignoring case, set for exactly one frame and then
                    // cleared, so each key command is a single tap.
                    var keys = words.Skip(1).Select(k => Enum.Parse<KeyCode>(k, true)).ToArray();
                    EngineHost.SetKeys(keys, keys);
                    EngineHost.RunFrame();
                    EngineHost.SetKeys(new KeyCode[0], new KeyCode[0]);
                    break;
                case "mouse":
                    // Form: mouse WORD x y, in screen pixels. "down" passes true, true, false;
                    // "up" passes false, false, true; any other word passes false, true, false.
                    EngineHost.SetMouse(new Vector3(Number(words[2]), Number(words[3]), 0), words[1] == "down", words[1] != "up", words[1] == "up");
                    EngineHost.RunFrame();
                    break;
                case "wait": Wait(Number(words[1])); break;
                case "show": Show(words.Length > 1 ? words[1] : "", output); break;
                case "height":
                    // Prints the 0 to 1 height and its world value: 0.250 on this 100-unit-high
                    // terrain prints 25.00 units.
                    float h = Height(Number(words[1]), Number(words[2]));
                    output.WriteLine(string.Format(CultureInfo.InvariantCulture, "height at ({0}, {1}): {2:F3} ({3:F2} units)",
                        words[1], words[2], h, h * Terrain.activeTerrain.terrainData.size.y));
                    break;
                case "scan":
                    var options = new PathCollisionDetector.ScanOptions();
                    if (words.Length > 1) options.MinWidthWorld = Number(words[1]);
                    if (words.Length > 2) options.CellSizeSvg = Number(words[2]);
                    var result = PathCollisionDetector.Scan(options);
                    output.WriteLine("scan: " + result.Message);
                    PathDetectionMarkers.Ensure().Show(result.Issues);
                    Show("marker", output);
                    break;
                case "tint": Tint(words[1], output); break;
                case "mesh": Mesh(parts.Length > 2 ? parts[1] + " " + parts[2] : parts[1], output); break;
                default: output.WriteLine("unknown command: " + words[0]); break;
            }
        }
        catch (Exception e) { output.WriteLine("error: " + e.GetType().Name + ": " + e.Message); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    static float Number(string text) => float.Parse(text, CultureInfo.InvariantCulture);

    public static void Wait(float seconds)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        // The do-while runs at least one frame, even for zero or negative seconds. The 10 ms sleep
        // lets wall-clock time pass, so "wait 0.5" runs at most about 50 frames while asynchronous
        // work such as server requests goes on.
        do { EngineHost.RunFrame(); Thread.Sleep(10); } while (DateTime.UtcNow < end);
    }

    static void Click(string name, TextWriter output)
    {
        // Names come from Controls, so only active buttons can be found; a missing or
        // non-interactable button is reported instead of clicked.
        Button button = Controls().Where(c => c.Key == name).Select(c => c.Value).OfType<Button>().FirstOrDefault();
        if (button == null || !button.interactable) { output.WriteLine("cannot click " + name); return; }
        button.onClick.Invoke();
        EngineHost.RunFrame();
    }

    static void TypeInto(string name, string text, TextWriter output)
    {
        TMP_InputField input = Controls().Where(c => c.Key == name).Select(c => c.Value).OfType<TMP_InputField>().FirstOrDefault();
        if (input == null || !input.interactable) { output.WriteLine("cannot type into " + name); return; }
        input.text = text;
        EngineHost.RunFrame();
    }

    // Every active control and text with its unique name: pooled copies are named after their
    // parent and index, and what lies under the merge dialog is prefixed with "merge.".
    public static List<KeyValuePair<string, Component>> Controls()
    {
        var found = new List<KeyValuePair<string, Component>>();
        // An inactive object ends the walk for its whole subtree. The selectable and the text on
        // one object are listed under the same name.
        void Walk(Transform t, string prefix, string name)
        {
            if (!t.gameObject.activeSelf) return;
            foreach (Component c in new Component[] { t.GetComponent<Selectable>(), t.GetComponent<TMP_Text>() })
                if (c != null) found.Add(new KeyValuePair<string, Component>(prefix + name, c));
            // Ordinary objects pass their prefix on unchanged, so names are not paths. Inside
            // mergeDialog the prefix restarts as "merge.", and inside a clone it grows by the
            // clone's name and a dot.
            string inner = t.name == "mergeDialog" ? "merge." : t.name.EndsWith("(Clone)") ? prefix + name + "." : prefix;
            int index = 0;
            foreach (Transform child in t)
                Walk(child, inner, child.name.EndsWith("(Clone)") ? t.name + "[" + index++ + "]" : child.name);
        }
        foreach (GameObject root in EngineHost.RootObjects) Walk(root.transform, "", root.name);
        return found;
    }

    static void Show(string filter, TextWriter output)
    {
        // Keys match by prefix. Button captions print with their button and are not listed again
        // as texts, and line breaks print as " / ".
        foreach (var pair in Controls().Where(p => p.Key.StartsWith(filter)))
        {
            if (pair.Value is Button button)
                output.WriteLine("button " + pair.Key + (button.interactable ? "" : " (disabled)")
                    + " \"" + button.GetComponentInChildren<TMP_Text>()?.text.Replace("\n", " / ") + "\"");
            else if (pair.Value is TMP_InputField input)
                output.WriteLine("input " + pair.Key + (input.interactable ? "" : " (disabled)") + " = \"" + input.text.Replace("\n", " / ") + "\"");
            else if (pair.Value is TMP_Text text && !(text.transform.parent?.GetComponent<Button>() is Button))
                output.WriteLine("text " + pair.Key + ": " + text.text.Replace("\n", " / "));
        }
        // Items print when the filter is a prefix of "item", such as empty or "it", or when it
        // extends "item", such as "items".
        if ("item".StartsWith(filter) || filter.StartsWith("item"))
            foreach (MapItem item in MetaMap.instance.GetComponentsInChildren<MapItem>(true))
                output.WriteLine("item " + item.GetType().Name + " " + item.id + " layer " + item.layerIndex + " at "
                    + item.transform.position + (item.gameObject.activeSelf ? "" : " (inactive)")
                    + (MetaMap.instance.defaultLayer.mapItems.Contains(item) ? "" : " (not in map)"));
        LineRenderer drag = ToolController.instance.GetDragVisualizer();
        if ("drag".StartsWith(filter) && drag.enabled)
            output.WriteLine("drag rectangle " + string.Join(" ", Enumerable.Range(0, drag.positionCount).Select(i => drag.GetPosition(i).ToString())));
        GameObject marker = ToolController.instance.ToolVisPartInstance;
        if ("brush".StartsWith(filter) && marker != null)
            output.WriteLine("brush marker at " + marker.transform.position + " scale " + marker.transform.localScale);
        if (PathDetectionMarkers.Instance != null && "marker".StartsWith(filter))
            foreach (Renderer quad in PathDetectionMarkers.Instance.GetComponentsInChildren<Renderer>(true))
                output.WriteLine("marker " + quad.name + " at " + quad.transform.position + " size " + quad.transform.localScale
                    + " " + quad.sharedMaterial.color + (PathDetectionMarkers.Instance.IsEnabled ? "" : " (hidden)"));
        if ("tint".StartsWith(filter))
            foreach (Renderer r in EngineHost.RootObjects.SelectMany(g => g.GetComponentsInChildren<Renderer>()))
            {
                var block = new MaterialPropertyBlock();
                r.GetPropertyBlock(block);
                if (!block.isEmpty && r.gameObject.activeInHierarchy) output.WriteLine("tint " + r.name + " " + block.GetColor("_Color"));
            }
    }

    // The terrain's height sample nearest to world x, z, from 0 to 1.
    public static float Height(float x, float z)
    {
        // The sample is divided by the terrain's height, so 25 units on this 100-unit terrain
        // return 0.25.
        Terrain terrain = Terrain.activeTerrain;
        return terrain.SampleHeight(new Vector3(x, 0, z)) / terrain.terrainData.size.y;
    }

    static void Tint(string name, TextWriter output)
    {
        // A map item whose id starts with the name wins, since placed ids carry a suffix after the
        // prototype's id. Failing that, any object with exactly that name is used, inactive ones
        // included.
        GameObject target = MetaMap.instance.defaultLayer.mapItems.FirstOrDefault(i => i.id.StartsWith(name))?.gameObject
            ?? EngineHost.RootObjects.SelectMany(g => g.GetComponentsInChildren<Transform>(true))
                .Select(t => t.gameObject).FirstOrDefault(g => g.name == name);
        if (target == null) { output.WriteLine("no object " + name); return; }
        var tint = new GameObject("selectionTint");
        tint.transform.SetParent(target.transform, false);
        tint.AddComponent<SelectionTint>();
        EngineHost.RunFrame();
        Show("tint", output);
    }

    static void Mesh(string file, TextWriter output)
    {
        // Prints the version, the sub-mesh count and the bounds when present, then the shared
        // geometry and each sub-mesh with its first 12 indices.
        var mesh = OgreBinaryMeshParser.ParseFile(file);
        output.WriteLine("version " + mesh.Version + ", " + mesh.SubMeshes.Count + " sub-meshes"
            + (mesh.BoundsMin.HasValue ? ", bounds " + mesh.BoundsMin + " - " + mesh.BoundsMax + " radius " + mesh.BoundsRadius : ""));
        if (mesh.Shared != null) Geometry("shared", mesh.Shared, output);
        for (int i = 0; i < mesh.SubMeshes.Count; i++)
        {
            var sub = mesh.SubMeshes[i];
            output.WriteLine("sub-mesh " + i + ": material " + sub.Material + ", " + sub.Indices.Length + " indices ["
                + string.Join(" ", sub.Indices.Take(12)) + "], shared vertices " + sub.UseSharedVertices);
            if (sub.Geometry != null) Geometry("sub-mesh " + i, sub.Geometry, output);
        }
    }

    static void Geometry(string label, OgreBinaryMeshParser.Geometry geometry, TextWriter output)
    {
        var arrays = OgreBinaryMeshParser.GeometryToArrays(geometry);
        output.WriteLine(label + " geometry: " + arrays.VertexCount + " vertices, positions " + string.Join(" ", arrays.Positions.Take(4))
            + (arrays.Normals != null ? ", normals" : "") + (arrays.Uvs != null ? ", uvs " + string.Join(" ", arrays.Uvs.Take(4)) : ""));
    }
}
