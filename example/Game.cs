// Stand-in for the game and the mod loader: loads the mod as the loader does, builds characters and the
// ball, runs frames at 1/60 s and draws each face as text. Not the game; commands come one a line.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using MelonLoader;
using UnityEngine;

public class Game
{
    public readonly MelonMod Mod;
    public readonly Dictionary<string, GameObject> Objects = new Dictionary<string, GameObject>();
    readonly HashSet<KeyCode> next = new HashSet<KeyCode>();
    static readonly string[] parts = { "Mouth", "Teeth", "Tongue", "LipU", "LipL", "Brow" };

    public Game()
    {
        // Jak loader: typ z MelonInfo, inicjalizacja, scena, potem klatki.
        MelonInfoAttribute info = Assembly.Load("GBFaces").GetCustomAttribute<MelonInfoAttribute>();
        Mod = (MelonMod)Activator.CreateInstance(info.SystemType);
        Mod.OnInitializeMelon();
        Scene();
    }

    public static void Main()
    {
        Game g = new Game();
        string line;
        while ((line = Console.ReadLine()) != null) g.Do(line);
    }

    public void Do(string line)
    {
        string[] a = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return;
        try
        {
            switch (a[0] + "/" + a.Length)
            {
                case "actor/2": case "actor/3": Add(a[1], MakeActor(a[1], a.Length == 2)); break;
                case "ball/2":
                    GameObject b = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    b.AddComponent<Fans>();
                    b.transform.localPosition = new Vector3(2f, 0.5f, 0f);
                    Add(a[1], b);
                    break;
                case "state/3": Get(a[1]).GetComponent<Actor>().actorState = Enum.Parse<ActorState>(a[2], true); break;
                case "flag/4": typeof(Actor).GetField(a[2]).SetValue(Get(a[1]).GetComponent<Actor>(), a[3] == "on"); break;
                case "velocity/6":
                    Find(Get(a[1]).transform, "actor_" + a[2] + "_collider").GetComponent<Rigidbody>().velocity =
                        new Vector3(Num(a[3]), Num(a[4]), Num(a[5]));
                    break;
                case "voice/3":
                    AudioSource v = Find(Get(a[1]).transform, "voice").GetComponent<AudioSource>();
                    if (a[2] == "on") v.Play(); else v.Stop();
                    break;
                case "remove/2": UnityEngine.Object.Destroy(Get(a[1])); Objects.Remove(a[1]); break;
                case "scene/1": Scene(); break;
                case "key/2": next.Add(Enum.Parse<KeyCode>(a[1], true)); break;
                case "set/3":
                    if (!MelonPreferences.Set(a[1], a[2])) { Console.WriteLine("nieznane ustawienie: " + a[1]); break; }
                    Mod.OnPreferencesLoaded();
                    break;
                case "run/2": for (int i = (int)Math.Round(Num(a[1]) * 60f); i > 0; i--) Frame(); break;
                case "show/1": foreach (string n in Objects.Keys) Console.Write(Show(n)); break;
                default: Console.WriteLine("nieznane polecenie: " + line); break;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine("nie wykonano '" + line + "': " + ex.Message);
        }
    }

    void Frame()
    {
        Time.deltaTime = 1f / 60f;
        Input.KeysDown.Clear();
        Input.KeysDown.UnionWith(next);
        next.Clear();
        Mod.OnUpdate();
    }

    void Scene()
    {
        foreach (UnityEngine.Object o in UnityEngine.Object.FindObjectsOfType(typeof(Transform)))
            if (((Transform)o).parent == null) UnityEngine.Object.Destroy(((Transform)o).gameObject);
        Objects.Clear();
        Mod.OnSceneWasLoaded(1, "Arena");
    }

    void Add(string name, GameObject go)
    {
        go.name = name;
        Objects[name] = go;
    }

    GameObject Get(string name)
    {
        if (!Objects.TryGetValue(name, out GameObject go)) throw new KeyNotFoundException("nie ma obiektu " + name);
        return go;
    }

    static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    public static Transform Find(Transform t, string name)
    {
        if (t.name == name) return t;
        for (int i = 0; i < t.childCount; i++)
        {
            Transform f = Find(t.GetChild(i), name);
            if (f != null) return f;
        }
        return null;
    }

    public Transform Face(string name) { return Find(Get(name).transform, "GBFace"); }

    // Postac stojaca przodem do +z (prawe ramie przy +x).
    static GameObject MakeActor(string name, bool head)
    {
        GameObject go = new GameObject(name);
        go.AddComponent<Actor>();
        Transform cols = Node("colliders", go.transform, Vector3.zero);
        if (head)
        {
            Transform h = Node("actor_head_collider", cols, new Vector3(0f, 1.55f, 0f));
            h.localRotation = Quaternion.Euler(0f, 90f, 90f);       // osie kosci inne niz swiata
            h.gameObject.AddComponent<SphereCollider>().radius = 0.12f;
        }
        Node("actor_chest_collider", cols, new Vector3(0f, 1.25f, 0f)).gameObject.AddComponent<Rigidbody>();
        Node("actor_leftHand_collider", cols, new Vector3(-0.45f, 0.95f, 0f)).gameObject.AddComponent<Rigidbody>();
        Node("actor_rightHand_collider", cols, new Vector3(0.45f, 0.95f, 0f)).gameObject.AddComponent<Rigidbody>();
        Node("actor_hips_collider", cols, new Vector3(0f, 0.9f, 0f));
        Node("actor_leftArm_collider", cols, new Vector3(-0.3f, 1.3f, 0f));
        Node("actor_rightArm_collider", cols, new Vector3(0.3f, 1.3f, 0f));
        Transform mesh = Node("mesh", go.transform, Vector3.zero);
        if (head)
        {
            // Glowa: gesta kula wierzcholkow o srednicy collidera, troche wyzej i do przodu.
            List<Vector3> v = new List<Vector3>();
            for (int i = 1; i < 48; i++)
                for (int j = 0; j < 96; j++)
                {
                    float th = i * Mathf.Deg2Rad * 180f / 48f, ph = j * Mathf.Deg2Rad * 360f / 96f;
                    v.Add(new Vector3(0f, 1.61f, 0.03f) + new Vector3(Mathf.Sin(th) * Mathf.Cos(ph), Mathf.Cos(th), Mathf.Sin(th) * Mathf.Sin(ph)) * 0.12f);
                }
            SkinnedMeshRenderer sr = Node("actor_head_skinnedMesh", mesh, Vector3.zero).gameObject.AddComponent<SkinnedMeshRenderer>();
            sr.sharedMesh = new Mesh { vertices = v.ToArray() };
        }
        Node("voice", go.transform, new Vector3(0f, 1.5f, 0f)).gameObject.AddComponent<AudioSource>();
        return go;
    }

    static Transform Node(string name, Transform parent, Vector3 pos)
    {
        Transform t = new GameObject(name).transform;
        t.SetParent(parent, false);
        t.localPosition = pos;
        return t;
    }

    // Twarz widziana z przodu: kazda widoczna czesc to litera w jej miejscu (x, y) na kratce.
    public string Show(string name)
    {
        Transform face = Face(name);
        if (face == null) return name + ": brak twarzy\n";
        if (!face.gameObject.activeSelf) return name + ": twarz ukryta\n";
        StringBuilder sb = new StringBuilder(name + ": twarz widoczna\n");
        List<Transform> seen = new List<Transform>();
        float top = -1e9f, bottom = 1e9f;
        for (int i = 0; i < face.childCount; i++)
        {
            Transform p = face.GetChild(i);
            if (!p.GetComponent<Renderer>().enabled) continue;
            seen.Add(p);
            top = Mathf.Max(top, p.localPosition.y);
            bottom = Mathf.Min(bottom, p.localPosition.y);
        }
        int rows = (int)((top - bottom) / 0.03f) + 3;
        char[,] grid = new char[rows, 21];
        for (int r = 0; r < rows; r++) for (int c = 0; c < 21; c++) grid[r, c] = '.';
        for (int k = 0; k < parts.Length; k++)
            foreach (Transform p in seen)
            {
                if (!p.name.StartsWith(parts[k])) continue;
                int r = (int)Math.Round((top - p.localPosition.y) / 0.03f) + 1, c = (int)Math.Round(-p.localPosition.x / 0.04f) + 10;
                if (c >= 0 && c < 21) grid[r, c] = "MZJGDB"[k];
            }
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < 21; c++) sb.Append(grid[r, c]);
            sb.Append('\n');
        }
        return sb.ToString();
    }
}
