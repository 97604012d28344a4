/*
 * Replaces the rendered model of a recognised six-orb mesh with eight animated glowing orbs, each
 * trailing black spark particles and tapered black mist and lit by a point light. Every two
 * seconds Scan fingerprints each MeshFilter's mesh with Matches and, on a hit, Attach hides the
 * original renderer and builds an effect root under it, keyed by the filter's instance ID in the
 * attached dictionary. Update moves each orb along Perlin-noise drift with periodic hops, clamped
 * above the highest walkable collider, and LateUpdate then fades each mist puff by its distance
 * from its orb. Shared materials are created lazily on the first match, and OnDestroy restores the
 * hidden renderers and frees those materials. Further helpers build a helical ember flight that
 * leaves falling, twinkling residue, drawn through particle systems fed by hand.
 */
using BepInEx;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Marks the class as a BepInEx plugin, so the loader adds it as a component and Unity calls its
/// Awake, Update, LateUpdate and OnDestroy.
/// </summary>
[BepInPlugin("shatteredvale.dancinglights.whiteorbs", "Shattered Vale Dancing Lights White Orbs", "0.31.0")]
public sealed class RegularDancingLightsRuntime : BaseUnityPlugin {
    /// <summary>
    /// Alpha for trail mist puffs once they have fully cleared their orb in LateUpdate; it also
    /// sets the mist's start colour.
    /// </summary>
    private const float MistOpacity = 0.85f;
    /// <summary>
    /// Reference size in inches: each orb's world diameter divided by this gives world units per
    /// inch, which scales hop height, ground clearance and the ember "foot".
    /// </summary>
    private const float OrbDiameterInches = 1.7720f;
    private const float GroundClearanceInches = 4.0f;
    private const int EmberCapacity = 24;
    /// <summary>
    /// Cap on stored residue points, also the size of the sparkle buffer and the residue particle
    /// systems, so SetParticles never writes past a buffer.
    /// </summary>
    private const int ResidueCapacity = 4800;
    /// <summary>
    /// Number of embers UpdateEmbers launches per effect, counted through Effect.nextEmberOrb.
    /// </summary>
    private const int VolleyShots = 12;
    /// <summary>
    /// Flight-time step between ember samples; each sample is one collision check and one residue
    /// deposit.
    /// </summary>
    private const float SampleStep = 0.001666667f;

    /// <summary>
    /// Per-axis fractions of the mesh bounds, used only by the non-readable fallback in Matches:
    /// each center is bounds.min plus the bounds size scaled by one entry.
    /// </summary>
    private static readonly Vector3[] centers = new[]{
        new Vector3(0.035103f,0.554926f,0.501153f),new Vector3(0.276033f,0.921862f,0.950844f),
        new Vector3(0.730555f,0.583151f,0.950844f),new Vector3(0.964897f,0.385570f,0.501153f),
        new Vector3(0.714086f,0.075086f,0.049156f),new Vector3(0.274386f,0.385570f,0.051463f)};
    /// <summary>
    /// One colour per orb, eight to cover the two orbs added by ExpandToEight; used for the core's
    /// _Color and the point light.
    /// </summary>
    private static readonly Color[] colors = new[]{Color.white,Color.white,Color.white,Color.white,Color.white,Color.white,Color.white,Color.white};

