// Stand-in of the game and of BepInEx's loader: builds a scene with the game's Dancing Lights props
// on a ground box, loads the plug-in as BepInEx does, runs frames of 1/60 s, reports the scene, then
// quits as the game does. Not the game.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

public static class Game {
    /// <summary>The prop mesh's longest (x) extent, sized so that each orb is 0.045 m (1.772 in) across.</summary>
    public const float Length = .045f / .0702f;
    public const float FrameTime = 1f / 60f;
    /// <summary>Where the asset's six orbs sit, as fractions of its bounds.</summary>
    static readonly Vector3[] orbFractions = {
        new Vector3(0.035103f,0.554926f,0.501153f),new Vector3(0.276033f,0.921862f,0.950844f),
        new Vector3(0.730555f,0.583151f,0.950844f),new Vector3(0.964897f,0.385570f,0.501153f),
        new Vector3(0.714086f,0.075086f,0.049156f),new Vector3(0.274386f,0.385570f,0.051463f)};

    public static int Main(string[] args) {
        int props = 1; float seconds = 10, removePropAt = -1; bool unreadable = false, candidate = false;
        for (int i = 0; i < args.Length; i++) {
            switch (args[i]) {
                case "--props": props = int.Parse(args[++i]); break;
                case "--seconds": seconds = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--remove-prop-at": removePropAt = float.Parse(args[++i], CultureInfo.InvariantCulture); break;
                case "--unreadable": unreadable = true; break;
                case "--candidate": candidate = true; break;
                case "--without-shader": Engine.Shaders.Remove(args[++i]); break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }
        var scene = Build(props, unreadable, candidate);
        var manager = LoadPlugin();
        if (removePropAt >= 0 && removePropAt < seconds) { Run(removePropAt); UnityEngine.Object.Destroy(scene[0]); Run(seconds - removePropAt); }
        else Run(seconds);
        Console.Write(Report(scene));
        Console.WriteLine("Quitting.");
        UnityEngine.Object.Destroy(manager); Run(FrameTime);
        Console.Write(Report(scene));
        return 0;
    }

    /// <summary>The ground box, its top at y=0, and the props 3 m apart on it.</summary>
    public static List<GameObject> Build(int props, bool unreadable, bool candidate) {
        var ground = GameObject.CreatePrimitive(PrimitiveType.Cube); ground.name = "Ground";
        ground.transform.localScale = new Vector3(200, 1, 200); ground.transform.position = new Vector3(0, -.5f, 0);
        var scene = new List<GameObject>();
        for (int i = 0; i < props; i++) scene.Add(AddProp(new Vector3(3 * i, 0, 0), unreadable));
        if (candidate) Place("Dancing Lights (broken)", new Mesh { name = "Dancing Lights (broken)" }, new Vector3(0, 0, -3));
        return scene;
    }

    public static GameObject AddProp(Vector3 position, bool unreadable) {
        var mesh = PropMesh(); if (unreadable) mesh.UploadMeshData(true);
        return Place("Dancing Lights", mesh, position);
    }

    static GameObject Place(string name, Mesh mesh, Vector3 position) {
        var go = new GameObject(name); go.transform.position = position;
        go.AddComponent<MeshFilter>().sharedMesh = mesh; go.AddComponent<MeshRenderer>();
        return go;
    }

    /// <summary>
    /// Loads the plug-in as BepInEx's chainloader does: one manager GameObject holding the plug-in.
    /// </summary>
    public static GameObject LoadPlugin() {
        var manager = new GameObject("BepInEx_Manager");
        manager.AddComponent<RegularDancingLightsRuntime>();
        return manager;
    }

    public static void Run(float seconds) {
        for (int i = 0; i < Math.Round(seconds / FrameTime); i++) Engine.Frame(FrameTime);
    }

    /// <summary>
    /// The game's Dancing Lights asset: six UV-sphere orbs, each with UVs inside its own cell of the
    /// texture, and an ellipsoid body that fills the bounds, with UVs outside all six cells.
    /// 3858 vertices, 7096 triangles in one sub-mesh; its bounds are 1 : 0.58344 : 0.71413 in x:y:z.
    /// </summary>
    public static Mesh PropMesh() {
        var size = new Vector3(Length, .58344f * Length, .71413f * Length);
        var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
        for (int i = 0; i < 6; i++)
            Sphere(vertices, uv, triangles, Vector3.Scale(size, orbFractions[i]), Vector3.one * (.0351f * Length), 12, 24,
                new Vector2(i % 4 * .25f + .01f, i < 4 ? .52f : .02f), new Vector2(.2f, .46f));
        Sphere(vertices, uv, triangles, size * .5f, size * .5f, 35, 52, new Vector2(.99f, .5f), new Vector2(0, 0));
        return new Mesh { name = "Dancing Lights", vertices = vertices.ToArray(), uv = uv.ToArray(), triangles = triangles.ToArray() };
    }

    static void Sphere(List<Vector3> vertices, List<Vector2> uv, List<int> triangles, Vector3 center, Vector3 radii, int rings, int segments, Vector2 uvMin, Vector2 uvSize) {
        int start = vertices.Count;
        for (int i = 0; i <= rings; i++) for (int j = 0; j <= segments; j++) {
            float latitude = Mathf.PI * i / rings, longitude = 2 * Mathf.PI * j / segments;
            vertices.Add(center + Vector3.Scale(radii, new Vector3(Mathf.Sin(latitude) * Mathf.Cos(longitude), Mathf.Cos(latitude), Mathf.Sin(latitude) * Mathf.Sin(longitude))));
            uv.Add(new Vector2(uvMin.x + uvSize.x * j / segments, uvMin.y + uvSize.y * i / rings));
        }
        for (int i = 0; i < rings; i++) for (int j = 0; j < segments; j++) {
            int a = start + i * (segments + 1) + j, b = a + segments + 1;
            triangles.AddRange(new[] { a, b, a + 1, a + 1, b, b + 1 });
        }
    }

    /// <summary>Each remaining prop with its renderer and effect, and each orb with its height, mist and sparks.</summary>
    public static string Report(List<GameObject> scene) {
        var s = new StringBuilder();
        var buffer = new ParticleSystem.Particle[1000];
        for (int i = 0; i < scene.Count; i++) {
            if (scene[i] == null) continue;
            var orbs = scene[i].GetComponentsInChildren<Light>();
            s.AppendLine($"prop {i} at {scene[i].transform.position}: renderer enabled={scene[i].GetComponent<MeshRenderer>().enabled}; effect {(orbs.Length > 0 ? "attached, " + orbs.Length + " orbs" : "not attached")}");
            foreach (var orb in orbs) {
                s.Append(FormattableString.Invariant($"  {orb.name} at {orb.transform.position}, {orb.transform.position.y:F3} m above the ground"));
                foreach (var ps in orb.GetComponentsInChildren<ParticleSystem>()) {
                    int n = ps.GetParticles(buffer); var alphas = buffer.Take(n).Select(p => p.startColor.a).DefaultIfEmpty();
                    s.Append(ps.name.Contains("mist") ? FormattableString.Invariant($"; {n} mist puffs, alpha {alphas.Min():F2}..{alphas.Max():F2}") : $"; {n} sparks");
                }
                s.AppendLine();
            }
        }
        s.AppendLine("effect roots in the scene: " + UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name == "SV_RegularDancingLights_EffectsOnly"));
        return s.ToString();
    }
}
