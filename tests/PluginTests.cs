using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

// The stand-in's scene and time are global.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class PluginTests {
    /// <summary>
    /// Clearance works out to .0225 + .1016 = .1241, the lowest height an orb may reach above the
    /// ground beneath it; Tolerance allows 0.001 of float error.
    /// </summary>
    const float Clearance = .045f / 2 + 4 * .0254f, Tolerance = 1e-3f;
    readonly StringWriter log = new StringWriter();

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh log and a reset scene;
    /// Console.SetOut routes everything the plug-in prints into that log.
    /// </summary>
    public PluginTests() { Engine.Reset(); Console.SetOut(log); }

    /// <summary>
    /// Regex.Escape makes the text match literally, so this counts the non-overlapping occurrences
    /// in all output captured so far.
    /// </summary>
    int Count(string text) => Regex.Matches(log.ToString(), Regex.Escape(text)).Count;
    /// <summary>
    /// An orb is found by its Light: this is the transform of every Light under the prop, in
    /// depth-first order.
    /// </summary>
    static Transform[] Orbs(GameObject prop) => prop.GetComponentsInChildren<Light>().Select(l => l.transform).ToArray();
    /// <summary>
    /// Single fails the test unless exactly one particle system under the orb has that name.
    /// </summary>
    static ParticleSystem Child(Transform orb, string name) => orb.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == name);

    [Fact]
    public void Load_logs_the_banner() {
        Game.LoadPlugin();
        Assert.Contains("[Info   :Shattered Vale Dancing Lights White Orbs] Dancing Lights V6.31: white orbs, black wisps, no projectile volley.", log.ToString());
    }

    [Fact]
    public void Replace_hides_readable_and_unreadable_props_behind_eight_orbs() {
        var props = Game.Build(2, false, false);
        // Makes the second mesh unreadable before the plug-in loads, so both a readable and an
        // unreadable mesh must be recognised.
        props[1].GetComponent<MeshFilter>().sharedMesh.UploadMeshData(true);
        Game.LoadPlugin(); Game.Run(35);
        foreach (var prop in props) {
            Assert.False(prop.GetComponent<MeshRenderer>().enabled);
            var orbs = Orbs(prop);
            Assert.Equal(8, orbs.Length);
            Assert.All(orbs, orb => {
                Assert.Single(orb.GetComponentsInChildren<MeshRenderer>(), r => r.name == "Orb core" && r.sharedMaterial != null);
                // A non-empty particle list shows that each trail is playing and has emitted.
                Assert.True(Child(orb, "Spark trail").GetParticles(new ParticleSystem.Particle[180]) > 0);
                Assert.True(Child(orb, "Tapered trail mist").GetParticles(new ParticleSystem.Particle[180]) > 0);
            });
        }
        // Each message is expected once per prop, not once per frame.
        Assert.Equal(2, Count("V5.4 effects attached: mesh=Dancing Lights"));
        Assert.Equal(2, Count("Regular V6.31 scan:"));
    }

    [Fact]
    public void Replace_warns_once_about_an_unmatched_candidate() {
        Game.Build(0, false, true); Game.LoadPlugin(); Game.Run(7);
        // Seven frames pass, yet the warning must appear exactly once.
        Assert.Equal(1, Count("Unmatched candidate: Dancing Lights (broken)"));
    }

    [Fact]
    public void Replace_refuses_meshes_that_only_share_the_counts() {
        var props = Game.Build(2, false, false);
        var readable = props[0].GetComponent<MeshFilter>().sharedMesh;
        // Both meshes keep their vertex and index counts: the first gets new all-zero UVs, the
        // second is stretched by 1.2 in y and made unreadable, so only their contents differ.
        readable.uv = new Vector2[readable.vertexCount];
        var stretched = props[1].GetComponent<MeshFilter>().sharedMesh;
        stretched.vertices = stretched.vertices.Select(v => new Vector3(v.x, v.y * 1.2f, v.z)).ToArray(); stretched.UploadMeshData(true);
        Game.LoadPlugin(); Game.Run(1);
        Assert.Equal(2, Count("Unmatched candidate: Dancing Lights"));
        Assert.All(props, p => Assert.Empty(Orbs(p)));
    }

    [Fact]
    public void Replace_leaves_a_disabled_renderer_alone_until_it_is_enabled() {
        var prop = Game.Build(1, false, false)[0]; var renderer = prop.GetComponent<MeshRenderer>(); renderer.enabled = false;
        Game.LoadPlugin(); Game.Run(5);
        Assert.Empty(Orbs(prop));
        // Once the renderer is enabled, the plug-in must take the prop within two frames and
        // disable the renderer again.
        renderer.enabled = true; Game.Run(2);
        Assert.Equal(8, Orbs(prop).Length);
        Assert.False(renderer.enabled);
    }

    [Fact]
    public void Dance_moves_the_orbs_and_keeps_them_clear_of_the_ground() {
        var prop = Game.Build(1, false, false)[0]; Game.LoadPlugin(); Game.Run(1);
        var before = Orbs(prop).Select(o => o.position).ToArray();
        for (int frame = 0; frame < 240; frame++) {
            Engine.Frame(Game.FrameTime);
            // Clearance is checked on every frame, not only at the end.
            Assert.All(Orbs(prop), o => Assert.True(o.position.y >= Clearance - Tolerance));
        }
        // Zip pairs orbs by index, which relies on Orbs keeping the same order; each orb must end
        // more than 0.01 from where it started.
        Assert.All(Orbs(prop).Zip(before), o => Assert.True(Vector3.Distance(o.First.position, o.Second) > .01f));
    }

    [Fact]
    public void Dance_stands_on_raised_ground_but_not_on_the_prop() {
        const float top = .04f;
        var props = Game.Build(2, false, false);
        GameObject Slab(GameObject prop) {
            var slab = GameObject.CreatePrimitive(PrimitiveType.Cube);
            // The slab's centre sits top/2 above the prop and its height is top, so its upper face
            // is .04 above the prop.
            slab.transform.localScale = new Vector3(2.8f, top, 2.8f); slab.transform.position = prop.transform.position + new Vector3(Game.Length / 2, top / 2, .25f);
            return slab;
        }
        // Parented with worldPositionStays true, this slab keeps its place but becomes part of the
        // first prop, so those orbs must still come down to Clearance; the free second slab counts
        // as ground and raises the floor to .04 + .1241 = .1641.
        Slab(props[0]).transform.SetParent(props[0].transform, true);
        Slab(props[1]);
        Game.LoadPlugin();
        float lowest = float.MaxValue;
        for (int frame = 0; frame < 480; frame++) {
            Engine.Frame(Game.FrameTime);
            lowest = Math.Min(lowest, Orbs(props[0]).Min(o => o.position.y));
            Assert.All(Orbs(props[1]), o => Assert.True(o.position.y >= top + Clearance - Tolerance));
        }
        // lowest is the minimum over 480 frames, so the orbs must actually reach the floor, not
        // merely stay above it.
        Assert.InRange(lowest, Clearance - Tolerance, Clearance + Tolerance);
    }

    [Fact]
    public void Mist_is_transparent_on_its_orb_and_opaque_clear_of_it() {
        var prop = Game.Build(1, false, false)[0]; Game.LoadPlugin(); Game.Run(1);
        var orb = Orbs(prop)[0]; var mist = Child(orb, "Tapered trail mist");
        ParticleSystem.Particle Puff(Vector3 at) => new ParticleSystem.Particle { position = at, startSize = .2f, remainingLifetime = 3, startColor = Color.black };
        // Two black puffs, one at the orb and one a unit away in x; a remainingLifetime of 3
        // outlives the frame, and the stub's step appends new emissions after them.
        mist.SetParticles(new[] { Puff(orb.position), Puff(orb.position + new Vector3(1, 0, 0)) }, 2);
        Engine.Frame(Game.FrameTime);
        var puffs = new ParticleSystem.Particle[180]; mist.GetParticles(puffs);
        // Alpha is compared to three decimal places: 0 on the orb, .85 a unit away.
        Assert.Equal(0f, puffs[0].startColor.a, 3);
        Assert.Equal(.85f, puffs[1].startColor.a, 3);
    }

    [Fact]
    public void Cleanup_forgets_the_effect_of_a_removed_prop() {
        var props = Game.Build(2, false, false); Game.LoadPlugin(); Game.Run(5);
        // Destroy takes effect at the end of the frame and removes the prop's children with it.
        UnityEngine.Object.Destroy(props[0]); Game.Run(27);
        Assert.True(props[0] == null);
        Assert.Equal(8, Orbs(props[1]).Length);
        // The status line must count only the surviving prop's attachment.
        Assert.Contains("; 1 active attachments; scan 16", log.ToString());
    }

    [Fact]
    public void Cleanup_gives_the_renderer_back_when_the_effect_is_removed() {
        var prop = Game.Build(1, false, false)[0]; Game.LoadPlugin(); Game.Run(1);
        // The game parks the prop and strips its children.
        prop.SetActive(false); UnityEngine.Object.Destroy(Orbs(prop)[0].parent.gameObject); Game.Run(2);
        // The inactive prop's components are skipped by FindObjectsOfType, yet the renderer must
        // still be handed back once the effect is gone.
        Assert.True(prop.GetComponent<MeshRenderer>().enabled);
        Assert.Empty(Orbs(prop));
    }

    [Fact]
    public void Shaders_fall_back_to_sprites_default() {
        Engine.Shaders.Remove("Unlit/Color");
        var prop = Game.Build(1, false, false)[0]; Game.LoadPlugin(); Game.Run(1);
        // With Unlit/Color removed, the log must name Sprites/Default first.
        Assert.Contains("Effects shaders: Sprites/Default / Legacy Shaders/Particles/Additive", log.ToString());
        Assert.Equal(8, Orbs(prop).Length);
    }

    [Fact]
    public void Shaders_missing_keep_the_original_until_they_are_there() {
        Engine.Shaders.Remove("Unlit/Color"); Engine.Shaders.Remove("Sprites/Default");
        var props = Game.Build(2, false, false); Game.LoadPlugin(); Game.Run(5);
        // Two messages for two props: each prop is refused once, not once per frame.
        Assert.Equal(2, Count("Required effect shaders unavailable; original retained."));
        Assert.All(props, p => { Assert.True(p.GetComponent<MeshRenderer>().enabled); Assert.Empty(Orbs(p)); });
        // Adding the shader back mid-run must let the replacement go ahead on later frames.
        Engine.Shaders.Add("Sprites/Default"); Game.Run(2);
        Assert.All(props, p => Assert.Equal(8, Orbs(p).Length));
    }

    [Fact]
    public void Unload_restores_the_renderer_and_destroys_what_the_plugin_made() {
        var prop = Game.Build(1, false, false)[0]; var manager = Game.LoadPlugin(); Game.Run(1);
        var orb = Orbs(prop)[0];
        var core = orb.GetComponentsInChildren<MeshRenderer>().Single().sharedMaterial;
        var spark = Child(orb, "Spark trail").GetComponent<ParticleSystemRenderer>().sharedMaterial;
        var mist = Child(orb, "Tapered trail mist").GetComponent<ParticleSystemRenderer>().sharedMaterial;
        // Collected before the destroy, because afterwards the == checks below are the only way to
        // see them: the orb's parent object and the materials and textures of the core and both
        // trails.
        var made = new UnityEngine.Object[] { orb.parent.gameObject, core, spark, spark.mainTexture, mist, mist.mainTexture };
        // One frame runs the deferred destroys of the manager and of what it made.
        UnityEngine.Object.Destroy(manager); Engine.Frame(Game.FrameTime);
        Assert.True(prop.GetComponent<MeshRenderer>().enabled);
        Assert.All(made, o => Assert.True(o == null));
    }
}
