// The prefabs (Unity's prefab assets), made in code: the buildings and the other world objects the game instantiates,
// read from src/Data/prefabs.json, plus one loose resource and one auto stack per resource type and the effects.
// Attach sets the scene components' prefab fields to them. Art is blank: empty meshes, plain materials.
//
// prefabs.json: "prefabs" (name -> spec) and "buildings" (a list of specs; the other keys set Building's fields, "menu"
// names BuildUI's field for it). A spec has "objects" (path -> comma-separated components to add; a path starting with
// '-' is inactive, "name*N" makes name1..nameN) and "components" ("[path/]Type" -> field values). A field value is JSON
// for numbers, text, enums, arrays and structs ([x, y, z] or by field name); for an object reference it is a path in the
// prefab (created if missing, its component of the field's type added if missing), "@name" for another prefab, a name
// for an asset (material, mesh, sprite), or { "path": ..., fields of that component } (no path: the owner's object).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Assets;
using Assets.Code;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Prefabs
{
    static readonly Dictionary<string, Type> types = typeof(Building).Assembly.GetTypes().Concat(typeof(GameObject).Assembly.GetTypes())
        .Where(t => typeof(Component).IsAssignableFrom(t)).GroupBy(t => t.Name).ToDictionary(g => g.Key, g => g.First());
    static Dictionary<string, GameObject> parts;

    /// <summary>Makes every prefab and sets the scene's prefab fields to them (call within Engine.Build, after the scene).</summary>
    public static void Attach()
    {
        parts = new Dictionary<string, GameObject>();
        FreeResourceManager frm = Object.FindObjectOfType<FreeResourceManager>();
        FreeResourceType[] kinds = Enumerable.Range(0, 8).Select(i => (FreeResourceType)i).ToArray();
        frm.prefabs = kinds.Select(t => new FreeResourceManager.ResourceToPrefab { type = t, prefab = Loose(t) }).ToArray();
        frm.autoStackPrefabs = kinds.Select(t => new FreeResourceManager.ResourceToStackPrefab { type = t, prefab = AutoStack(t) }).ToArray();
        EffectsMan effects = Object.FindObjectOfType<EffectsMan>();
        foreach (FieldInfo f in typeof(EffectsMan).GetFields().Where(f => f.FieldType == typeof(OneOffEffect)))
            f.SetValue(effects, Effect(f.Name));
        Effect("putOut");

        JsonElement data = JsonDocument.Parse(typeof(Building).Assembly.GetManifestResourceStream("prefabs.json")).RootElement;
        foreach (JsonProperty p in data.GetProperty("prefabs").EnumerateObject())
            Make(p.Name, p.Value, null);
        BuildUI buildUI = Object.FindObjectOfType<BuildUI>();
        List<Building> buildings = new List<Building>();
        foreach (JsonElement e in data.GetProperty("buildings").EnumerateArray())
        {
            buildings.Add(Make(e.GetProperty("UniqueName").GetString(), e, MakeBuilding).GetComponent<Building>());
            if (e.TryGetProperty("menu", out JsonElement menu))
                typeof(BuildUI).GetField(menu.GetString()).SetValue(buildUI, buildings.Last());
        }
        foreach (GameObject root in parts.Values)
            foreach (Component c in root.GetComponentsInChildren<Component>(true))
                Defaults(c);

        Object.FindObjectOfType<GameState>().internalPrefabs = buildings;
        World world = Object.FindObjectOfType<World>();
        world.personModel = P<Villager>("villager");
        world.stoneModel = parts["stone"];
        world.treeModel = P<UnityEngine.Tree>("tree");
        Object.FindObjectOfType<Player>().thoughtPrefab = P<ThoughtBubble>("thought");
        Object.FindObjectOfType<FireManager>().FirePrefab = P<Fire>("fire");
        RaiderSystem raiders = Object.FindObjectOfType<RaiderSystem>();
        raiders.largeBoatPrefab = parts["boat"];
        raiders.spawnPrefab = P<RaiderSpawn>("raider");
        UnitSystem units = Object.FindObjectOfType<UnitSystem>();
        units.torchPrefab = parts["torch"];
        units.selectorPrefab = P<Transform>("selector");
        units.destClickMarker = Object.Instantiate(parts["selector"]);
        units.unitCategories = new List<UnitSystem.UnitCategory> { Army("Soldier"), Army("Viking") };
        Object.FindObjectOfType<DragonSpawn>().dragonPrefab = P<DragonController>("dragon");
        Object.FindObjectOfType<WavePlacer>().wavePrefab = parts["wave"];
        Object.FindObjectOfType<TerrainGen>().chunkPrefab = parts["chunk"];
        Object.FindObjectOfType<CloudSystem>().cloudModel = parts["cloud"];
        Object.FindObjectOfType<BirdSystem>().BirdPrefab = parts["bird"];
        GameUI gameUI = Object.FindObjectOfType<GameUI>();
        gameUI.FootprintPrefab = parts["footprint"];
        gameUI.CellSelectorPrefab = gameUI.CellHighlighterPrefab = parts["selector"];
        gameUI.ResourceText = P<ResourceText>("resourceText");
    }

    static T P<T>(string name) where T : Object { return (T)Pick(parts[name], typeof(T)); }

    // ---- the prefabs made in code
    static FreeResource Loose(FreeResourceType t)
    {
        GameObject go = Root(t.ToString());
        Add(Node(go, "model"), typeof(MeshRenderer)).GetComponent<MeshFilter>().sharedMesh.bounds = new Bounds(new Vector3(0, 0.05f, 0), new Vector3(0.2f, 0.1f, 0.2f));
        FreeResource r = go.AddComponent<FreeResource>();
        r.type = t;
        r.initAmount = ResourceAmount.Make(t, 1);
        r.material = Asset(typeof(Material), t.ToString()) as Material;
        return r;
    }

    static GameObject AutoStack(FreeResourceType t)
    {
        GameObject go = Root(t + "Stack");
        ((ResourceStack)Add(go, typeof(ResourceStack))).StackType = t;
        Component auto = go.AddComponent(types["ResourceStackAutoManager"]);
        auto.GetType().GetField("DeleteOnEmpty").SetValue(auto, true);
        return go;
    }

    static OneOffEffect Effect(string name)
    {
        GameObject go = Root(name);
        ((ParticleSystem)Add(Node(go, "particles"), typeof(ParticleSystem))).loop = false;
        return go.AddComponent<OneOffEffect>();
    }

    static UnitSystem.UnitCategory Army(string name)
    {
        return new UnitSystem.UnitCategory { mesh = new Mesh { name = name }, weaponMesh = new Mesh { name = name + "Weapon" },
            mat = (Material)Asset(typeof(Material), name), weaponLocalOffset = new Vector3(0.1f, 0.1f, 0), generalPrefab = P<Transform>("general") };
    }

    // ---- prefabs from the data
    static GameObject Root(string name) { return parts[name] = Engine.Prefab(new GameObject(name)); }

    static GameObject Make(string name, JsonElement spec, Action<GameObject, JsonElement> first)
    {
        GameObject root = Root(name);
        if (first != null) first(root, spec);
        if (spec.TryGetProperty("objects", out JsonElement objects))
            foreach (JsonProperty o in objects.EnumerateObject())
                foreach (string path in Expand(o.Name.TrimStart('-')))
                {
                    GameObject go = Node(root, path);
                    go.SetActive(o.Name[0] != '-');
                    foreach (string c in o.Value.GetString().Split(',', StringSplitOptions.RemoveEmptyEntries)) Add(go, types[c]);
                }
        if (spec.TryGetProperty("components", out JsonElement comps))
            foreach (JsonProperty c in comps.EnumerateObject())
            {
                int cut = c.Name.LastIndexOf('/');
                GameObject go = cut < 0 ? root : Node(root, c.Name.Substring(0, cut));
                string type = c.Name.Substring(cut + 1);
                Fill(Pick(go, type == "GameObject" ? typeof(GameObject) : types[type]), c.Value, root, go);
            }
        return root;
    }

    // A building: its collider, the "Offset" child the code turns and its model (the footprint's size), then its fields.
    static void MakeBuilding(GameObject root, JsonElement e)
    {
        Building b = root.AddComponent<Building>();
        b.size = e.TryGetProperty("size", out JsonElement s) ? (Vector3)Value(s, typeof(Vector3), root, root) : Vector3.one;
        BoxCollider box = root.AddComponent<BoxCollider>();
        box.size = b.size;
        box.center = b.size * 0.5f;
        Node(root, "Offset").transform.localPosition = new Vector3(b.size.x / 2, 0, b.size.z / 2);
        MeshRenderer model = (MeshRenderer)Add(Node(root, "Offset/model"), typeof(MeshRenderer));
        model.sharedMaterial = new Material(Shader.Find("Custom/Building")) { name = b.name };
        model.GetComponent<MeshFilter>().sharedMesh.bounds = new Bounds(new Vector3(0, b.size.y / 2, 0), b.size);
        Fill(b, e, root, root);
    }

    static GameObject Node(GameObject root, string path)
    {
        Transform t = root.transform;
        foreach (string n in path.Split('/'))
        {
            Transform c = t.Find(n);
            if (c == null)
            {
                c = new GameObject(n).transform;
                c.SetParent(t, false);
            }
            t = c;
        }
        return t.gameObject;
    }

    // "a/b*3" -> a/b1, a/b2, a/b3
    static IEnumerable<string> Expand(string path)
    {
        int star = path.LastIndexOf('*');
        return star < 0 ? new[] { path } : Enumerable.Range(1, int.Parse(path.Substring(star + 1))).Select(i => path.Substring(0, star) + i);
    }

    // The component of type t on go (added if missing), or go itself, or its transform.
    static object Pick(GameObject go, Type t)
    {
        return t == typeof(GameObject) ? go : t == typeof(Transform) ? go.transform : go.GetComponent(t) ?? Add(go, t);
    }

    // Adds a component the way its prefab part comes: renderers with a mesh and a material, a resource stack with its pile.
    static Component Add(GameObject go, Type t)
    {
        Component c = go.GetComponent(t);
        if (c != null) return c;
        if (t == typeof(MeshRenderer)) Add(go, typeof(MeshFilter));
        c = go.AddComponent(t);
        if (c is MeshFilter) ((MeshFilter)c).sharedMesh = new Mesh { name = go.name };
        if (c is SkinnedMeshRenderer) ((SkinnedMeshRenderer)c).sharedMesh = new Mesh { name = go.name };
        if (c is Renderer) ((Renderer)c).sharedMaterial = (Material)Asset(typeof(Material), go.name);
        if (c is ResourceStack) ((ResourceStack)c).GraphicalStack = (Stack)Add(go, typeof(Stack));
        return c;
    }

    static Object Asset(Type t, string name)
    {
        Object o = t == typeof(Material) ? new Material(Shader.Find("Standard")) : (Object)Activator.CreateInstance(t);
        o.name = name;
        return o;
    }

    // Sets target's fields from a JSON object (keys that are no field: the spec's own keys).
    static void Fill(object target, JsonElement values, GameObject root, GameObject owner)
    {
        foreach (JsonProperty p in values.EnumerateObject())
        {
            FieldInfo f = target.GetType().GetField(p.Name, BindingFlags.Public | BindingFlags.Instance);
            if (f != null) f.SetValue(target, Value(p.Value, f.FieldType, root, owner));
            else if (!new[] { "path", "objects", "components", "menu" }.Contains(p.Name)) throw new ArgumentException(target.GetType().Name + " has no field " + p.Name);
        }
    }

    static object Value(JsonElement e, Type t, GameObject root, GameObject owner)
    {
        if (e.ValueKind == JsonValueKind.Null) return null;
        if (t == typeof(string)) return e.GetString();
        if (t == typeof(bool)) return e.GetBoolean();
        if (t.IsEnum) return Enum.Parse(t, e.GetString());
        if (t.IsPrimitive) return Convert.ChangeType(e.GetDouble(), t);
        if (t.IsArray || t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
        {
            Type et = t.IsArray ? t.GetElementType() : t.GetGenericArguments()[0];
            object[] items = e.ValueKind == JsonValueKind.String ? Expand(e.GetString()).Select(p => Pick(Node(root, p), et)).ToArray()
                : e.EnumerateArray().Select(x => Value(x, et, root, owner)).ToArray();
            Array a = Array.CreateInstance(et, items.Length);
            Array.Copy(items, a, items.Length);
            return t.IsArray ? a : Activator.CreateInstance(t, a);
        }
        if (typeof(Object).IsAssignableFrom(t))
        {
            if (e.ValueKind == JsonValueKind.Object)
            {
                object c = Pick(e.TryGetProperty("path", out JsonElement path) ? Node(root, path.GetString()) : owner, t);
                Fill(c, e, root, c is Component ? ((Component)c).gameObject : (GameObject)c);
                return c;
            }
            string s = e.GetString();
            if (s.StartsWith("@")) return Pick(parts[s.Substring(1)], t);
            return typeof(Component).IsAssignableFrom(t) || t == typeof(GameObject) ? Pick(Node(root, s), t) : Asset(t, s);
        }
        object v = Activator.CreateInstance(t);
        if (e.ValueKind == JsonValueKind.Array)
        {
            FieldInfo[] fs = t.GetFields(BindingFlags.Public | BindingFlags.Instance);
            int i = 0;
            foreach (JsonElement x in e.EnumerateArray()) fs[i].SetValue(v, Value(x, fs[i++].FieldType, root, owner));
        }
        else Fill(v, e, root, owner);
        return v;
    }

    // What Unity's serializer never leaves null in an asset: text, arrays, lists and serializable objects are empty.
    static void Defaults(Component c)
    {
        for (Type k = c.GetType(); k.Assembly == typeof(Building).Assembly; k = k.BaseType)
            foreach (FieldInfo f in k.GetFields(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly))
            {
                Type t = f.FieldType;
                if (f.GetValue(c) == null && !f.IsNotSerialized)
                    f.SetValue(c, t == typeof(string) ? "" : t.IsArray ? Array.CreateInstance(t.GetElementType(), 0)
                        : t.IsClass && t.IsDefined(typeof(SerializableAttribute), false) && !typeof(Delegate).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null
                        ? Activator.CreateInstance(t) : null);
            }
    }
}