    /// <summary>
    /// Everything built for one matched mesh: the hidden original renderer, the effect root and
    /// per-orb transforms, particle systems, sizes and motion seeds.
    /// </summary>
    private sealed class Effect {
        public MeshRenderer original;
        public GameObject root;
        public readonly Transform[] orbs = new Transform[8];
        /// <summary>
        /// Orb positions in the root's local space, which is the mesh's own space, after the
        /// horizontal spread in Attach.
        /// </summary>
        public readonly Vector3[] bases = new Vector3[8];
        /// <summary>
        /// Orb diameter in mesh units, used for local motion amplitudes and core scale.
        /// </summary>
        public float diameter;
        public readonly ParticleSystem[] mist = new ParticleSystem[8];
        /// <summary>
        /// Orb diameter in world units (mesh diameter times the largest lossy scale, at least
        /// .005); particle sizes and inch conversions use this.
        /// </summary>
        public readonly float[] worldDiameter = new float[8];
        public readonly ParticleSystem[] sparks = new ParticleSystem[8];
        /// <summary>
        /// Enabled state of the original renderer before hiding, restored on cleanup or when Attach
        /// fails.
        /// </summary>
        public bool originalEnabled;
        public ParticleSystem emberSystem;
        public ParticleSystem emberMistSystem;
        public ParticleSystem emberSparkleSystem;
        public readonly ParticleSystem.Particle[] emberSparkleBuffer = new ParticleSystem.Particle[ResidueCapacity];
        /// <summary>
        /// Sized 180 to equal the trail mist's maxParticles, so GetParticles in LateUpdate never
        /// truncates.
        /// </summary>
        public readonly ParticleSystem.Particle[] mistBuffer = new ParticleSystem.Particle[180];
        public readonly ParticleSystem.Particle[] sparkBuffer = new ParticleSystem.Particle[180];
        public ParticleSystem.Particle[] emberMistBuffer;
        /// <summary>
        /// Holds at most EmberCapacity entries, matching the cap DetachSpark puts on the embers
        /// list.
        /// </summary>
        public readonly ParticleSystem.Particle[] emberBuffer = new ParticleSystem.Particle[EmberCapacity];
        public readonly List<FallingEmber> embers = new List<FallingEmber>();
        public readonly List<Residue> residue = new List<Residue>(ResidueCapacity);
        /// <summary>
        /// Per-orb offsets into Perlin noise, so the eight orbs follow unrelated paths.
        /// </summary>
        public readonly float[] motionSeeds = new float[8];
        /// <summary>
        /// Counts launched embers: it picks the launch quadrant and caps a volley at VolleyShots.
        /// </summary>
        public int nextEmberOrb;
        public float nextEmberTime;
    }
    /// <summary>
    /// A projectile following the helix computed by Flight; position is its last sample that passed
    /// the collision check.
    /// </summary>
    private sealed class FallingEmber {
        public Vector3 origin, axis, u, v, position;
        public float age, duration, speed, radius, turns, size, foot, nextSample, phase;
    }
    /// <summary>
    /// A point left along an ember's path: it stays put for hold seconds, then drifts and sinks
    /// while shrinking over fall seconds.
    /// </summary>
    private sealed class Residue {
        public Vector3 position, drift;
        public float born, hold, fall, size, foot, phase;
        public uint seed;
    }
    /// <summary>
    /// Keyed by MeshFilter instance ID, so a filter that is already attached is skipped on later
    /// scans.
    /// </summary>
    private readonly Dictionary<int, Effect> attached = new Dictionary<int, Effect>();
    /// <summary>
    /// Instance IDs already logged, so a warning or error appears once per object instead of on
    /// every two-second scan.
    /// </summary>
    private readonly HashSet<int> reported = new HashSet<int>();
    /// <summary>
    /// Preallocated buffer for ground raycasts; if it fills up, UpdateOrbPosition switches to
    /// RaycastAll.
    /// </summary>
    private readonly RaycastHit[] groundHits = new RaycastHit[32];
    private readonly System.Random emberRandom = new System.Random();
    /// <summary>
    /// Times on the unscaled clock for the next scan and the next summary log line.
    /// </summary>
    private float nextScan, nextSummary;
    private int scanCount;
    private Material coreMat, particleMat, mistMat, blackSparkMat, emberMistMat;
    private Texture2D softTexture, mistTexture, emberMistTexture;
    private void Awake(){ Logger.LogInfo("Dancing Lights V6.31: white orbs, black wisps, no projectile volley."); }
    /// <summary>
    /// Builds the five shared materials and three textures on first use and returns true at once
    /// afterwards; it returns false before creating anything if no usable shader is found.
    /// </summary>
    private bool MaterialsReady(){
        if(coreMat!=null && particleMat!=null && mistMat!=null && blackSparkMat!=null && emberMistMat!=null) return true;
        // Each shader falls back to Sprites/Default when missing or unsupported on the current
        // graphics device.
        Shader core=Shader.Find("Unlit/Color"); if(core==null || !core.isSupported) core=Shader.Find("Sprites/Default");
        Shader particle=Shader.Find("Legacy Shaders/Particles/Additive"); if(particle==null || !particle.isSupported) particle=Shader.Find("Sprites/Default");
        Shader mistShader=Shader.Find("Legacy Shaders/Particles/Alpha Blended"); if(mistShader==null || !mistShader.isSupported) mistShader=Shader.Find("Sprites/Default");
        if(core==null || particle==null || mistShader==null || !core.isSupported || !particle.isSupported || !mistShader.isSupported) return false;
        coreMat=new Material(core); particleMat=new Material(particle); softTexture=new Texture2D(64,64,TextureFormat.RGBA32,false);
        // Soft round sprite: alpha is (1 - distance from centre)^2.2, so alpha is about .22
        // halfway out and 0 at the rim and corners.
        for(int y=0;y<64;y++) for(int x=0;x<64;x++){ float u=(x-31.5f)/31.5f,v=(y-31.5f)/31.5f,a=Mathf.Pow(Mathf.Clamp01(1f-Mathf.Sqrt(u*u+v*v)),2.2f); softTexture.SetPixel(x,y,new Color(1,1,1,a)); }
        softTexture.Apply(); particleMat.mainTexture=softTexture; if(particleMat.HasProperty("_TintColor"))particleMat.SetColor("_TintColor",Color.white); if(particleMat.HasProperty("_Color"))particleMat.SetColor("_Color",Color.white);
        // Black sparks use the alpha-blended shader rather than the additive one, because additive
        // blending cannot darken the scene; they share the spark render queue.
        blackSparkMat=new Material(mistShader); blackSparkMat.mainTexture=softTexture; blackSparkMat.renderQueue=particleMat.renderQueue; if(blackSparkMat.HasProperty("_TintColor"))blackSparkMat.SetColor("_TintColor",Color.white); if(blackSparkMat.HasProperty("_Color"))blackSparkMat.SetColor("_Color",Color.white);
        // One queue below the sparks, so the mist draws before them and the sparks show over it.
        mistMat=new Material(mistShader); mistMat.renderQueue=particleMat.renderQueue-1; if(mistMat.HasProperty("_TintColor"))mistMat.SetColor("_TintColor",Color.white); if(mistMat.HasProperty("_Color"))mistMat.SetColor("_Color",Color.white);
        mistTexture=new Texture2D(128,128,TextureFormat.RGBA32,false);
        emberMistTexture=new Texture2D(128,128,TextureFormat.RGBA32,false); emberMistMat=new Material(mistShader); emberMistMat.renderQueue=mistMat.renderQueue; if(emberMistMat.HasProperty("_TintColor"))emberMistMat.SetColor("_TintColor",Color.white); if(emberMistMat.HasProperty("_Color"))emberMistMat.SetColor("_Color",Color.white);
        // Both textures share an alpha built from a circular falloff times Perlin-noise streaks.
        // The trail mist texture is pure black, while the residue texture lightens to grey toward
        // the rim where the noise is strongest.
        for(int y=0;y<128;y++) for(int x=0;x<128;x++){ float u=x/127f,v=y/127f,nx=2f*u-1f,ny=2f*v-1f; float edge=Mathf.Pow(Mathf.Clamp01(1f-nx*nx-ny*ny),2f); float width=Mathf.PerlinNoise(u*4f+17f,v*4f+9f)-.5f; float centre=Mathf.PerlinNoise(u*5f+width*1.6f+31f,v*8f+12f); float eddy=Mathf.PerlinNoise(u*13f+width*2f+7f,v*21f+19f); float taper=Mathf.Pow(Mathf.Clamp01(1f-Mathf.Abs(2f*centre-1f)),3f); float a=edge*Mathf.Clamp01(1.65f*(.08f+.92f*taper)*(.18f+1.30f*eddy)); mistTexture.SetPixel(x,y,new Color(0,0,0,a)); float radial=Mathf.Sqrt(nx*nx+ny*ny), footEdge=Mathf.SmoothStep(0f,1f,Mathf.Clamp01((radial-.20f)/.48f)), ash=Mathf.Pow(Mathf.Clamp01(taper),2f)*Mathf.SmoothStep(0f,1f,Mathf.Clamp01((eddy-.30f)/.45f)); float dark=.015f+.48f*footEdge*ash; emberMistTexture.SetPixel(x,y,new Color(dark,dark,dark,a)); }
        mistTexture.Apply(); mistMat.mainTexture=mistTexture; emberMistTexture.Apply(); emberMistMat.mainTexture=emberMistTexture;
        Logger.LogInfo("Effects shaders: "+core.name+" / "+particle.name+" / mist: "+mistShader.name+"; mist opacity="+MistOpacity+"; mist queue="+mistMat.renderQueue+"; spark queue="+particleMat.renderQueue);
        return true;
    }
    /// <summary>
    /// Fingerprints a mesh and, on success, returns six orb centers in mesh space plus their mean
    /// diameter. Cheap checks run first: vertex range, triangle topology, exact total index count
    /// and bounds proportions.
    /// </summary>
    private bool Matches(Mesh m, out Vector3[] positions, out float diameter){
        positions=null; diameter=0; if(m==null || m.vertexCount<3000 || m.vertexCount>23000) return false;
        ulong indices=0; for(int i=0;i<m.subMeshCount;i++){ if(m.GetTopology(i)!=MeshTopology.Triangles) return false; indices+=m.GetIndexCount(i);} if(indices!=21288ul) return false;
        // Sorting the three extents makes the aspect test independent of axis order:
        // smallest/largest and middle/largest must each be within .035 of fixed ratios.
        var s=m.bounds.size; var a=new[]{s.x,s.y,s.z}; Array.Sort(a); if(a[2]<=0 || Mathf.Abs(a[0]/a[2]-.58344f)>.035f || Mathf.Abs(a[1]/a[2]-.71413f)>.035f) return false;
        // Reading vertices and UVs is only possible on readable meshes; non-readable ones go to
        // the fallback below.
        if(m.isReadable){
            var v=m.vertices; var uv=m.uv;
            if(uv.Length==v.Length){
                var actual=new Vector3[6]; var diam=new float[6]; bool ok=true;
                for(int i=0;i<6;i++){
                    // UV rectangle i sits in a four-column grid: orbs 0-3 fill the upper row (v
                    // .52-.98) and orbs 4-5 the first two columns of the lower row, each about a
                    // fifth of the width wide.
                    int col=i%4; float minU=col*.25f+.0078125f, maxU=col*.25f+.2109375f;
                    float minV=i<4?.515625f:.015625f,maxV=i<4?.984375f:.484375f; int c=0; Bounds cb=new Bounds();
                    // Grows a bounds around every vertex whose UV falls inside the rectangle,
                    // allowing .0005 of slack at each edge.
                    for(int j=0;j<uv.Length;j++) if(uv[j].x>=minU-.0005f && uv[j].x<=maxU+.0005f && uv[j].y>=minV-.0005f && uv[j].y<=maxV+.0005f){ if(c==0) cb=new Bounds(v[j],Vector3.zero); else cb.Encapsulate(v[j]); c++; }
                    // Each region needs 100-4000 vertices, a mean size of 5.5%-8.5% of the largest
                    // extent, and each axis within 12% of that mean, so roughly a sphere. With a
                    // largest extent of 2, d must lie between .11 and .17.
                    float d=(cb.size.x+cb.size.y+cb.size.z)/3f; if(c<100 || c>4000 || d<a[2]*.055f || d>a[2]*.085f || Mathf.Abs(cb.size.x-d)>d*.12f || Mathf.Abs(cb.size.y-d)>d*.12f || Mathf.Abs(cb.size.z-d)>d*.12f){ok=false;break;}
                    actual[i]=cb.center; diam[i]=d;
                }
                // Every pair of centers must be at least 20% of the largest extent apart, which
                // rejects overlapping regions; the diameter returned is the average of the six.
                if(ok){ for(int i=0;i<6;i++) for(int j=i+1;j<6;j++) if(Vector3.Distance(actual[i],actual[j])<a[2]*.2f)ok=false; if(ok){positions=actual; for(int i=0;i<6;i++) diameter+=diam[i]/6f; return true;} }
            }
        }

        // Fallback for non-readable meshes: the six centers are taken as fixed fractions of the
        // bounds, which avoids failing permanently on a compressed/non-readable asset.
        if(m.isReadable || indices!=21288ul || s.x<=0 || Mathf.Abs(s.y/s.x-.58344f)>.035f || Mathf.Abs(s.z/s.x-.71413f)>.035f) return false;
        // This check uses y/x and z/x unsorted, so the fallback also requires x to be the longest
        // axis in a fixed order.
        positions=new Vector3[6]; for(int i=0;i<6;i++) positions[i]=m.bounds.min+Vector3.Scale(s,centers[i]);
        // Fallback diameter is a fixed fraction of the x extent, which falls inside the 5.5%-8.5%
        // window the readable path accepts.
        diameter=s.x*.070210f; return true;
    }
    /// <summary>
    /// Adds two orbs placed symmetrically about the centroid of the six. With r as the largest
    /// distance from that centroid, the new points sit at c + (-.28r, .12r, .92r) and at its mirror
    /// c - that offset.
    /// </summary>
    private Vector3[] ExpandToEight(Vector3[] six){
        var p=new Vector3[8]; for(int i=0;i<6;i++)p[i]=six[i];
        Vector3 c=Vector3.zero; for(int i=0;i<6;i++)c+=six[i]; c/=6f;
        // If all six points coincide, r falls back to .1 so the two new orbs still separate.
        float r=0; for(int i=0;i<6;i++)r=Mathf.Max(r,Vector3.Distance(six[i],c)); if(r<=0)r=.1f;
        p[6]=c+new Vector3(-r*.28f,r*.12f,r*.92f); p[7]=c+new Vector3(r*.28f,-r*.12f,-r*.92f);
        return p;
    }
    /// <summary>
    /// Scans run on the unscaled clock, so they continue while time is paused; orb motion uses
    /// Time.time and freezes instead.
    /// </summary>
    private void Update(){ if(Time.unscaledTime>=nextScan){ nextScan=Time.unscaledTime+2f; Scan(); }
        foreach(var e in attached.Values){
            if(e.root==null || e.original==null)continue;
            float t=Time.time;
            for(int i=0;i<e.orbs.Length;i++){
                UpdateOrbPosition(e,i,t);
            }
        }
    }
    /// <summary>
    /// Sets orb i's world position for time t. The offsets are Perlin drift in mesh space, a
    /// world-down sink, a periodic hop and finally a clamp above the highest walkable surface found
    /// by a downward ray.
    /// </summary>
    private void UpdateOrbPosition(Effect e, int i, float t){
        float d=e.diameter, seed=e.motionSeeds[i];
        // Three noise channels with different offsets and rates, each mapped to roughly -1..1,
        // drive drift on x, bob on y and lateral drift on z.
        float drift=2f*Mathf.PerlinNoise(seed,t*.65f)-1f;
        float lateral=2f*Mathf.PerlinNoise(seed+37f,t*.59f)-1f;
        float bob=2f*Mathf.PerlinNoise(seed+83f,t*.78f)-1f;
        // Grows only when bob is negative: bob -.5 gives .25, which deepens the sink.
        float downWeight=Mathf.Pow(Mathf.Max(0f,-bob),2f);
        Vector3 worldOffset=Vector3.down*(e.worldDiameter[i]*(12.41535f+1.6930023f*downWeight));
        // The sink is defined in world space and converted into the root's space, so it points
        // straight down whatever the parent's rotation or scale.
        Vector3 localOffset=e.root.transform.InverseTransformVector(worldOffset);
        Vector3 basePos=e.bases[i]+d*new Vector3(15.75f*drift, 2f*bob, 15.75f*lateral);
        Vector3 o=e.root.transform.TransformPoint(basePos+localOffset);
        // Position without the sink; the ground ray starts above the higher of this and the sunk
        // position.
        Vector3 rootOrbPosition=e.root.transform.TransformPoint(basePos);
        // World units per inch, taking the orb as 1.772 inches across.
        float orbDiameter=e.worldDiameter[i], unitsPerInch=orbDiameter/OrbDiameterInches;
        // Hop period of 4-6.5 s; the noise is sampled at a fixed row, so each orb keeps a constant
        // cadence.
        float cadence=4f+2.5f*Mathf.Clamp01(Mathf.PerlinNoise(seed+151f,.31f));
        float cycles=t/cadence+seed*.137f, phaseIndex=Mathf.Floor(cycles), phase=cycles-phaseIndex;
        // For the first 30% of each cycle the orb rests, then sweep rises and falls as a sine. At
        // phase .65, active is .5 and sweep is 1, so the orb reaches the full arc height.
        float active=Mathf.Clamp01((phase-.3f)/.7f), sweep=Mathf.Sin(Mathf.PI*active);
        // Arc height of 12-18 inches, chosen again for each cycle through phaseIndex; the lift is
        // height times sweep squared.
        float arcHeight=12f+6f*Mathf.Clamp01(Mathf.PerlinNoise(seed+211f,phaseIndex*.73f));
        o.y+=unitsPerInch*arcHeight*sweep*sweep;
        // The orb must keep its radius plus four inches above support. The ray starts six inches
        // above the orb and reaches at least 120 inches, or 24 inches below the root if that is
        // farther.
        float required=orbDiameter*.5f+GroundClearanceInches*unitsPerInch, castY=Mathf.Max(rootOrbPosition.y,o.y)+6f*unitsPerInch;
        Vector3 castFrom=new Vector3(o.x,castY,o.z);
        float maxDistance=Mathf.Max(120f*unitsPerInch, castY-e.root.transform.position.y+24f*unitsPerInch);
        // Mask ~4 excludes layer 2, Unity's built-in Ignore Raycast layer; trigger colliders are
        // ignored.
        int count=Physics.RaycastNonAlloc(castFrom, Vector3.down, groundHits, maxDistance, ~4, QueryTriggerInteraction.Ignore);
        // A full buffer may have dropped hits, so the cast is repeated with RaycastAll to get all
        // of them.
        var hits=groundHits; if(count==groundHits.Length){hits=Physics.RaycastAll(castFrom, Vector3.down, maxDistance, ~4, QueryTriggerInteraction.Ignore);count=hits.Length;}
        bool found=false; float support=e.root.transform.position.y; Transform original=e.original.transform;
        for(int h=0;h<count;h++){
            // Surfaces steeper than 60 degrees (normal.y < .5) are not treated as ground.
            Collider c=hits[h].collider; if(c==null || hits[h].normal.y<.5f) continue; Transform hit=c.transform;
            // Skips colliders of the original object, any parent of it, and the effect itself, so
            // the orbs never stand on their own model.
            if(hit==original || hit.IsChildOf(original) || original.IsChildOf(hit) || hit==e.root.transform || hit.IsChildOf(e.root.transform)) continue;
            // Raycast hits come back unordered, so the highest qualifying point is kept; with
            // none, support stays at the root's height.
            float y=hits[h].point.y; if(!found || y>support){support=y;found=true;}
        }
        o.y=Mathf.Max(o.y,support+required);
        e.orbs[i].position=o;
    }
    /// <summary>
    /// Removes entries whose original or root has been destroyed, restoring the renderer where it
    /// still exists, and then fingerprints every not-yet-attached MeshFilter.
    /// </summary>
    private void Scan(){
        var stale=new List<int>(); foreach(var kv in attached) if(kv.Value.original==null || kv.Value.root==null){ if(kv.Value.root!=null)UnityEngine.Object.Destroy(kv.Value.root); if(kv.Value.original!=null)kv.Value.original.enabled=kv.Value.originalEnabled; stale.Add(kv.Key);}
        foreach(int key in stale)attached.Remove(key);
        int meshes=0,newMatches=0;
        // FindObjectsOfType returns only active objects, so inactive models are picked up on a
        // later scan once they become active.
        foreach(var f in FindObjectsOfType<MeshFilter>()){
            if(f==null || f.sharedMesh==null || attached.ContainsKey(f.GetInstanceID()))continue; meshes++; Mesh mesh=f.sharedMesh;
            Vector3[] p; float diameter; if(!Matches(mesh,out p,out diameter)){
                // Failed meshes whose names hint at the target are logged once each, with the data
                // Matches tests, to help tune the fingerprint.
                if((mesh.name.IndexOf("Dancing",StringComparison.OrdinalIgnoreCase)>=0 || mesh.name.IndexOf("SV_Six",StringComparison.OrdinalIgnoreCase)>=0 || f.name.IndexOf("Dancing",StringComparison.OrdinalIgnoreCase)>=0) && reported.Add(f.GetInstanceID()))Logger.LogWarning("Unmatched candidate: "+mesh.name+" vertices="+mesh.vertexCount+" bounds="+mesh.bounds.size+" readable="+mesh.isReadable);
                continue;
            }
            // Counted before the renderer and scene checks, so the summary counts fingerprint
            // hits, not attachments.
            newMatches++;
            MeshRenderer r=f.GetComponent<MeshRenderer>();
            // A missing or disabled renderer is skipped without recording anything, so it is
            // checked again on the next scan.
            if(r==null || !r.enabled || !f.gameObject.scene.IsValid()){ continue; }
            if(!MaterialsReady()){ if(reported.Add(f.GetInstanceID())) Logger.LogWarning("Required effect shaders unavailable; original retained."); continue; }
            // A failed attach leaves no entry in attached, so it is retried every scan while the
            // error is logged only once.
            try{ Attach(f,r,p,diameter);}catch(Exception ex){ if(reported.Add(f.GetInstanceID()))Logger.LogError("Effects attach failed: "+ex);}
        }
        scanCount++; if(Time.unscaledTime>=nextSummary){ nextSummary=Time.unscaledTime+30f; Logger.LogInfo("Regular V6.31 scan: "+meshes+" meshes; "+newMatches+" new fingerprints; "+attached.Count+" active attachments; scan "+scanCount); }
    }
    /// <summary>
    /// Builds the effect hierarchy under the filter's transform, so orbs use mesh-space coordinates
    /// and follow the model. The root stays inactive until every orb is built and positioned, and
    /// the original is hidden only on success.
    /// </summary>
    private void Attach(MeshFilter f, MeshRenderer r, Vector3[] positions, float diameter){
        Effect e=new Effect(); e.original=r; e.originalEnabled=r.enabled; e.root=new GameObject("SV_RegularDancingLights_EffectsOnly"); e.root.transform.SetParent(f.transform,false); e.root.layer=f.gameObject.layer; e.root.SetActive(false);
        try{
        Bounds meshBounds=f.sharedMesh.bounds; e.diameter=diameter;
        Vector3[] p=ExpandToEight(positions);
        // Pushes each orb 35% farther from the centroid of all eight, horizontally only: offset
        // (1, .5, -2) becomes (1.35, .5, -2.7).
        Vector3 modelCenter=Vector3.zero; for(int a=0;a<p.Length;a++)modelCenter+=p[a]; modelCenter/=p.Length;
        for(int i=0;i<p.Length;i++){
            Vector3 offset=p[i]-modelCenter;
            p[i]=modelCenter+new Vector3(offset.x*1.35f,offset.y,offset.z*1.35f);
        }
        for(int i=0;i<e.orbs.Length;i++){
            // Random seed 10-1000 plus i*113 keeps each orb's noise lookups apart.
            var o=p[i]; e.bases[i]=o; e.motionSeeds[i]=RandomRange(10f,1000f)+i*113f;
            GameObject orb=new GameObject("Dancing orb "+i); orb.layer=f.gameObject.layer; orb.transform.SetParent(e.root.transform,false); orb.transform.localPosition=o; e.orbs[i]=orb.transform;
            GameObject core=GameObject.CreatePrimitive(PrimitiveType.Sphere); core.name="Orb core"; core.layer=f.gameObject.layer; core.transform.SetParent(orb.transform,false); core.transform.localScale=Vector3.one*e.diameter;
            // The sphere primitive's collider is removed so the cores take no part in physics or
            // the ground casts.
            Collider col=core.GetComponent<Collider>(); if(col!=null){col.enabled=false;UnityEngine.Object.Destroy(col);}
            MeshRenderer coreRenderer=core.GetComponent<MeshRenderer>(); coreRenderer.sharedMaterial=coreMat;
            // A property block gives each core its colour without cloning the shared core
            // material.
            MaterialPropertyBlock block=new MaterialPropertyBlock(); block.SetColor("_Color",colors[i]); coreRenderer.SetPropertyBlock(block);
            coreRenderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; coreRenderer.receiveShadows=false;
            Vector3 orbScale=orb.transform.lossyScale;
            // Particles here are sized in world units, so the mesh diameter is scaled by the
            // largest absolute lossy scale: .1 under a scale of .5 gives .05.
            float scaledDiameter=e.diameter*Mathf.Max(Mathf.Abs(orbScale.x),Mathf.Max(Mathf.Abs(orbScale.y),Mathf.Abs(orbScale.z)));
            float safeDiameter=Mathf.Max(.005f,scaledDiameter);
            e.sparks[i]=AddParticles(orb.transform,Color.black,safeDiameter,false);
            e.worldDiameter[i]=safeDiameter;
            e.mist[i]=AddTrailMist(orb.transform,Color.black,safeDiameter);
            // Range is a fixed 2 world units whatever the model's scale; pixel lighting without
            // shadows.
            Light light=orb.AddComponent<Light>(); light.type=LightType.Point; light.color=colors[i]; light.range=2f; light.intensity=1.3f; light.renderMode=LightRenderMode.ForcePixel; light.shadows=LightShadows.None; light.cullingMask=~0;
        }
        // Placing the orbs before activation keeps world-space particles from first emitting at
        // the unadjusted base positions.
        for(int i=0;i<e.orbs.Length;i++) UpdateOrbPosition(e,i,Time.time);
        e.root.SetActive(true);
        foreach(ParticleSystem ps in e.root.GetComponentsInChildren<ParticleSystem>())ps.Play();
        r.enabled=false; attached.Add(f.GetInstanceID(),e);
        Logger.LogInfo("V5.4 effects attached: mesh="+f.sharedMesh.name+" vertices="+f.sharedMesh.vertexCount+" bounds="+meshBounds.size+" world="+r.bounds.size+"; 8 animated cores, spark trails, tapered trail mist and 8 point lights. Visual verification required.");
        }catch{ r.enabled=e.originalEnabled; UnityEngine.Object.Destroy(e.root); throw; }
    }
    /// <summary>
    /// Builds a black billboard emitter. With mist false it is a world-space trail of small
    /// long-lived sparks; with mist true it is a short-lived local puff three times the orb's size.
    /// </summary>
    private ParticleSystem AddParticles(Transform parent, Color tint, float diameter, bool mist){
        GameObject go=new GameObject(mist?"Soft mist":"Spark trail"); go.layer=parent.gameObject.layer; go.transform.SetParent(parent,false);
        // New systems are stopped and cleared before configuration; Attach calls Play once the
        // root is active.
        ParticleSystem ps=go.AddComponent<ParticleSystem>(); ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
        var main=ps.main; main.loop=true; main.playOnAwake=false; main.simulationSpace=mist?ParticleSystemSimulationSpace.Local:ParticleSystemSimulationSpace.World;
        main.scalingMode=ParticleSystemScalingMode.Shape;
        // Sparks at 45 per second living up to 3.4 s peak near 153 particles, under the 180 cap.
        main.startLifetime=mist?new ParticleSystem.MinMaxCurve(.18f,.38f):new ParticleSystem.MinMaxCurve(2.8f,3.4f);
        main.startSpeed=mist?0f:diameter*.25f; main.startSize=mist?new ParticleSystem.MinMaxCurve(diameter*3.4f):new ParticleSystem.MinMaxCurve(diameter*.10f,diameter*.32f);
        main.startColor=new Color(tint.r,tint.g,tint.b,mist?.28f:.9f); main.maxParticles=mist?48:180;
        var emission=ps.emission; emission.enabled=true; emission.rateOverTime=mist?24f:45f;
        var shape=ps.shape; shape.enabled=false;
        var col=ps.colorOverLifetime; col.enabled=true;
        Gradient g=new Gradient();
        g.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},
                  new[]{new GradientAlphaKey(0f,0f),new GradientAlphaKey(1f,.12f),new GradientAlphaKey(.7f,.4f),new GradientAlphaKey(0f,1f)});
        col.color=new ParticleSystem.MinMaxGradient(g);
        var renderer=go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=blackSparkMat; renderer.renderMode=ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
        return ps;
    }
    /// <summary>
    /// Builds an emitter with emission off, so only particles written by SetParticles show;
    /// AlwaysSimulate keeps them when off screen.
    /// </summary>
    private ParticleSystem CreateEmberSystem(Transform parent){
        GameObject go=new GameObject("Corkscrew projectile heads");
        go.layer=parent.gameObject.layer;
        go.transform.SetParent(parent,false);
        try{
            ParticleSystem ember=go.AddComponent<ParticleSystem>();
            ember.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=ember.main; main.loop=true; main.playOnAwake=false; main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.scalingMode=ParticleSystemScalingMode.Shape; main.startLifetime=2f; main.startSpeed=0f; main.maxParticles=EmberCapacity;
            main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
            var emission=ember.emission; emission.enabled=false;
            var shape=ember.shape; shape.enabled=false;
            var col=ember.colorOverLifetime; col.enabled=false;
            var renderer=go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=particleMat;
            renderer.renderMode=ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
            return ember;
        }catch{
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
            throw;
        }
    }

    /// <summary>
    /// Same pattern as the ember system, sized for one sparkle per stored residue point.
    /// </summary>
    private ParticleSystem CreateEmberSparkleSystem(Transform parent){
        GameObject go=new GameObject("Ember sparkles");
        go.layer=parent.gameObject.layer;
        go.transform.SetParent(parent,false);
        try{
            ParticleSystem ps=go.AddComponent<ParticleSystem>();
            ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=ps.main; main.loop=true; main.playOnAwake=false; main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.scalingMode=ParticleSystemScalingMode.Shape; main.startLifetime=.35f; main.startSpeed=0f; main.maxParticles=ResidueCapacity;
            main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
            var emission=ps.emission; emission.enabled=false;
            var shape=ps.shape; shape.enabled=false;
            var col=ps.colorOverLifetime; col.enabled=false;
            var renderer=go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=particleMat;
            renderer.renderMode=ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
            return ps;
        }catch{
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
            throw;
        }
    }

    /// <summary>
    /// Uniform value in [a, b) from the shared System.Random.
    /// </summary>
    private float RandomRange(float a,float b){return a+(b-a)*(float)emberRandom.NextDouble();}
    /// <summary>
    /// Launches one ember from a random orb and returns false when 24 are in flight or that orb is
    /// gone. Lengths are in "foot" units: twelve inches taken from that orb's world diameter.
    /// </summary>
    private bool DetachSpark(Effect e){
        if(e.embers.Count>=EmberCapacity)return false;
        int orb=emberRandom.Next(e.orbs.Length);
        if(e.orbs[orb]==null)return false;
        float foot=e.worldDiameter[orb]*12f/OrbDiameterInches;
        float[] quadrants=new[]{0f,90f,180f,270f};
        // Launch directions cycle through the four horizontal quadrants by launch count, each
        // jittered by up to 7 degrees; 0 degrees points along world +Z.
        float angle=(quadrants[e.nextEmberOrb%quadrants.Length]+RandomRange(-7f,7f))*Mathf.Deg2Rad;
        Vector3 axis=new Vector3(Mathf.Sin(angle),0f,Mathf.Cos(angle));
        FallingEmber x=new FallingEmber();
        x.origin=e.orbs[orb].position; x.position=x.origin;
        x.axis=axis;
        x.u=Vector3.Cross(axis,Vector3.up).normalized;
        // u and v are perpendicular to the axis and to each other, forming the plane of the
        // corkscrew.
        x.v=Vector3.Cross(axis,x.u).normalized;
        // Speed is 22-28 feet per second and the path 7-10 feet long: at 25 feet per second over 8
        // feet the flight lasts .32 s.
        x.foot=foot; x.speed=RandomRange(22f,28f)*foot; x.duration=RandomRange(7f,10f)*foot/x.speed;
        // The helix radius is 1/16 foot, with 12-16 turns over the flight in a random direction.
        x.radius=.0625f*foot; x.turns=RandomRange(12f,16f)*(emberRandom.Next(2)==0?-1f:1f); x.phase=RandomRange(0f,6.28318530718f);
        x.size=foot*RandomRange(.055f,.075f); x.nextSample=SampleStep; x.position=Flight(x,0f);
        e.embers.Add(x); e.nextEmberOrb++;
        return true;
    }
    /// <summary>
    /// Point on the helix at flight time t: straight travel along the axis plus a circle in the u-v
    /// plane making turns revolutions over duration.
    /// </summary>
    private Vector3 Flight(FallingEmber x,float t){
        float angle=x.phase+6.28318530718f*x.turns*t/x.duration;
        return x.origin+x.axis*(x.speed*t)+x.radius*(x.u*Mathf.Cos(angle)+x.v*Mathf.Sin(angle));
    }
    /// <summary>
    /// Stores one residue point, dropped once the 4800 cap is reached. It holds 3-5 s, then falls
    /// for .8-1.6 s while drifting up to .22 foot per second sideways.
    /// </summary>
    private void Deposit(Effect e,FallingEmber x,Vector3 pos,float born){
        if(e.residue.Count>=ResidueCapacity)return;
        Residue r=new Residue();
        r.position=pos; r.born=born; r.hold=RandomRange(3f,5f); r.fall=RandomRange(.8f,1.6f);
        r.foot=x.foot; r.size=x.foot*RandomRange(.035f,.055f); r.phase=RandomRange(0f,6.28f);
        r.drift=new Vector3(RandomRange(-.22f,.22f),0f,RandomRange(-.22f,.22f))*x.foot;
        // The seed is never 0; UpdateEmberMist uses it as the particle seed and to pick which
        // points sparkle.
        r.seed=(uint)emberRandom.Next(1,int.MaxValue);
        e.residue.Add(r);
    }
    /// <summary>
    /// Casts along the segment between two samples and reports a hit on any collider outside the
    /// original model and the effect.
    /// </summary>
    private bool EmberHitsSurface(Effect e,Vector3 start,Vector3 end){
        Vector3 delta=end-start;
        float distance=delta.magnitude;
        if(distance<=.000001f)return false;
        var hits=Physics.RaycastAll(start,delta/distance,distance,~4,QueryTriggerInteraction.Ignore);
        for(int i=0;i<hits.Length;i++){
            Collider collider=hits[i].collider;
            if(collider==null)continue;
            Transform hit=collider.transform, original=e.original.transform;
            if(hit==original || hit.IsChildOf(original) || original.IsChildOf(hit) ||
               hit==e.root.transform || hit.IsChildOf(e.root.transform)) continue;
            return true;
        }
        return false;
    }
    /// <summary>
    /// Per-frame ember step: drops expired residue, advances each ember in fixed samples, launches
    /// the next volley shot, then pushes positions to the ember system.
    /// </summary>
    private void UpdateEmbers(Effect e){
        if(e.emberSystem==null)return;
        float now=Time.time, dt=Time.deltaTime;
        for(int i=e.residue.Count-1;i>=0;i--){
            Residue r=e.residue[i];
            if(now-r.born>=r.hold+r.fall)e.residue.RemoveAt(i);
        }
        for(int i=e.embers.Count-1;i>=0;i--){
            FallingEmber x=e.embers[i];
            // Age is clamped to the duration, so the last frame never samples past the end of the
            // helix.
            float age=Mathf.Min(x.duration,x.age+dt);
            bool stopped=false;
            while(x.nextSample<=age){
                Vector3 pos=Flight(x,x.nextSample);
                // A blocked segment ends the ember at its last clear sample and leaves no residue
                // past the obstacle.
                if(EmberHitsSurface(e,x.position,pos)){stopped=true;break;}
                x.position=pos;
                // Birth time is backdated to the sample's moment: at age .05 and sample .048, born
                // is now minus .002.
                Deposit(e,x,pos,now-(age-x.nextSample));
                x.nextSample+=SampleStep;
            }
            x.age=age;
            // Iterating backwards lets RemoveAt run without skipping the next ember.
            if(stopped || age>=x.duration)e.embers.RemoveAt(i);
        }
        // The schedule advances even when DetachSpark refuses, so launches stay .14-.20 s apart.
        if(e.nextEmberOrb<VolleyShots && now>=e.nextEmberTime){
            DetachSpark(e);
            e.nextEmberTime=now+RandomRange(.14f,.20f);
        }
        for(int i=0;i<e.embers.Count;i++){
            FallingEmber x=e.embers[i];
            var p=new ParticleSystem.Particle(); p.position=x.position; p.velocity=Vector3.zero;
            // Remaining lifetime is reset to 2 s every frame, so the system never expires a
            // particle this code still tracks.
            p.startSize=x.size; p.startLifetime=2f; p.remainingLifetime=2f;
            p.startColor=Color.white; p.randomSeed=(uint)(i+1);
            e.emberBuffer[i]=p;
        }
        e.emberSystem.SetParticles(e.emberBuffer,e.embers.Count);
    }
    /// <summary>
    /// Emission-off system that draws residue points with the grey noise mist material.
    /// </summary>
    private ParticleSystem CreateEmberMistSystem(Transform parent){
        GameObject go=new GameObject("Persistent corkscrew residue");
        go.layer=parent.gameObject.layer;
        go.transform.SetParent(parent,false);
        try{
            ParticleSystem ps=go.AddComponent<ParticleSystem>();
            ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=ps.main; main.loop=true; main.playOnAwake=false; main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.scalingMode=ParticleSystemScalingMode.Shape; main.startLifetime=2f; main.startSpeed=0f; main.maxParticles=ResidueCapacity;
            main.cullingMode=ParticleSystemCullingMode.AlwaysSimulate;
            var emission=ps.emission; emission.enabled=false; var shape=ps.shape; shape.enabled=false;
            var col=ps.colorOverLifetime; col.enabled=false;
            var renderer=go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=emberMistMat;
            renderer.renderMode=ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
            return ps;
        }catch{
            go.SetActive(false);
            UnityEngine.Object.Destroy(go);
            throw;
        }
    }
    /// <summary>
    /// Turns residue into particles each frame: after the hold, sag counts seconds of falling,
    /// shrink goes from 1 to 0 over fall, and the point drifts sideways while sinking.
    /// </summary>
    private void UpdateEmberMist(Effect e){
        int n=0,glowCount=0; float now=Time.time;
        for(int i=0;i<e.residue.Count;i++){
            Residue r=e.residue[i];
            float age=now-r.born;
            float sag=Mathf.Max(0f,age-r.hold);
            float shrink=1f-Mathf.Clamp01(sag/r.fall);
            // The drop is foot*(.28*sag + .65*sag²): after one second of sagging it is .93 foot.
            Vector3 pos=r.position+r.drift*sag+Vector3.down*(r.foot*(.28f*sag+.65f*sag*sag));
            var p=new ParticleSystem.Particle();
            // Size shrinks from 100% to 45% and alpha from .88 to 0 as shrink falls.
            p.position=pos;p.velocity=Vector3.zero;p.startSize=r.size*(.45f+.55f*shrink);
            p.startLifetime=2f;p.remainingLifetime=2f;
            p.startColor=new Color(1f,1f,1f,.88f*shrink);p.rotation=r.phase*Mathf.Rad2Deg;p.randomSeed=r.seed;
            if(e.emberMistSystem!=null)e.emberMistBuffer[n++]=p;
            // Residue whose seed is divisible by 3, about a third, also gets a twinkling sparkle
            // oscillating at 15 rad/s and shrinking to zero with the residue.
            if(e.emberSparkleSystem!=null && (r.seed%3u)==0u){
                float twinkle=.5f+.5f*Mathf.Sin(age*15f+r.phase);
                p.startSize=r.size*(.30f+.15f*twinkle)*shrink;
                p.startColor=new Color(1f,1f,1f,shrink*(.55f+.45f*twinkle));
                e.emberSparkleBuffer[glowCount++]=p;
            }
        }
        if(e.emberMistSystem!=null)e.emberMistSystem.SetParticles(e.emberMistBuffer,n);
        if(e.emberSparkleSystem!=null)e.emberSparkleSystem.SetParticles(e.emberSparkleBuffer,glowCount);
    }
    /// <summary>
    /// Builds the world-space black mist trailing each orb; any failure is logged and returns null,
    /// which LateUpdate skips.
    /// </summary>
    private ParticleSystem AddTrailMist(Transform parent, Color tint, float diameter){
        GameObject go=null;
        try{
            go=new GameObject("Tapered trail mist"); go.layer=parent.gameObject.layer; go.transform.SetParent(parent,false);
            ParticleSystem ps=go.AddComponent<ParticleSystem>(); ps.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=ps.main; main.loop=true; main.playOnAwake=false; main.simulationSpace=ParticleSystemSimulationSpace.World;
            main.scalingMode=ParticleSystemScalingMode.Shape; main.startLifetime=new ParticleSystem.MinMaxCurve(2.9f,3.5f); main.startSpeed=0f;
            main.startSize=new ParticleSystem.MinMaxCurve(diameter*3.2f,diameter*5.1f);
            main.startRotation=new ParticleSystem.MinMaxCurve(0f,Mathf.PI*2f);
            main.startColor=new Color(tint.r,tint.g,tint.b,MistOpacity); main.maxParticles=180;
            // 42 puffs per second living up to 3.5 s peak near 147, within the 180 cap and the
            // 180-entry mist buffer.
            var emission=ps.emission; emission.enabled=true; emission.rateOverTime=42f;
            var shape=ps.shape; shape.enabled=false;
            var col=ps.colorOverLifetime; col.enabled=true;
            Gradient g=new Gradient();
            g.SetKeys(new[]{new GradientColorKey(Color.white,0f),new GradientColorKey(Color.white,1f)},
                      new[]{new GradientAlphaKey(.92f,0f),new GradientAlphaKey(.58f,.24f),new GradientAlphaKey(.22f,.70f),new GradientAlphaKey(0f,1f)});
            col.color=new ParticleSystem.MinMaxGradient(g);
            var size=ps.sizeOverLifetime; size.enabled=true;
            // Puffs swell from 10% to full size within the first 12-18% of life, then taper to
            // 12%, so the trail narrows behind the orb.
            size.size=new ParticleSystem.MinMaxCurve(1f,new AnimationCurve(
                new Keyframe(0f,.10f),
                new Keyframe(.035f,.38f),
                new Keyframe(.12f,1.02f),
                new Keyframe(.18f,1f),
                new Keyframe(.45f,.62f),
                new Keyframe(1f,.12f)));
            var renderer=go.GetComponent<ParticleSystemRenderer>(); renderer.sharedMaterial=mistMat; renderer.renderMode=ParticleSystemRenderMode.Billboard; renderer.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; renderer.receiveShadows=false;
            return ps;
        }catch(Exception ex){
            // Cosmetic mist is optional. A failure here must not wipe out
            // the installed spark emitters or the point lights.
            if(go!=null){
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            Logger.LogWarning("Optional tapered trail mist failed; retaining spark trails and lights: "+ex);
            return null;
        }
    }
    /// <summary>
    /// Rewrites each live mist puff's colour so it stays invisible while overlapping its orb and
    /// fades in once clear of it.
    /// </summary>
    private void LateUpdate(){
        // Must run after mounted/carried transforms and any Animator root movement.
        foreach(var e in attached.Values){
            if(e.root==null || e.original==null)continue;
            for(int orbIndex=0;orbIndex<e.orbs.Length;orbIndex++){
                var ps=e.mist[orbIndex];
                if(ps==null || e.orbs[orbIndex]==null)continue;
                float orbDiameter=e.worldDiameter[orbIndex];
                Vector3 orbCenter=e.orbs[orbIndex].position;
                int n=ps.GetParticles(e.mistBuffer);
                for(int i=0;i<n;i++){
                    var p=e.mistBuffer[i];
                    // Puff radius uses 34% of its current size, roughly the dense part of the
                    // noise texture.
                    float puffRadius=p.GetCurrentSize(ps)*.34f;
                    float midpointGap=Vector3.Distance(p.position,orbCenter)-puffRadius-orbDiameter*.5f;
                    // The fade spans 7% of the orb's diameter. With diameter .1, a puff of size .4
                    // whose centre is .19 away has a gap of .004, giving a reveal of about .61.
                    float reveal=Mathf.SmoothStep(0f,1f,Mathf.Clamp01(midpointGap/(orbDiameter*.07f)));
                    // Colour over lifetime multiplies this start colour, so the lifetime fade
                    // still applies on top of the reveal.
                    Color c=Color.black; c.a=MistOpacity*reveal; p.startColor=c; e.mistBuffer[i]=p;
                }
                ps.SetParticles(e.mistBuffer,n);
            }
        }
    }
    /// <summary>
    /// Undoes every attachment and destroys the runtime materials and textures, which Unity does
    /// not free on its own.
    /// </summary>
    private void OnDestroy(){
        foreach(var e in attached.Values){ if(e.original!=null)e.original.enabled=e.originalEnabled; if(e.root!=null)UnityEngine.Object.Destroy(e.root); }
        if(coreMat!=null)UnityEngine.Object.Destroy(coreMat); if(particleMat!=null)UnityEngine.Object.Destroy(particleMat); if(softTexture!=null)UnityEngine.Object.Destroy(softTexture); if(mistMat!=null)UnityEngine.Object.Destroy(mistMat); if(blackSparkMat!=null)UnityEngine.Object.Destroy(blackSparkMat); if(mistTexture!=null)UnityEngine.Object.Destroy(mistTexture); if(emberMistMat!=null)UnityEngine.Object.Destroy(emberMistMat); if(emberMistTexture!=null)UnityEngine.Object.Destroy(emberMistTexture);
    }
}
