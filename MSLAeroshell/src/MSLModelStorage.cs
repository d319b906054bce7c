/*
 * A startup addon inserts a loading system just before PartLoader, or at the end if PartLoader is
 * absent. During loading, StartLoad first processes each MSL_SHARED_MESHES config node. For each
 * share line, a named target transform gets a mesh and renderer borrowed from a source transform
 * in the same model. It then bakes tangents for rendered meshes under MarsScienceLab/ that lack
 * them. MSLTangents computes those tangents from flat float arrays. All work runs inside the
 * single StartLoad call, and the loader reports ready afterwards even if an exception ended the
 * work early.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using KSP.Localization;
using MSL.Localization;

namespace MSLAeroshell
{
    // Inserts MSLModelStorage into the loading screen ahead of PartLoader.
    [KSPAddon(KSPAddon.Startup.Instantly, true)]
    public class MSLModelStorageInstaller : MonoBehaviour
    {
        void Awake()
        {
            var loaders = LoadingScreen.Instance.loaders;
            int pl = loaders.FindIndex(loader => loader is PartLoader);
            var go = new GameObject("MSLModelStorage");
            UnityEngine.Object.DontDestroyOnLoad(go);
            // When PartLoader is missing, pl is -1, so the system is appended last and an error is
            // logged.
            loaders.Insert(pl < 0 ? loaders.Count : pl, go.AddComponent<MSLModelStorage>());
            if (pl < 0) Debug.LogError("[MSLModelStorage] PartLoader not found; restoring models last");
        }
    }

    public class MSLModelStorage : LoadingSystem
    {
        bool ready;
        /// <summary>
        /// Static counters that accumulate for the whole session and are only written to the log.
        /// </summary>
        public static int SharedLeaves { get; private set; }
        public static int GeneratedTangentMeshes { get; private set; }
        public override bool IsReady() { return ready; }
        /// <summary>
        /// Progress jumps straight from 0 to 1 because all work happens synchronously in StartLoad.
        /// </summary>
        public override float ProgressFraction() { return ready ? 1f : 0f; }
        public override string ProgressTitle() { return MSL.Localization.Text.Get("#MSL_Aeroshell_MSL_model_storage"); }

        public override void StartLoad()
        {
            try
            {
                // One throwing node skips every later node and the whole tangent pass, because
                // they share a single try block.
                foreach (ConfigNode cfg in GameDatabase.Instance.GetConfigNodes("MSL_SHARED_MESHES")) ShareMeshes(cfg);
                // Bake tangents once for rendered model meshes that lack them.
                {
                    // A mesh used by several filters, including leaves that borrow a source mesh,
                    // is examined only once.
                    var seen = new System.Collections.Generic.HashSet<Mesh>();
                    foreach (var file in GameDatabase.Instance.databaseModelFiles)
                    {
                        if(!file.url.StartsWith("MarsScienceLab/", StringComparison.Ordinal)) continue;
                        GameObject prefab=GameDatabase.Instance.GetModelPrefab(file.url); if(prefab==null) continue;
                        foreach(var filter in prefab.GetComponentsInChildren<MeshFilter>(true))
                        {
                            // Only meshes with a MeshRenderer on the same object are considered.
                            var mesh=filter.sharedMesh; if(mesh==null||!seen.Add(mesh)||filter.GetComponent<MeshRenderer>()==null) continue;
                            // Tangents are generated only when none exist and both normals and UVs
                            // are present.
                            if(mesh.tangents.Length==0&&mesh.normals.Length>0&&mesh.uv.Length>0){GenerateTangents(mesh);GeneratedTangentMeshes++;}
                        }
                    }
                    Debug.Log("[MSLModelStorage] shared leaves "+SharedLeaves+", generated tangents for "+GeneratedTangentMeshes+" meshes");
                }
            }
            catch (Exception e) { Debug.LogError("[MSLModelStorage] " + e); }
            // Set after the catch so a failure never stalls the loading screen.
            ready = true;
        }
        /// <summary>
        /// Expects a "model" URL and "share" lines of the form "target, source, sx, sy, sz". The
        /// target receives the source's mesh and materials by reference, and its local scale is
        /// multiplied by (sx, sy, sz).
        /// </summary>
        static void ShareMeshes(ConfigNode node)
        {
            string url = node.GetValue("model"); GameObject holder = GameDatabase.Instance.GetModelPrefab(url);
            if (holder == null) throw new InvalidOperationException("Missing model: " + url);
            // Names seen more than once are recorded so that any share line referring to them
            // fails instead of picking an arbitrary transform.
            var byName = new Dictionary<string, Transform>(); var duplicateNames = new System.Collections.Generic.HashSet<string>();
            foreach (Transform t in holder.GetComponentsInChildren<Transform>(true))
            {
                if (byName.ContainsKey(t.name)) duplicateNames.Add(t.name); else byName[t.name] = t;
            }
            foreach (string line in node.GetValues("share"))
            {
                string[] f = line.Split(','); if (f.Length != 5) throw new FormatException("Bad share in " + url + ": " + line);
                string targetName = f[0].Trim(), sourceName = f[1].Trim();
                if (duplicateNames.Contains(targetName) || duplicateNames.Contains(sourceName)
                    || !byName.TryGetValue(targetName, out Transform target) || !byName.TryGetValue(sourceName, out Transform source))
                    throw new InvalidOperationException("Shared mesh names must be unique in " + url + ": " + line);
                var srcFilter = source.GetComponent<MeshFilter>(); MeshRenderer srcRenderer = source.GetComponent<MeshRenderer>();
                if (srcFilter == null || srcRenderer == null) throw new InvalidOperationException("Shared mesh source has no renderer: " + sourceName);
                // A target that already has a MeshFilter is left untouched, scale included, so a
                // later line for the same target has no effect.
                if (target.GetComponent<MeshFilter>() != null) continue; // already borrowed once
                MeshFilter mf = target.gameObject.AddComponent<MeshFilter>(); mf.sharedMesh = srcFilter.sharedMesh;
                MeshRenderer mr = target.gameObject.AddComponent<MeshRenderer>(); mr.sharedMaterials = srcRenderer.sharedMaterials;
                mr.shadowCastingMode = srcRenderer.shadowCastingMode; mr.receiveShadows = srcRenderer.receiveShadows;
                // Example: a localScale of (1, 1, 1) with "2, 1, 0.5" becomes (2, 1, 0.5); a
                // negative factor mirrors that axis.
                target.localScale = Vector3.Scale(target.localScale, new Vector3(Parse(f[2]), Parse(f[3]), Parse(f[4])));
                SharedLeaves++;
            }
        }
        /// <summary>
        /// The invariant culture makes "0.5" parse the same in every locale; malformed text throws
        /// and aborts the load.
        /// </summary>
        static float Parse(string value) { return float.Parse(value.Trim(), CultureInfo.InvariantCulture); }
        /// <summary>
        /// Flattens positions, normals and UVs, concatenates the triangles of every submesh, and
        /// writes the four-component results back as Vector4 tangents.
        /// </summary>
        public static void GenerateTangents(Mesh mesh)
        {
            Vector3[] v = mesh.vertices, n = mesh.normals;
            Vector2[] uv = mesh.uv;
            float[] vf = new float[v.Length*3], nf = new float[v.Length*3], uvf = new float[v.Length*2];
            for(int i=0;i<v.Length;i++){vf[i*3]=v[i].x;vf[i*3+1]=v[i].y;vf[i*3+2]=v[i].z;nf[i*3]=n[i].x;nf[i*3+1]=n[i].y;
                nf[i*3+2]=n[i].z;uvf[i*2]=uv[i].x;uvf[i*2+1]=uv[i].y;}
            var tris=new System.Collections.Generic.List<int>();
            for(int s=0;s<mesh.subMeshCount;s++) tris.AddRange(mesh.GetTriangles(s));
            float[] tan=MSLTangents.Generate(vf,nf,uvf,tris.ToArray()); var tangents=new Vector4[v.Length];
            for(int i=0;i<tangents.Length;i++)tangents[i]=new Vector4(tan[i*4],tan[i*4+1],tan[i*4+2],tan[i*4+3]);
            mesh.tangents=tangents;
        }
    }

    // Per-vertex tangents (xyz) with handedness in w, from positions, normals and UVs.
    public static class MSLTangents
    {
        /// <summary>
        /// Computes tangents from three index arrays. Vertices are read as xyz triples, UVs as
        /// pairs, and triangles as index triples. The output has four floats per vertex.
        /// </summary>
        public static float[] Generate(float[] v,float[] n,float[] uv,int[] tris)
        {
            int vc=v.Length/3;
            double[] tan1=new double[vc*3],tan2=new double[vc*3];
            int tc=tris.Length/3;
            double[] sdirs=new double[tc*3],tdirs=new double[tc*3];
            for(int i=0;i<tc;i++)
            {
                int i1=tris[i*3],i2=tris[i*3+1],i3=tris[i*3+2];
                double dx1=v[i2*3]-v[i1*3],dy1=v[i2*3+1]-v[i1*3+1],dz1=v[i2*3+2]-v[i1*3+2];
                double dx2=v[i3*3]-v[i1*3],dy2=v[i3*3+1]-v[i1*3+1],dz2=v[i3*3+2]-v[i1*3+2];
                double u1=uv[i2*2]-uv[i1*2],vv1=uv[i2*2+1]-uv[i1*2+1];
                double u2=uv[i3*2]-uv[i1*2],vv2=uv[i3*2+1]-uv[i1*2+1];
                // A triangle with zero UV area gets r = 0, so it contributes nothing instead of
                // dividing by zero.
                double denom=u1*vv2-u2*vv1;double r=denom==0?0:1.0/denom;
                sdirs[i*3]  =(dx1*vv2-dx2*vv1)*r;sdirs[i*3+1]=(dy1*vv2-dy2*vv1)*r;sdirs[i*3+2]=(dz1*vv2-dz2*vv1)*r;
                tdirs[i*3]  =(dx2*u1-dx1*u2)*r;  tdirs[i*3+1]=(dy2*u1-dy1*u2)*r;  tdirs[i*3+2]=(dz2*u1-dz1*u2)*r;
            }
            // Each corner of each triangle adds that triangle's directions to its vertex,
            // unweighted, so a vertex shared by three triangles sums three vectors.
            for(int k=0;k<3;k++)
            {
                for(int i=0;i<tc;i++)
                {
                    int idx=tris[i*3+k]*3;
                    tan1[idx]+=sdirs[i*3];tan1[idx+1]+=sdirs[i*3+1];tan1[idx+2]+=sdirs[i*3+2];
                    tan2[idx]+=tdirs[i*3];tan2[idx+1]+=tdirs[i*3+1];tan2[idx+2]+=tdirs[i*3+2];
                }
            }
            float[] outT=new float[vc*4];
            for(int i=0;i<vc;i++)
            {
                double nx=n[i*3],ny=n[i*3+1],nz=n[i*3+2];
                double ndt=nx*nx+ny*ny+nz*nz;
                // Dividing by the squared normal length means the normal need not be unit length;
                // the 1e-30 floor covers a zero normal.
                double ndott=(nx*tan1[i*3]+ny*tan1[i*3+1]+nz*tan1[i*3+2])/Math.Max(ndt,1e-30);
                double tx=tan1[i*3]-nx*ndott,ty=tan1[i*3+1]-ny*ndott,tz=tan1[i*3+2]-nz*ndott;
                double len=Math.Sqrt(tx*tx+ty*ty+tz*tz);
                // If the tangent cancels out, for example when no triangle gave a direction, an
                // axis is chosen instead.
                if(len<=1e-12)
                {
                    double ax=1,ay=0,az=0;
                    if(Math.Abs(ny)<Math.Abs(nx)){ax=0;ay=1;}
                    // Picks the axis least aligned with the normal. For normal (0, 0, 1), neither
                    // swap fires, so x is chosen and the tangent is (1, 0, 0) with w = 1.
                    if(Math.Abs(nz)<(ay==1?Math.Abs(ny):Math.Abs(nx))){ax=0;ay=0;az=1;}
                    double d=nx*nx+ny*ny+nz*nz;
                    // With a zero normal, dp is 0 and the tangent is the chosen axis itself.
                    double dp=d>1e-30?(ax*nx+ay*ny+az*nz)/d:0;
                    tx=ax-nx*dp;ty=ay-ny*dp;tz=az-nz*dp;
                    len=Math.Sqrt(tx*tx+ty*ty+tz*tz);
                    outT[i*4]  =(float)(tx/len);outT[i*4+1]=(float)(ty/len);outT[i*4+2]=(float)(tz/len);outT[i*4+3]=1f;
                    continue;
                }
                tx/=len;ty/=len;tz/=len;
                double cx=ny*tz-nz*ty,cy=nz*tx-nx*tz,cz=nx*ty-ny*tx;
                // The sign of (n × t) · bitangent sum gives the handedness stored in w, either +1
                // or -1.
                double w=cx*tan2[i*3]+cy*tan2[i*3+1]+cz*tan2[i*3+2];
                outT[i*4]=(float)tx;outT[i*4+1]=(float)ty;outT[i*4+2]=(float)tz;outT[i*4+3]=w<0?-1f:1f;
            }
            return outT;
        }
    }
}
