/*
 * Acts as an airstream shield for the payload carried by this part and manages which meshes the
 * re-entry FX cameras see. On each physics step, Refresh walks the parts hanging off the payload
 * node. It shields those whose centre of mass lies inside a part-local cylinder and keeps that set
 * in protectedParts. Their renderers become candidates that CheckPoses re-judges against the shell
 * envelope whenever their pose changes, either moving them to noFlameLayer or not drawing them. On
 * a two-second cadence, NoFlameLayers moves shell and child-part meshes off the FX layer, builds
 * or drops the camera-only flame proxy, or splits inward faces off listed meshes. Every change
 * sets fireflyDirty, and a throttled reflective Firefly rebuild clears it; OnDestroy undoes the
 * shields, layers, proxy and split meshes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

using KSP.Localization;
using UnityEngine;
using UnityEngine.Rendering;

using Debug = UnityEngine.Debug;

namespace MSLAeroshell
{
  // The aeroshell's opinion of which payload parts are inside it.
  //
  // While the heat shield and the payload are both attached to this part on the same vessel, the payload parts
  // whose centre of mass lies inside the payload cylinder are shielded from the airstream.  Payload meshes inside
  // the shell are moved off the re-entry FX layer (or not drawn at all), and a flame proxy mesh stands in for the
  // closed shell on the FX cameras.  When Firefly is installed its envelopes are rebuilt after such changes.
  public class ModuleMSLAeroshellShield : PartModule, IAirstreamShield
  {
    // Attachment node on this part that carries the heat shield.
    [KSPField] public string heatShieldNode = "top";

    // Attachment node on this part that carries the payload.
    [KSPField] public string payloadNode = "payload";

    // Geometric gate: keep only payload whose centre of mass lies inside this cylinder (part-local).
    [KSPField] public float maxPayloadRadius = 2.1f;
    /// <summary>
    /// Y bounds of the payload cylinder in part-local units. Refresh rejects a centre of mass only
    /// when it is strictly below minPayloadY or strictly above maxPayloadY, so both bounds count as
    /// inside.
    /// </summary>
    [KSPField] public float minPayloadY = -1.33f;
    [KSPField] public float maxPayloadY = 0.55f;

    // Judge the meshes of shielded parts and move enclosed ones onto noFlameLayer.
    [KSPField] public bool enclosedNoFlame = true;

    // Count every payload mesh as enclosed while the shell is closed (unless hideEnclosedPayload is set).
    [KSPField] public bool allPayloadNoFlame = true;

    // Also stop drawing enclosed payload meshes.
    [KSPField] public bool hideEnclosedPayload;

    // Shell envelope used by the enclosure test.
    [KSPField] public float sealRadius = 2.2248f;
    /// <summary>
    /// Profile stations for Inside. The wall radius runs from sealRadius at y = 0 to hipRadius at
    /// hipY, then to bipRadius at bipY, and nothing below bipY is inside.
    /// </summary>
    [KSPField] public float hipY = -0.9049f;
    [KSPField] public float hipRadius = 1.5429f;
    [KSPField] public float bipY = -1.3585f;
    [KSPField] public float bipRadius = 0.788f;
    /// <summary>
    /// Above y = 0, the wall shrinks by tan(forebodyCone) per unit of height beyond forebodyInset *
    /// sealRadius. With the defaults, tan 70° is about 2.747, so a point 0.1 above that inset
    /// height gets a wall of 2.2248 - 0.275 = 1.950.
    /// </summary>
    [KSPField] public float forebodyCone = 70f;                   // degrees
    /// <summary>
    /// Subtracted only in the hip and bip segments of Inside, not on the forebody.
    /// </summary>
    [KSPField] public float wallMargin = 0.06f;
    [KSPField] public float forebodyInset = 0.04f;

    // Shell meshes moved to noFlameLayer when no flame proxy is in use (comma-separated).
    [KSPField] public string noFlameMeshes = "HS_Struct_Sandwich,HS_Inner_ThermalBlanket,HS_MEDLI_Harness,HS_Frame_ShoulderCloseoutRing,HS_Interface_SeparationRing,BS_Struct_Sandwich,BS_BIP_Plate_Al,BS_Interface_SeparationRing,BS_TPS_SLA561V,BS_BIP_TPS_AcusilII,BS_PCC_BaseFastenerPorts,BS_PCC_Closeout_Covers,BS_PCC_TLGA_Fasteners,BS_PCC_Lid_TPS_AcusilII,BS_PCC_Lid_InnerFacesheet,BS_PCC_Lid_Fasteners,BS_Mortar_Canister,BS_Mortar_Breech,BS_Mortar_Initiators";
    /// <summary>
    /// partInfo names of child parts of this part whose meshes NoFlameLayers also moves, alongside
    /// this part and the heat shield.
    /// </summary>
    [KSPField] public string noFlameChildParts = "MSL.AS.Parachute,MSL.EBMD";

    // Payload mesh name prefixes moved to noFlameLayer while payload is shielded (comma-separated).
    [KSPField] public string noFlamePayloadMeshes = "M_RCS_";

    /// <summary>
    /// Layer index used as the no-flame layer. NoFlameLayers builds 1 &lt;&lt; noFlameLayer as a
    /// culling-mask bit, so it must lie in 0..31.
    /// </summary>
    [KSPField] public int noFlameLayer = 1;

    // Meshes whose inward-facing triangles are split off into an "_inner" child on noFlameLayer.
    [KSPField] public string splitFlameMeshes = "HS_TPS_PICA_Shell";
    // Of those, meshes split by radius alone, without the facing test.
    [KSPField] public string splitWholeMeshes = "HS_TPS_PICA_Shell";
    /// <summary>
    /// Both are multiplied by sealRadius in SplitInward. With the defaults, the split cylinder has
    /// radius 0.93 * 2.2248 = 2.069, and the facing test aims at y = -0.35 * 2.2248 = -0.779.
    /// </summary>
    [KSPField] public float splitRadius = 0.93f;       // fraction of sealRadius
    [KSPField] public float splitCentreY = -0.35f;     // fraction of sealRadius

    // Body of revolution drawn only for the FX cameras in place of the closed shell.
    [KSPField] public bool flameProxy = true;
    /// <summary>
    /// Target triangle budget that sets how many rings ProxyMesh lays along the profile: roughly
    /// proxyTriangles / (2 * segments) rings.
    /// </summary>
    [KSPField] public int proxyTriangles = 10000;
    /// <summary>
    /// ProxyMesh clamps this to 8..256 segments around the axis.
    /// </summary>
    [KSPField] public int proxySegments = 96;
    // Profile points "y,r;y,r;..." as fractions of sealRadius.
    [KSPField] public string proxyProfile = "0.4088,0.0000;0.4079,0.0294;0.4054,0.0587;0.4011,0.0878;0.3952,0.1166;0.3875,0.1450;0.3783,0.1729;0.0850,0.9784;0.0807,0.9860;0.0754,0.9929;0.0690,0.9989;0.0618,1.0038;0.0539,1.0076;0.0455,1.0101;0.0369,1.0112;0.0281,1.0110;0.0195,1.0095;0.0113,1.0066;0.0036,1.0025;-0.4067,0.6935;-0.6155,0.3457;-0.6497,0.2863;-0.8596,0.1717;-0.8596,0.0000";
    /// <summary>
    /// Scales every proxy vertex away from the midpoint between the first and last profile heights
    /// by a factor of 1 + proxyInflate, applied after the pockets are cut.
    /// </summary>
    [KSPField] public float proxyInflate = 0.02f;
    /// <summary>
    /// Height, as a fraction of sealRadius, where ProxyMesh cuts the profile. proxyAftYFirefly
    /// replaces it while Firefly is loaded and is 0 unless configured.
    /// </summary>
    [KSPField] public float proxyAftY = -0.2f;
    [KSPField] public float proxyAftYFirefly;
    // Attachment nodes (id prefixes) around which the proxy is cut open.
    [KSPField] public string proxyPocketNodes = "ebmd";
    /// <summary>
    /// Multiplied by sealRadius to get the pocket radius, which is 0.0779 with the defaults.
    /// </summary>
    [KSPField] public float proxyPocketRadius = 0.035f;

    /// <summary>
    /// Text is rewritten by Refresh only when the number of shielded parts changes.
    /// </summary>
    [KSPField(guiName = "#MSL_Aeroshell_UI_Payload_protection", groupName = "mslEDL", groupDisplayName = "#MSL_Aeroshell_UI_grp_EDL")]
    public string status = MSL.Localization.Text.Get("#MSL_Aeroshell_UI_open");

    /// <summary>
    /// Shared by all instances; it stays null until FireflyInstalled first scans the loaded
    /// assemblies.
    /// </summary>
    private static bool? fireflyInstalled;

    /// <summary>
    /// Set by every layer, mesh or proxy change. FixedUpdate calls FireflyRebuild only once
    /// unscaled time reaches nextFirefly, so at most one rebuild per second.
    /// </summary>
    private bool fireflyDirty;
    private float nextFirefly;
    /// <summary>
    /// Glow light and cameras are found by GameObject name in NoFlameLayers and cached here. They
    /// are looked up again only while null.
    /// </summary>
    private Light glow;
    private Camera velCam;
    private Camera fxDepthCam;
    private Camera fxCam;
    /// <summary>
    /// Unscaled-time thresholds: layer work every 2 s, renderer rescans every 2 s, pose checks
    /// every 0.5 s. Setting one to 0 forces the next call to run.
    /// </summary>
    private float nextLayerCheck;
    private float nextScan;
    private float nextPoseCheck;
    /// <summary>
    /// Camera-only flame proxy object and its renderer; both are null whenever no proxy is in use.
    /// </summary>
    private GameObject proxy;
    private MeshRenderer proxyRenderer;

    /// <summary>
    /// Payload GameObjects that PayloadNoFlame moved to noFlameLayer, kept so they can be put back
    /// on layer 0.
    /// </summary>
    private readonly List<GameObject> payloadNoFlame = new List<GameObject>();
    /// <summary>
    /// Original layer of each renderer that HideLayer moved, which RestoreLayer restores.
    /// </summary>
    private readonly Dictionary<MeshRenderer, int> hiddenLayer = new Dictionary<MeshRenderer, int>();
    /// <summary>
    /// Shell and child-part GameObjects moved to noFlameLayer while the proxy is in use.
    /// </summary>
    private readonly List<GameObject> proxyMoved = new List<GameObject>();
    /// <summary>
    /// Parts this module is currently registered on as a shield; it changes only through Refresh
    /// and OnDestroy.
    /// </summary>
    private readonly HashSet<Part> protectedParts = new HashSet<Part>();
    /// <summary>
    /// Scratch sets and stack for the Refresh walk; they are cleared before and after each use.
    /// </summary>
    private readonly HashSet<Part> wanted = new HashSet<Part>();
    private readonly HashSet<Part> visited = new HashSet<Part>();
    private readonly Stack<Part> todo = new Stack<Part>();
    /// <summary>
    /// Parallel lists: candidateMeshes[i] is the mesh of candidates[i] at collection time.
    /// </summary>
    private readonly List<MeshRenderer> candidates = new List<MeshRenderer>();
    private readonly List<Mesh> candidateMeshes = new List<Mesh>();
    /// <summary>
    /// Last part-local pose each candidate was judged at; Same decides whether it has moved.
    /// </summary>
    private readonly Dictionary<MeshRenderer, Matrix4x4> poses = new Dictionary<MeshRenderer, Matrix4x4>();
    private readonly HashSet<MeshRenderer> hidden = new HashSet<MeshRenderer>();
    /// <summary>
    /// Renderer set seen at the last CollectCandidates, which RenderersChanged compares against.
    /// </summary>
    private readonly HashSet<MeshRenderer> known = new HashSet<MeshRenderer>();
    private readonly List<MeshRenderer> scan = new List<MeshRenderer>();
    /// <summary>
    /// Mesh copies created by SplitInward; this module owns them and destroys them in OnDestroy.
    /// </summary>
    private readonly List<Mesh> splitMeshes = new List<Mesh>();

    /// <summary>
    /// Static scratch buffers shared by all instances and filled by Enclosed; CheckPoses trims the
    /// vertex buffer after each pass.
    /// </summary>
    private static readonly Vector3[] corners = new Vector3[8];
    private static readonly List<Vector3> vertices = new List<Vector3>();

    /// <summary>
    /// Scans AssemblyLoader once for an assembly named "Firefly" and caches the answer for the rest
    /// of the session.
    /// </summary>
    private static bool FireflyInstalled()
    {
      if (!fireflyInstalled.HasValue)
      {
        fireflyInstalled = false;
        foreach (AssemblyLoader.LoadedAssembly loaded in AssemblyLoader.loadedAssemblies)
        {
          if (loaded.name == "Firefly")
          {
            fireflyInstalled = true;
            break;
          }
        }
      }
      return fireflyInstalled.Value;
    }

    /// <summary>
    /// True only when the heat-shield node carries a part named MSL.HeatShield on this vessel and
    /// the payload node carries any part on this vessel. Missing nodes, a null part or a null
    /// vessel give false.
    /// </summary>
    public bool ClosedAndLocked()
    {
      if (part == null || vessel == null)
        return false;
      AttachNode shieldNode = part.FindAttachNode(heatShieldNode);
      AttachNode payload = part.FindAttachNode(payloadNode);
      Part shield = shieldNode != null ? shieldNode.attachedPart : null;
      return shield != null && shield.vessel == vessel && shield.partInfo != null && shield.partInfo.name == "MSL.HeatShield"
        && payload != null && payload.attachedPart != null && payload.attachedPart.vessel == vessel;
    }

    /// <summary>
    /// IAirstreamShield accessors; the shielded parts query the shield through these.
    /// </summary>
    public Vessel GetVessel()
    {
      return vessel;
    }

    public Part GetPart()
    {
      return part;
    }

    /// <summary>
    /// Works only in flight. Both event subscriptions are removed in OnDestroy.
    /// </summary>
    public override void OnStart(StartState state)
    {
      base.OnStart(state);
      if (!HighLogic.LoadedSceneIsFlight)
        return;
      GameEvents.onVesselWasModified.Add(OnModified);
      GameEvents.onVesselGoOffRails.Add(OnModified);
      Refresh();
    }

    /// <summary>
    /// Besides re-walking the payload, zeroing nextLayerCheck makes the next NoFlameLayers call do
    /// its full pass instead of waiting up to 2 s.
    /// </summary>
    private void OnModified(Vessel v)
    {
      if (v == vessel)
      {
        Refresh();
        nextLayerCheck = 0f;
      }
    }

    /// <summary>
    /// Order matters. Refresh first brings protectedParts up to date, then renderers are
    /// re-collected if needed, poses are judged, and layers are set. The Firefly rebuild comes last
    /// so all of this step's changes share one rebuild.
    /// </summary>
    private void FixedUpdate()
    {
      if (!HighLogic.LoadedSceneIsFlight)
        return;
      Refresh();
      if (RenderersChanged())
        CollectCandidates();
      CheckPoses();
      NoFlameLayers();
      if (fireflyDirty && Time.unscaledTime >= nextFirefly)
        FireflyRebuild();
    }

    private void NoFlameLayers()
    {
      // An empty noFlameMeshes skips the whole method, including payload prefix handling and the
      // proxy.
      if (noFlameMeshes.Length == 0)
        return;
      // The culling-mask bits are re-added on every call. Everything below runs at most once every
      // 2 s.
      int mask = 1 << noFlameLayer;
      if (velCam != null && (velCam.cullingMask & mask) == 0)
        velCam.cullingMask |= mask;
      if (fxDepthCam != null && (fxDepthCam.cullingMask & mask) == 0)
        fxDepthCam.cullingMask |= mask;
      if (Time.unscaledTime < nextLayerCheck)
        return;

      if (velCam == null)
      {
        GameObject go = GameObject.Find("velocity camera");
        if (go != null)
          velCam = go.GetComponent<Camera>();
      }
      if (fxDepthCam == null)
      {
        GameObject go = GameObject.Find("FXDepthCamera");
        if (go != null)
          fxDepthCam = go.GetComponent<Camera>();
      }
      nextLayerCheck = Time.unscaledTime + 2f;
      // Runs on the same 2 s cadence, so payload prefix meshes follow protectedParts with up to
      // that delay.
      PayloadNoFlame();

      string[] names = noFlameMeshes.Split(',');
      string[] splitNames = splitFlameMeshes.Split(',');
      if (glow == null)
      {
        GameObject go = GameObject.Find("reentryGlowLight");
        if (go != null)
          glow = go.GetComponent<Light>();
      }
      if (glow != null)
        glow.cullingMask |= 1 << noFlameLayer;

      AttachNode shieldNode = part.FindAttachNode(heatShieldNode);
      Part shield = shieldNode != null ? shieldNode.attachedPart : null;
      string[] childParts = noFlameChildParts.Split(',');
      // Same heat-shield test as ClosedAndLocked, but it ignores the payload, so the proxy exists
      // even with no payload attached.
      bool useProxy = flameProxy && shield != null && shield.vessel == vessel && shield.partInfo != null && shield.partInfo.name == "MSL.HeatShield";
      if (!useProxy)
      {
        DropProxy(names);
      }
      else
      {
        if (proxy == null)
          BuildProxy();
        // Walks backwards so RemoveAt does not skip entries. Objects that are destroyed or whose
        // owning part left this vessel are forgotten, and those not named in noFlameMeshes go back
        // to layer 0.
        for (int i = proxyMoved.Count - 1; i >= 0; i--)
        {
          GameObject go = proxyMoved[i];
          Part owner = go != null ? go.GetComponentInParent<Part>() : null;
          if (go == null || owner == null || owner.vessel != vessel)
          {
            if (go != null && go.layer == noFlameLayer && Array.IndexOf(names, go.name) < 0)
              go.layer = 0;
            proxyMoved.RemoveAt(i);
          }
        }
        if (fxCam == null && FXCamera.Instance != null)
          fxCam = FXCamera.Instance.GetComponent<Camera>();
      }

      // Index -2 is this part, -1 is the heat shield (skipped unless it is MSL.HeatShield), and 0
      // and up are children whose partInfo name is listed in noFlameChildParts.
      for (int i = -2; i < part.children.Count; i++)
      {
        Part target = i == -2 ? part : i == -1 ? shield : part.children[i];
        if (target == null)
          continue;
        if (i == -1 && (target.partInfo == null || target.partInfo.name != "MSL.HeatShield"))
          continue;
        if (i >= 0 && (target.partInfo == null || Array.IndexOf(childParts, target.partInfo.name) < 0))
          continue;

        // With the proxy, every collider-less layer-0 renderer owned directly by target moves, not
        // just the named ones. The GetComponentInParent test leaves meshes of nested parts alone,
        // and the proxy's own renderer is excluded so the FX cameras can still see it.
        if (proxy != null)
        {
          foreach (MeshRenderer mr in target.transform.GetComponentsInChildren<MeshRenderer>(true))
          {
            if (mr.gameObject.layer == 0 && mr != proxyRenderer && mr.GetComponent<Collider>() == null && mr.GetComponentInParent<Part>() == target)
            {
              mr.gameObject.layer = noFlameLayer;
              proxyMoved.Add(mr.gameObject);
              fireflyDirty = true;
            }
          }
        }
        else
        {
          // Without a proxy, only renderers whose names are in noFlameMeshes move, and they are
          // not tracked, so DropProxy never returns them.
          foreach (MeshRenderer mr in target.transform.GetComponentsInChildren<MeshRenderer>(true))
          {
            if (mr.gameObject.layer == 0 && Array.IndexOf(names, mr.name) >= 0 && mr.GetComponent<Collider>() == null && mr.GetComponentInParent<Part>() == target)
            {
              mr.gameObject.layer = noFlameLayer;
              fireflyDirty = true;
            }
          }
          foreach (MeshRenderer mr in target.transform.GetComponentsInChildren<MeshRenderer>(true))
          {
            // An existing "<name>_inner" child marks a mesh as already split, so each renderer is
            // split at most once.
            if (mr.gameObject.layer == 0 && Array.IndexOf(splitNames, mr.name) >= 0 && mr.GetComponentInParent<Part>() == target && mr.transform.Find(mr.name + "_inner") == null)
            {
              SplitInward(mr);
              fireflyDirty = true;
            }
          }
        }
      }
    }

    /// <summary>
    /// On failure it clears flameProxy, so later passes take the no-proxy branch instead of
    /// retrying every 2 s.
    /// </summary>
    private void BuildProxy()
    {
      Mesh mesh = ProxyMesh();
      if (mesh == null)
      {
        flameProxy = false;
        return;
      }
      // Borrows the first shared material found on a renderer owned by this part; the proxy never
      // draws on ordinary cameras.
      Material material = null;
      foreach (MeshRenderer mr in part.transform.GetComponentsInChildren<MeshRenderer>(true))
      {
        if (mr.sharedMaterial != null && mr.GetComponentInParent<Part>() == part)
        {
          material = mr.sharedMaterial;
          break;
        }
      }
      if (material == null)
      {
        flameProxy = false;
        return;
      }

      Transform model = part.transform.Find("model");
      if (model == null)
        model = part.transform;
      proxy = new GameObject("atmofx_envelope");
      proxy.layer = 0;
      proxy.transform.SetParent(model, false);
      // Placed at the part's pose, with the inverse of the model's lossy scale, so the proxy
      // vertices (in sealRadius units) are not scaled again by the model.
      proxy.transform.position = part.transform.position;
      proxy.transform.rotation = part.transform.rotation;
      Vector3 scale = model.lossyScale;
      proxy.transform.localScale = new Vector3(1f / scale.x, 1f / scale.y, 1f / scale.z);
      proxy.AddComponent<MeshFilter>().sharedMesh = mesh;
      proxyRenderer = proxy.AddComponent<MeshRenderer>();
      proxyRenderer.sharedMaterial = material;
      proxyRenderer.shadowCastingMode = ShadowCastingMode.Off;
      proxyRenderer.receiveShadows = false;
      // Left disabled: ProxyPreCull turns it on only for the FX, velocity and FX-depth cameras,
      // and ProxyPostRender turns it off after each render. The static Camera hooks must be
      // removed again, which DropProxy does.
      proxyRenderer.enabled = false;
      Camera.onPreCull += ProxyPreCull;
      Camera.onPostRender += ProxyPostRender;
      fireflyDirty = true;
      Debug.Log("[MSLAeroshell] flame proxy: " + mesh.triangles.Length / 3
        + " triangles stand in for the closed shell on the re-entry FX layer, cut at y "
        + (FireflyInstalled() ? proxyAftYFirefly : proxyAftY)
        + (FireflyInstalled() ? " (Firefly)" : " (stock FX)"));
    }

    private void ProxyPreCull(Camera cam)
    {
      if (proxyRenderer == null)
        return;
      proxyRenderer.enabled = cam != null && (ReferenceEquals(cam, fxCam) || ReferenceEquals(cam, velCam) || ReferenceEquals(cam, fxDepthCam));
    }

    private void ProxyPostRender(Camera cam)
    {
      if (proxyRenderer != null)
        proxyRenderer.enabled = false;
    }

    /// <summary>
    /// Names in keep stay on noFlameLayer; every other GameObject in proxyMoved goes back to layer
    /// 0. The mesh is destroyed because ProxyMesh created it. Destroy is deferred to the end of the
    /// frame, so the proxy is detached first to leave the part's hierarchy at once.
    /// </summary>
    private void DropProxy(string[] keep)
    {
      if (proxy == null && proxyMoved.Count == 0)
        return;
      Camera.onPreCull -= ProxyPreCull;
      Camera.onPostRender -= ProxyPostRender;
      if (proxy != null)
      {
        MeshFilter filter = proxy.GetComponent<MeshFilter>();
        if (filter != null && filter.sharedMesh != null)
          Destroy(filter.sharedMesh);
        proxy.name = "flame_proxy_removed";
        proxy.transform.SetParent(null, false);
        Destroy(proxy);
      }
      proxy = null;
      proxyRenderer = null;
      foreach (GameObject go in proxyMoved)
      {
        if (go != null && go.layer == noFlameLayer)
        {
          if (keep == null || Array.IndexOf(keep, go.name) < 0)
            go.layer = 0;
        }
      }
      proxyMoved.Clear();
      fireflyDirty = true;
    }

    private Mesh ProxyMesh()
    {
      // Profile in part-local (y, r), cut where it crosses the aft plane.
      List<Vector2> profile = new List<Vector2>();
      // Pairs that do not parse as two invariant-culture floats are skipped, and negative radii
      // are clamped to 0.
      foreach (string pair in proxyProfile.Split(';'))
      {
        string[] values = pair.Split(',');
        float y, r;
        if (values.Length != 2
            || !float.TryParse(values[0], NumberStyles.Float, CultureInfo.InvariantCulture, out y)
            || !float.TryParse(values[1], NumberStyles.Float, CultureInfo.InvariantCulture, out r))
          continue;
        Vector2 point = new Vector2(y * sealRadius, Mathf.Max(0f, r) * sealRadius);
        float aftY = (FireflyInstalled() ? proxyAftYFirefly : proxyAftY) * sealRadius;
        // The first point below the aft plane ends the profile after adding the interpolated
        // crossing. With stock FX, aftY = -0.445; between y 0.008, r 2.2304 and y -0.905, r
        // 1.5429, t = 0.453 / 0.913 ≈ 0.496 gives a crossing radius of about 1.889.
        if (point.x < aftY && profile.Count > 0)
        {
          Vector2 last = profile[profile.Count - 1];
          if (last.x > aftY + 1e-05f)
            profile.Add(Vector2.Lerp(last, point, (last.x - aftY) / (last.x - point.x)));
          break;
        }
        profile.Add(point);
      }

      int segments = Mathf.Clamp(proxySegments, 8, 256);
      // Fewer than three profile points yield no mesh, and BuildProxy then gives up on the proxy.
      if (profile.Count < 3)
        return null;

      // Spread the extra rings over the longest spans.
      int ringCount = Mathf.Max(profile.Count, proxyTriangles / (2 * segments) + 2);
      int[] extra = new int[profile.Count - 1];
      // Greedy: each extra ring goes to the span whose current sub-step, its length / (extra + 1),
      // is longest. Ties go to the lowest index.
      for (int left = ringCount - profile.Count; left > 0; left--)
      {
        int longest = 0;
        float longestStep = -1f;
        for (int i = 0; i < extra.Length; i++)
        {
          float step = (profile[i + 1] - profile[i]).magnitude / (extra[i] + 1);
          if (step > longestStep)
          {
            longestStep = step;
            longest = i;
          }
        }
        extra[longest]++;
      }

      // Each span adds its start point plus its extra points, and the last profile point closes
      // the list, so rings.Count equals ringCount.
      List<Vector2> rings = new List<Vector2>();
      for (int i = 0; i < extra.Length; i++)
      {
        for (int j = 0; j <= extra[i]; j++)
          rings.Add(Vector2.Lerp(profile[i], profile[i + 1], (float)j / (float)(extra[i] + 1)));
      }
      rings.Add(profile[profile.Count - 1]);

      // A ring on the axis collapses to a single vertex.
      float onAxis = 0.0001f * sealRadius;
      List<Vector3> verts = new List<Vector3>();
      int[] ringStart = new int[rings.Count];
      for (int i = 0; i < rings.Count; i++)
      {
        ringStart[i] = verts.Count;
        // A ring with radius under onAxis becomes a single pole vertex, so the mesh is closed only
        // where the profile reaches r = 0 and stays open at an aft cut elsewhere.
        if (rings[i].y <= onAxis)
        {
          verts.Add(new Vector3(0f, rings[i].x, 0f));
          continue;
        }
        for (int k = 0; k < segments; k++)
        {
          float angle = 2f * Mathf.PI * k / segments;
          verts.Add(new Vector3(rings[i].y * Mathf.Cos(angle), rings[i].x, rings[i].y * Mathf.Sin(angle)));
        }
      }

      List<int> tris = new List<int>();
      for (int i = 0; i + 1 < rings.Count; i++)
      {
        bool thisPole = rings[i].y <= onAxis;
        bool nextPole = rings[i + 1].y <= onAxis;
        // A span between two poles has no area. A pole on one side turns the quad strip into a
        // triangle fan by dropping the triangle that would repeat the pole.
        if (thisPole && nextPole)
          continue;
        for (int k = 0; k < segments; k++)
        {
          int k1 = (k + 1) % segments;
          int a0 = ringStart[i] + (thisPole ? 0 : k);
          int a1 = ringStart[i] + (thisPole ? 0 : k1);
          int b0 = ringStart[i + 1] + (nextPole ? 0 : k);
          int b1 = ringStart[i + 1] + (nextPole ? 0 : k1);
          if (!nextPole)
          {
            tris.Add(a0);
            tris.Add(b1);
            tris.Add(b0);
          }
          if (!thisPole)
          {
            tris.Add(a0);
            tris.Add(a1);
            tris.Add(b1);
          }
        }
      }

      // Pockets are cut before inflation, so node distances are measured on the uninflated
      // surface. Only triangles are removed; their vertices stay in the mesh.
      CutPockets(verts, tris);

      if (proxyInflate != 0f)
      {
        Vector3 centre = new Vector3(0f, 0.5f * (profile[0].x + profile[profile.Count - 1].x), 0f);
        for (int i = 0; i < verts.Count; i++)
          verts[i] = centre + (verts[i] - centre) * (1f + proxyInflate);
      }

      Mesh mesh = new Mesh();
      mesh.name = "MSL_FlameProxy";
      mesh.SetVertices(verts);
      mesh.SetTriangles(tris, 0);
      mesh.RecalculateNormals();

      // Make the normals face outward.
      Vector3[] normals = mesh.normals;
      // Sums the radial part of each normal dotted with its vertex. A negative total means most
      // faces point inward, so each triangle's winding is flipped by swapping its first two
      // indices.
      float outward = 0f;
      for (int i = 0; i < verts.Count; i++)
        outward += normals[i].x * verts[i].x + normals[i].z * verts[i].z;
      if (outward < 0f)
      {
        for (int i = 0; i < tris.Count; i += 3)
        {
          int swap = tris[i];
          tris[i] = tris[i + 1];
          tris[i + 1] = swap;
        }
        mesh.SetTriangles(tris, 0);
        mesh.RecalculateNormals();
      }
      mesh.RecalculateBounds();
      return mesh;
    }

    /// <summary>
    /// For each attach node whose id starts with a listed prefix, drops every triangle within the
    /// pocket radius of any of five probes. The probes sit along the node orientation at -r, -r/2,
    /// 0, r/2 and r from the node position.
    /// </summary>
    private void CutPockets(List<Vector3> verts, List<int> tris)
    {
      if (proxyPocketNodes.Length == 0 || proxyPocketRadius <= 0f)
        return;
      string[] prefixes = proxyPocketNodes.Split(',');
      float radius = proxyPocketRadius * sealRadius;
      int removed = 0;
      int pockets = 0;
      foreach (AttachNode node in part.attachNodes)
      {
        bool match = false;
        foreach (string prefix in prefixes)
        {
          // Empty prefixes, for example from a trailing comma, match nothing.
          if (prefix.Length > 0 && node.id.StartsWith(prefix))
            match = true;
        }
        if (!match)
          continue;
        pockets++;
        Vector3 axis = node.orientation.normalized;
        // Walks triangles backwards so RemoveRange does not shift those not yet tested.
        for (int i = tris.Count - 3; i >= 0; i -= 3)
        {
          Vector3 a = verts[tris[i]];
          Vector3 b = verts[tris[i + 1]];
          Vector3 c = verts[tris[i + 2]];
          bool hit = false;
          for (int step = -2; step <= 2 && !hit; step++)
          {
            Vector3 probe = node.position + axis * (step * 0.5f * radius);
            hit = (ClosestOnTriangle(probe, a, b, c) - probe).sqrMagnitude < radius * radius;
          }
          if (hit)
          {
            tris.RemoveRange(i, 3);
            removed++;
          }
        }
      }
      if (pockets > 0)
        Debug.Log("[MSLAeroshell] flame proxy: " + removed + " triangles left out over " + pockets + " balance-mass pockets");
    }

    /// <summary>
    /// Finds the closest point by testing the regions of a, b, edge ab, c, edge ac and edge bc in
    /// turn, returning the point in the first region that contains p. Otherwise p projects inside
    /// the triangle and the barycentric weights vb and vc give the point.
    /// </summary>
    private static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
      Vector3 ab = b - a;
      Vector3 ac = c - a;
      Vector3 ap = p - a;
      float d1 = Vector3.Dot(ab, ap);
      float d2 = Vector3.Dot(ac, ap);
      if (d1 <= 0f && d2 <= 0f)
        return a;
      Vector3 bp = p - b;
      float d3 = Vector3.Dot(ab, bp);
      float d4 = Vector3.Dot(ac, bp);
      if (d3 >= 0f && d4 <= d3)
        return b;
      float vc = d1 * d4 - d3 * d2;
      if (vc <= 0f && d1 >= 0f && d3 <= 0f)
        return a + ab * (d1 / (d1 - d3));
      Vector3 cp = p - c;
      float d5 = Vector3.Dot(ab, cp);
      float d6 = Vector3.Dot(ac, cp);
      if (d6 >= 0f && d5 <= d6)
        return c;
      float vb = d5 * d2 - d1 * d6;
      if (vb <= 0f && d2 >= 0f && d6 <= 0f)
        return a + ac * (d2 / (d2 - d6));
      float va = d3 * d6 - d5 * d4;
      if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f)
        return b + (c - b) * ((d4 - d3) / (d4 - d3 + (d5 - d6)));
      float denom = 1f / (va + vb + vc);
      return a + ab * (vb * denom) + ac * (vc * denom);
    }

    /// <summary>
    /// With nothing shielded, returns every payload mesh it moved to layer 0. Otherwise it moves
    /// collider-less layer-0 renderers of shielded parts whose names start with a listed prefix and
    /// records them for that later return.
    /// </summary>
    private void PayloadNoFlame()
    {
      if (protectedParts.Count == 0)
      {
        foreach (GameObject go in payloadNoFlame)
        {
          if (go != null && go.layer == noFlameLayer)
            go.layer = 0;
        }
        if (payloadNoFlame.Count > 0)
          fireflyDirty = true;
        payloadNoFlame.Clear();
        return;
      }
      if (noFlamePayloadMeshes.Length == 0)
        return;
      string[] prefixes = noFlamePayloadMeshes.Split(',');
      foreach (Part p in protectedParts)
      {
        if (p == null)
          continue;
        foreach (MeshRenderer mr in p.transform.GetComponentsInChildren<MeshRenderer>(true))
        {
          if (mr.gameObject.layer != 0 || mr.GetComponent<Collider>() != null)
            continue;
          foreach (string prefix in prefixes)
          {
            if (prefix.Length > 0 && mr.name.StartsWith(prefix))
            {
              mr.gameObject.layer = noFlameLayer;
              payloadNoFlame.Add(mr.gameObject);
              fireflyDirty = true;
              break;
            }
          }
        }
      }
    }

    /// <summary>
    /// Splits a readable mesh into an outer copy kept on the renderer and an inner copy on a new
    /// child on noFlameLayer. The shared source mesh is left untouched. Unreadable meshes, and
    /// meshes whose normal count differs from their vertex count, are skipped.
    /// </summary>
    private void SplitInward(MeshRenderer mr)
    {
      MeshFilter filter = mr.GetComponent<MeshFilter>();
      if (filter == null || filter.sharedMesh == null || !filter.sharedMesh.isReadable)
        return;
      Mesh source = filter.sharedMesh;
      Vector3[] meshVertices = source.vertices;
      Vector3[] meshNormals = source.normals;
      if (meshNormals.Length != meshVertices.Length)
        return;

      Matrix4x4 toPart = part.transform.worldToLocalMatrix * mr.transform.localToWorldMatrix;
      Vector3 centre = new Vector3(0f, splitCentreY * sealRadius, 0f);
      float radiusSqr = splitRadius * sealRadius * splitRadius * sealRadius;
      // For meshes in splitWholeMeshes, a vertex is inward just by lying inside the split
      // cylinder. For others, its part-space normal must also point toward the centre point,
      // meaning a negative dot product.
      bool whole = Array.IndexOf(splitWholeMeshes.Split(','), mr.name) >= 0;
      bool[] inward = new bool[meshVertices.Length];
      for (int i = 0; i < meshVertices.Length; i++)
      {
        Vector3 p = toPart.MultiplyPoint3x4(meshVertices[i]);
        inward[i] = p.x * p.x + p.z * p.z < radiusSqr && (whole || Vector3.Dot(toPart.MultiplyVector(meshNormals[i]), p - centre) < 0f);
      }

      Mesh outer = Instantiate(source);
      Mesh inner = Instantiate(source);
      splitMeshes.Add(outer);
      splitMeshes.Add(inner);
      int innerCount = 0;
      List<int> outerTris = new List<int>();
      List<int> innerTris = new List<int>();
      for (int sub = 0; sub < source.subMeshCount; sub++)
      {
        int[] tris = source.GetTriangles(sub);
        outerTris.Clear();
        innerTris.Clear();
        for (int i = 0; i < tris.Length; i += 3)
        {
          // A triangle goes to the inner mesh only when all three of its vertices are inward.
          // Mixed triangles stay outside, so the seam stays on the outer mesh.
          bool isInner = inward[tris[i]] && inward[tris[i + 1]] && inward[tris[i + 2]];
          List<int> into = isInner ? innerTris : outerTris;
          into.Add(tris[i]);
          into.Add(tris[i + 1]);
          into.Add(tris[i + 2]);
          if (isInner)
            innerCount++;
        }
        outer.SetTriangles(outerTris, sub);
        inner.SetTriangles(innerTris, sub);
      }

      GameObject innerObject = new GameObject(mr.name + "_inner");
      innerObject.transform.SetParent(mr.transform, false);
      innerObject.layer = noFlameLayer;
      innerObject.AddComponent<MeshFilter>().sharedMesh = inner;
      innerObject.AddComponent<MeshRenderer>().sharedMaterials = mr.sharedMaterials;
      filter.sharedMesh = outer;
      Debug.Log("[MSLAeroshell] " + mr.name + ": " + innerCount + " inward triangles off the re-entry FX layer");
    }

    /// <summary>
    /// Depth-first walk from the payload node's part across both parent and child links. This part
    /// is pre-marked visited so the walk never passes back through it. A part is accepted if its
    /// centre of mass is inside the cylinder, or if it is physicsless with an accepted parent. Only
    /// accepted parts spread the walk, so an outside part cuts off everything behind it.
    /// </summary>
    private void Refresh()
    {
      wanted.Clear();
      visited.Clear();
      todo.Clear();
      if (ClosedAndLocked())
      {
        visited.Add(part);
        todo.Push(part.FindAttachNode(payloadNode).attachedPart);
        while (todo.Count > 0)
        {
          Part p = todo.Pop();
          if (p == null || p.vessel != vessel || !visited.Add(p))
            continue;
          bool physicsless = p.physicalSignificance == Part.PhysicalSignificance.NONE && p.parent != null && wanted.Contains(p.parent);
          Vector3 com = part.transform.InverseTransformPoint(p.transform.TransformPoint(p.CoMOffset));
          if (physicsless || !(com.y < minPayloadY) && !(com.y > maxPayloadY) && !(com.x * com.x + com.z * com.z > maxPayloadRadius * maxPayloadRadius))
          {
            wanted.Add(p);
            if (p.parent != null)
              todo.Push(p.parent);
            foreach (Part child in p.children)
              todo.Push(child);
          }
        }
      }

      // Shield registration is applied as a difference: parts leaving the set get RemoveShield,
      // parts joining get AddShield, and unchanged ones are not touched.
      bool changed = !protectedParts.SetEquals(wanted);
      foreach (Part p in protectedParts)
      {
        if (p != null && !wanted.Contains(p))
          p.RemoveShield(this);
      }
      foreach (Part p in wanted)
      {
        if (!protectedParts.Contains(p))
          p.AddShield(this);
      }
      if (protectedParts.Count != wanted.Count)
      {
        status = wanted.Count > 0
          ? Localizer.Format("#MSL_Aeroshell_UI_closed_1_payload_parts_shielded", wanted.Count.ToString())
          : MSL.Localization.Text.Get("#MSL_Aeroshell_UI_open");
      }
      protectedParts.Clear();
      protectedParts.UnionWith(wanted);
      wanted.Clear();
      visited.Clear();
      // Candidates are rebuilt only when the shielded set changed; other renderer changes come
      // through RenderersChanged.
      if (changed)
        CollectCandidates();
    }

    /// <summary>
    /// Show first restores every hidden renderer, and clearing poses with nextPoseCheck = 0 makes
    /// the next CheckPoses judge every candidate afresh. known is refreshed even when both flags
    /// are off, so RenderersChanged stops reporting the same change.
    /// </summary>
    private void CollectCandidates()
    {
      Show();
      candidates.Clear();
      candidateMeshes.Clear();
      poses.Clear();
      nextPoseCheck = 0f;
      Scan();
      known.Clear();
      known.UnionWith(scan);
      if (!hideEnclosedPayload && !enclosedNoFlame)
        return;
      foreach (MeshRenderer mr in scan)
      {
        // Show has just cleared forceRenderingOff on the renderers this module hid, so this skips
        // only renderers turned off elsewhere.
        if (mr.forceRenderingOff)
          continue;
        MeshFilter filter = mr.GetComponent<MeshFilter>();
        if (filter == null || filter.sharedMesh == null)
          continue;
        candidates.Add(mr);
        candidateMeshes.Add(filter.sharedMesh);
      }
      scan.Clear();
    }

    /// <summary>
    /// Collects renderers owned directly by each shielded part, not by nested parts, including
    /// inactive ones.
    /// </summary>
    private void Scan()
    {
      scan.Clear();
      foreach (Part p in protectedParts)
      {
        if (p == null)
          continue;
        foreach (MeshRenderer mr in p.transform.GetComponentsInChildren<MeshRenderer>(true))
        {
          if (mr.GetComponentInParent<Part>() == p)
            scan.Add(mr);
        }
      }
    }

    /// <summary>
    /// At most every 2 s, reports whether the owned renderer set differs from known, first by count
    /// and then by membership.
    /// </summary>
    private bool RenderersChanged()
    {
      if (protectedParts.Count == 0 || Time.unscaledTime < nextScan)
        return false;
      nextScan = Time.unscaledTime + 2f;
      Scan();
      bool changed = scan.Count != known.Count;
      if (!changed)
      {
        foreach (MeshRenderer mr in scan)
        {
          if (!known.Contains(mr))
          {
            changed = true;
            break;
          }
        }
      }
      scan.Clear();
      return changed;
    }

    /// <summary>
    /// Re-judges only candidates whose part-local pose moved beyond Same's tolerance since their
    /// last judgement.
    /// </summary>
    private void CheckPoses()
    {
      if (candidates.Count == 0 || Time.unscaledTime < nextPoseCheck)
        return;
      nextPoseCheck = Time.unscaledTime + 0.5f;
      Stopwatch watch = Stopwatch.StartNew();
      Matrix4x4 toPart = part.transform.worldToLocalMatrix;
      int hiddenBefore = hidden.Count;
      int judged = 0;
      for (int i = 0; i < candidates.Count; i++)
      {
        MeshRenderer mr = candidates[i];
        if (mr == null)
          continue;
        Matrix4x4 pose = toPart * mr.transform.localToWorldMatrix;
        Matrix4x4 last;
        if (poses.TryGetValue(mr, out last) && Same(last, pose))
          continue;
        poses[mr] = pose;
        judged++;
        // && binds tighter than ||. With allPayloadNoFlame and hideEnclosedPayload unset, every
        // candidate is hidden without a geometry test; otherwise Enclosed decides.
        bool hide = allPayloadNoFlame && !hideEnclosedPayload || Enclosed(pose, candidateMeshes[i]);
        if (hide == hidden.Contains(mr))
          continue;
        if (hideEnclosedPayload)
          mr.forceRenderingOff = hide;
        if (hide)
        {
          hidden.Add(mr);
          HideLayer(mr);
        }
        else
        {
          hidden.Remove(mr);
          RestoreLayer(mr);
        }
        fireflyDirty = true;
      }
      if (judged == 0)
        return;
      vertices.Clear();
      vertices.TrimExcess();
      // Logs only when the hidden count changed or when every pose was judged this pass, as on the
      // first pass after CollectCandidates.
      if (hidden.Count == hiddenBefore && poses.Count > judged)
        return;

      long triangles = 0L;
      for (int i = 0; i < candidates.Count; i++)
      {
        if (candidates[i] != null && hidden.Contains(candidates[i]))
        {
          for (int sub = 0; sub < candidateMeshes[i].subMeshCount; sub++)
            triangles += candidateMeshes[i].GetIndexCount(sub) / 3u;
        }
      }
      Debug.Log("[MSLAeroshell] closed shell: " + hidden.Count + " of " + candidates.Count + " payload meshes (" + triangles + " tris) "
        + (allPayloadNoFlame && !hideEnclosedPayload ? "in the closed shell" : "enclosed") + " and "
        + (hideEnclosedPayload ? "not drawn" : "off the FX layer") + "; " + judged + " re-judged in " + watch.ElapsedMilliseconds + " ms");
    }

    /// <summary>
    /// Poses match when each 3x3 rotation-scale entry differs by at most 0.01 and each translation
    /// component by less than 0.02 part-local units.
    /// </summary>
    private static bool Same(Matrix4x4 a, Matrix4x4 b)
    {
      for (int col = 0; col < 3; col++)
      {
        for (int row = 0; row < 3; row++)
        {
          if (Mathf.Abs(a[row, col] - b[row, col]) > 0.01f)
            return false;
        }
      }
      return Mathf.Abs(a.m03 - b.m03) < 0.02f && Mathf.Abs(a.m13 - b.m13) < 0.02f && Mathf.Abs(a.m23 - b.m23) < 0.02f;
    }

    /// <summary>
    /// Undoes every hide: re-enables rendering if this module disabled it and restores the recorded
    /// layers, then forgets both records.
    /// </summary>
    private void Show()
    {
      foreach (MeshRenderer mr in hidden)
      {
        if (mr != null)
        {
          if (hideEnclosedPayload)
            mr.forceRenderingOff = false;
          RestoreLayer(mr);
        }
      }
      if (hidden.Count > 0)
        fireflyDirty = true;
      hidden.Clear();
      hiddenLayer.Clear();
    }

    /// <summary>
    /// Records a renderer's layer once before moving it. Renderers already on noFlameLayer or
    /// carrying a collider are left alone, so there is nothing to restore for them.
    /// </summary>
    private void HideLayer(MeshRenderer mr)
    {
      if (mr.gameObject.layer == noFlameLayer || hiddenLayer.ContainsKey(mr) || mr.GetComponent<Collider>() != null)
        return;
      hiddenLayer[mr] = mr.gameObject.layer;
      mr.gameObject.layer = noFlameLayer;
    }

    /// <summary>
    /// Restores only if the object is still on noFlameLayer, so a layer changed elsewhere in the
    /// meantime is kept.
    /// </summary>
    private void RestoreLayer(MeshRenderer mr)
    {
      int layer;
      if (!hiddenLayer.TryGetValue(mr, out layer))
        return;
      hiddenLayer.Remove(mr);
      if (mr != null && mr.gameObject.layer == noFlameLayer)
        mr.gameObject.layer = layer;
    }

    /// <summary>
    /// Only the first vessel module whose type is named AtmoFxModule is used. If it reports
    /// isLoaded false through a field or property, nothing is rebuilt. The dirty flag is cleared
    /// before the attempt, so a failed or skipped rebuild waits for the next change.
    /// </summary>
    private void FireflyRebuild()
    {
      nextFirefly = Time.unscaledTime + 1f;
      fireflyDirty = false;
      if (vessel == null || vessel.vesselModules == null)
        return;
      const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
      foreach (VesselModule module in vessel.vesselModules)
      {
        if (module == null || module.GetType().Name != "AtmoFxModule")
          continue;
        try
        {
          Type type = module.GetType();
          object loaded = null;
          FieldInfo field = type.GetField("isLoaded", flags);
          if (field != null)
          {
            loaded = field.GetValue(module);
          }
          else
          {
            PropertyInfo property = type.GetProperty("isLoaded", flags);
            if (property != null)
              loaded = property.GetValue(module, null);
          }
          if (loaded is bool && !(bool)loaded)
            return;
          // Prefers a parameterless OnVesselPartCountChanged and falls back to a parameterless
          // CreateVesselFx.
          MethodInfo rebuild = type.GetMethod("OnVesselPartCountChanged", flags, null, Type.EmptyTypes, null)
            ?? type.GetMethod("CreateVesselFx", flags, null, Type.EmptyTypes, null);
          if (rebuild == null)
            return;
          rebuild.Invoke(module, null);
          Debug.Log("[MSLAeroshell] Firefly envelopes rebuilt (" + hidden.Count + " hidden payload meshes, layer " + noFlameLayer + " skipped)");
        }
        catch (Exception e)
        {
          Debug.LogWarning("[MSLAeroshell] Firefly rebuild failed: " + e.Message);
        }
        return;
      }
    }

    /// <summary>
    /// Fast path: if all eight corners of the mesh's local bounds, mapped into part space, pass
    /// Inside, the mesh counts as enclosed. Otherwise every vertex must pass, and an unreadable
    /// mesh counts as not enclosed.
    /// </summary>
    private bool Enclosed(Matrix4x4 m, Mesh mesh)
    {
      Bounds bounds = mesh.bounds;
      Vector3 centre = bounds.center;
      Vector3 extents = bounds.extents;
      for (int i = 0; i < 8; i++)
      {
        // Bits 0, 1 and 2 of i pick the sign of x, y and z; for example, i = 5 is (+x, -y, +z).
        corners[i] = centre + new Vector3((i & 1) != 0 ? extents.x : -extents.x,
                                          (i & 2) != 0 ? extents.y : -extents.y,
                                          (i & 4) != 0 ? extents.z : -extents.z);
      }
      bool inside = true;
      for (int i = 0; i < 8 && inside; i++)
        inside = Inside(m.MultiplyPoint3x4(corners[i]));
      if (inside)
        return true;
      if (!mesh.isReadable)
        return false;
      mesh.GetVertices(vertices);
      for (int i = 0; i < vertices.Count; i++)
      {
        if (!Inside(m.MultiplyPoint3x4(vertices[i])))
          return false;
      }
      return true;
    }

    /// <summary>
    /// At y = -0.5 with the defaults, t = 0.5 / 0.9049 = 0.5525, so the wall is 2.2248 - 0.6819 *
    /// 0.5525 - 0.06 ≈ 1.788. A point 1.8 from the axis is outside.
    /// </summary>
    private bool Inside(Vector3 p)
    {
      float wall;
      if (p.y >= 0f)
        wall = Mathf.Min(sealRadius, sealRadius - (p.y - forebodyInset * sealRadius) * Mathf.Tan(forebodyCone * Mathf.Deg2Rad));
      else if (p.y >= hipY)
        wall = Mathf.Lerp(sealRadius, hipRadius, p.y / hipY) - wallMargin;
      else if (p.y >= bipY)
        wall = Mathf.Lerp(hipRadius, bipRadius, (p.y - hipY) / (bipY - hipY)) - wallMargin;
      else
        return false;
      return wall > 0f && p.x * p.x + p.z * p.z <= wall * wall;
    }

    /// <summary>
    /// Unsubscribes from events, unregisters the shields, and clears protectedParts so
    /// PayloadNoFlame takes its restore path. DropProxy keeps the noFlameMeshes names on the layer
    /// and removes the camera hooks. Finally, hidden renderers are restored and the owned split
    /// meshes destroyed.
    /// </summary>
    private void OnDestroy()
    {
      GameEvents.onVesselWasModified.Remove(OnModified);
      GameEvents.onVesselGoOffRails.Remove(OnModified);
      foreach (Part p in protectedParts)
      {
        if (p != null)
          p.RemoveShield(this);
      }
      protectedParts.Clear();
      // With no part shielded, PayloadNoFlame puts the payload meshes it moved back on layer 0.
      PayloadNoFlame();
      DropProxy(noFlameMeshes.Split(','));
      Show();
      wanted.Clear();
      visited.Clear();
      todo.Clear();
      foreach (Mesh mesh in splitMeshes)
      {
        if (mesh != null)
          Destroy(mesh);
      }
      splitMeshes.Clear();
    }
  }
}
