using System.Collections.Generic;
using UnityEngine;

namespace MSLAeroshell
{
    // Ejects the parachute canister's clamshell lid at parachute deploy.
    //
    // When the parachute module disables the lid, a collider-free copy of the lid model is flung
    // off along the eject axis. It carries a small lateral component and a spin, and it flies with
    // quadratic drag relative to the part. The module also fires a mortar flash with flame and
    // smoke bursts, gives the vessel a short recoil, and plays a brief collapse of the canopy.
    public class ModuleMSLParachuteLidFX : PartModule
    {
        // The part's model transform name of the clamshell lid.
        [KSPField] public string lidName = "PCC_Lid";
        // Ejection axis and its side axis, in the part's transform space.
        [KSPField] public Vector3 ejectAxis = new Vector3(0f, -1f, 0f);
        [KSPField] public Vector3 sideAxis  = new Vector3(1f,  0f, 0f);
        [KSPField] public float ejectSpeed = 39f;
        [KSPField] public float ejectDelay = 0.1f;
        [KSPField] public float sideSpeed = 6f;
        [KSPField] public float dragPerMass = 0.115f;
        [KSPField] public float maxAccel = 400f;
        [KSPField] public float spinRate = 540f;
        [KSPField] public float lifetime = 6f;
        [KSPField] public float maxDistance = 400f;

        // Mortar flash at the lid's mouth: a point light plus stock-shader particle bursts for
        // flame and smoke. The smoke drifts back against the fall at q-scaled deceleration.
        [KSPField] public float flashTime = 0.08f;
        [KSPField] public float flashIntensity = 2.5f;
        [KSPField] public float flashRange = 8f;
        [KSPField] public float fxTime = 1.5f;
        // Recoil on the vessel: a velocity change spread over a short time.
        [KSPField] public float recoilDeltaV = 0.743f;
        [KSPField] public float recoilTime = 0.04f;
        [KSPField] public float smokeDragPerQ = 0.5f;
        [KSPField] public float smokeMaxAccel = 400f;

        private float scale = 1f;   // the lid's scale, set at OnStart

        // The canopy's partial collapse is a scale breath. It starts firstPeakTime after the lid
        // fires and lasts collapseTime.
        [KSPField] public string canopyName = "MSL_DGB_canopy";
        [KSPField] public float firstPeakTime = 1.77f;
        [KSPField] public float collapseTime = 0.8f;
        [KSPField] public float collapseDepth = 0.14f;
        private float canopyAge = -1f;
        private readonly List<Object> owned = new List<Object>();

        private Transform lid;
        private Vector3 muzzleLocal;      // the lid mesh's bound centre: the flash's mortar mouth
        private bool lastActive;
        private bool primed;
        private float unpackedTime;

        private GameObject pivot;
        private Vector3 offset;
        private Vector3 velocity;
        private Vector3 spinAxis;
        private Quaternion seatedRotation; // lid rotation relative to the part, captured at fire
        private float flightTime;
        private GameObject fx;
        private Light flash;
        private float fxAge;
        private float recoilLeft;
        private Vector3 recoilDir;
        private Transform canopy;
        private Vector3 canopyBase;       // the canopy's local scale before the breath
        private bool canopyHeld;
        private float collapseScale;      // 0 at Mach 0.8, linearly 1 at Mach 1.7

        public override string GetInfo()
        {
            return "";
        }

        public override void OnStart(StartState state)
        {
            base.OnStart(state);
            if (!HighLogic.LoadedSceneIsFlight) return;
            lid = part.FindModelTransform(lidName);
            if (lid == null) return;
            canopy = part.FindModelTransform(canopyName);
            // The lid's world x scale sizes speeds, distances and effects. A non-positive value
            // falls back to 1.
            scale = lid.lossyScale.x;
            if (scale <= 0f) scale = 1f;
            // The blast emanates from the lid mesh's bounding centre, expressed in part space.
            Bounds mesh = new Bounds();
            bool found = false;
            foreach (MeshFilter f in lid.GetComponentsInChildren<MeshFilter>(true))
            {
                if (f.sharedMesh == null) continue;
                Bounds b = f.sharedMesh.bounds;
                // Only each mesh's bounds centre is gathered, so the muzzle is the centre of the
                // box around those centres.
                Vector3 c = part.transform.InverseTransformPoint(f.transform.TransformPoint(b.center));
                if (found) mesh.Encapsulate(c);
                else { mesh = new Bounds(c, Vector3.zero); found = true; }
            }
            // Without any mesh, the lid's own pivot serves as the muzzle.
            muzzleLocal = found ? mesh.center : part.transform.InverseTransformPoint(lid.position);
        }

        private void Update()
        {
            if (lid == null || !HighLogic.LoadedSceneIsFlight || vessel == null) return;
            bool active = lid.gameObject.activeSelf;
            if (vessel.packed)
            {
                lastActive = active;
                unpackedTime = 0f;
                primed = false;
                Clear();
                return;
            }
            unpackedTime += Time.deltaTime;
            if (!primed)
            {
                // For the first half second after unpacking, only track the lid's state. A lid
                // that is already disabled at load is then not taken for an ejection.
                lastActive = active;
                // The half second is counted in frame time since the vessel unpacked.
                if (unpackedTime > 0.5f) primed = true;
                return;
            }
            // Only an active-to-inactive change counts as an ejection.
            if (lastActive && !active) Fire();
            lastActive = active;
        }

        // The lid has just been disabled: throw its copy and start the effects.
        private void Fire()
        {
            // Any earlier copy, recoil, breath or effects are removed before a new ejection
            // starts.
            Clear();

            Vector3 axis = part.transform.TransformDirection(ejectAxis).normalized;
            Vector3 sideways = part.transform.TransformDirection(
                Vector3.ProjectOnPlane(sideAxis, ejectAxis)).normalized;
            Vector3 muzzle = part.transform.TransformPoint(muzzleLocal);

            // Airflow direction, or the eject axis when the vessel is nearly at rest.
            Vector3 flow = vessel.srf_velocity.sqrMagnitude > 1.0
                ? -vessel.srf_velocity.normalized : axis;
            double q = 0.5 * vessel.atmDensity * vessel.srfSpeed * vessel.srfSpeed;
            Debug.Log(string.Format("[MSL] PCC lid ejected: axis . airflow {0:F2}, speed {1:F0} m/s, density {2:F4}, q {3:F0} Pa",
                Vector3.Dot(axis, flow), vessel.srfSpeed, vessel.atmDensity, q));
            // The vessel recoils against the eject axis.
            recoilDir = -axis;
            // Recoil only runs when both values are positive, which also keeps recoilTime out of a
            // division by zero.
            recoilLeft = recoilDeltaV > 0f && recoilTime > 0f ? recoilTime : 0f;
            // The collapse is a high-Mach effect, so the breath fades to nothing at Mach 0.8.
            collapseScale = Mathf.Clamp01(((float)vessel.mach - 0.8f) / 0.9f);
            // A negative canopyAge means no breath. A positive collapseTime is required because
            // Collapse divides by it.
            canopyAge = canopy != null && collapseTime > 0f && collapseScale > 0f ? 0f : -1f;
            pivot = new GameObject("MSL PCC lid (ejected)");
            pivot.transform.position = muzzle;
            pivot.transform.rotation = lid.rotation;

            GameObject body = Object.Instantiate(lid.gameObject, lid.position, lid.rotation);
            body.name = "MSL ejected lid";
            foreach (Collider c in body.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
            // Strip every component but transforms, mesh filters and mesh renderers, before
            // reparenting the copy.
            foreach (Component comp in body.GetComponentsInChildren<Component>(true))
                if (!(comp is Transform) && !(comp is MeshFilter) && !(comp is MeshRenderer))
                    Object.DestroyImmediate(comp);
            // The copy was instantiated without a parent, so its local scale must be set to the
            // lid's world scale. SetParent with worldPositionStays keeps that size under the
            // unscaled pivot.
            body.transform.localScale = lid.lossyScale;
            body.transform.SetParent(pivot.transform, true);
            // The copy must render regardless of the part's renderer state.
            foreach (Renderer r in body.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = true;
                r.forceRenderingOff = false;
                r.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Simple;
                r.probeAnchor = part.transform;
            }
            // Instantiate copies the lid's just-disabled state, so the copy starts inactive until
            // this call.
            body.SetActive(true);

            offset = muzzle - part.transform.position;
            // At scale 1 the defaults give 39 m/s along the axis and 6 m/s sideways, about 39.5
            // m/s in all.
            velocity = (axis * ejectSpeed + sideways * sideSpeed) * scale;
            spinAxis = (sideways + 0.6f * axis + 0.4f * Vector3.Cross(axis, sideways)).normalized;
            // flightTime runs negative during the eject delay. The copy stays seated on the part
            // until flightTime reaches 0.
            flightTime = -ejectDelay;
            // Storing the rotation relative to the part lets the seated copy follow the part's
            // turns during the delay.
            seatedRotation = Quaternion.Inverse(part.transform.rotation) * lid.rotation;

            // The flash lives on the part so it rides with the vessel. The flame and smoke are
            // count-capped emission bursts.
            fx = new GameObject("MSL mortar flash");
            fx.transform.SetParent(part.transform, false);
            fx.transform.localPosition = muzzleLocal;
            // A cone shape emits along its local +Z, so forward is turned onto the eject axis in
            // part space.
            fx.transform.localRotation = Quaternion.FromToRotation(Vector3.forward, ejectAxis.normalized);
            flash = fx.AddComponent<Light>();
            flash.type = LightType.Point;
            flash.color = new Color(1.0f, 0.9f, 0.75f);
            flash.range = flashRange * scale;
            flash.intensity = flashIntensity;
            fxAge = 0f;

            Texture2D soft = SoftTexture();
            owned.Add(soft);
            // Additive flame and alpha-blended smoke, each from the first of these particle
            // shaders that is found. Missing names are skipped.
            Material additive = ParticleMaterial(soft, "KSP/Particles/Additive",
                "Legacy Shaders/Particles/Additive", "Particles/Additive", "Particles/Standard Unlit");
            Material smokeMat = ParticleMaterial(soft, "KSP/Particles/Alpha Blended",
                "Legacy Shaders/Particles/Alpha Blended", "Particles/Alpha Blended", "Particles/Standard Unlit");
            if (additive != null)
                Burst("flame", additive, 10, 0.04f, 0.09f, 14f, 30f, 0.25f, 1.1f, 12f, 0.1f,
                    Fade(new Color(1f, 0.98f, 0.92f), new Color(1f, 0.9f, 0.72f), 0.5f, 0.5f, 0f), Vector3.zero);
            // The smoke drifts back along the airflow with q-scaled drag.
            float drag = Mathf.Min((float)(smokeDragPerQ * q), smokeMaxAccel);
            if (smokeMat != null)
                Burst("smoke", smokeMat, 32, 0.45f, 1.0f, 6f, 20f, 1.0f, 6.0f, 35f, 0.25f,
                    Fade(new Color(0.95f, 0.94f, 0.92f), new Color(0.86f, 0.85f, 0.83f), 0.45f, 0.45f, 0f),
                    flow * drag);
        }

        private static Gradient Fade(Color a, Color b, float mid, float alpha0, float alpha1)
        {
            Gradient g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(a, 0f), new GradientColorKey(b, mid), new GradientColorKey(b, 1f) },
                new[] { new GradientAlphaKey(alpha0, 0f), new GradientAlphaKey(alpha0 * 0.8f, mid), new GradientAlphaKey(alpha1, 1f) });
            return g;
        }

        private void Burst(string name, Material mat,
            int count, float life0, float life1, float speed0, float speed1, float size0, float size1,
            float coneAngle, float radius, Gradient colour, Vector3 worldAccel)
        {
            GameObject o = new GameObject("MSL mortar " + name);
            o.SetActive(false);   // the ParticleSystem awakens OnEnable; configure before it
            o.transform.SetParent(fx.transform, false);
            ParticleSystem ps = o.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.duration = 0.1f;
            main.startLifetime = new ParticleSystem.MinMaxCurve(life0, life1);
            main.startSpeed = new ParticleSystem.MinMaxCurve(speed0 * scale, speed1 * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(size0 * scale * 0.7f, size0 * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = Color.white;   // the colour-over-lifetime gradient supplies the colour
            main.gravityModifier = 0f;
            // Local simulation makes the particles ride with the part.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.scalingMode = ParticleSystemScalingMode.Local;
            main.maxParticles = count;
            var em = ps.emission;
            em.rateOverTime = 0f;
            // The count must fit in a short. maxParticles equals it, so one burst fills the
            // system.
            em.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)count) });
            var shape = ps.shape;
            shape.enabled = true;
            shape.shapeType = ParticleSystemShapeType.Cone;
            shape.angle = coneAngle;
            shape.radius = radius * scale;

            var col = ps.colorOverLifetime;
            col.enabled = true;
            col.color = new ParticleSystem.MinMaxGradient(colour);
            var sz = ps.sizeOverLifetime;
            sz.enabled = true;
            // The multiplier times the curve starts at 1 and ends at size1/size0, so a particle
            // grows from its start size by that ratio (×4.4 for the flame). Neither size0 nor
            // size1 may be zero.
            sz.size = new ParticleSystem.MinMaxCurve(size1 / size0,
                AnimationCurve.EaseInOut(0f, size0 / size1, 1f, 1f));
            var lim = ps.limitVelocityOverLifetime;
            lim.enabled = true;
            lim.limit = speed1 * scale;
            lim.dampen = 0.15f;

            if (worldAccel.sqrMagnitude > 0f)
            {
                var force = ps.forceOverLifetime;
                force.enabled = true;
                force.space = ParticleSystemSimulationSpace.World;
                force.x = new ParticleSystem.MinMaxCurve(worldAccel.x * scale);
                // The force is set in world space while the particles simulate locally, so the
                // drag keeps pointing along the world airflow as the part turns.
                force.y = new ParticleSystem.MinMaxCurve(worldAccel.y * scale);
                force.z = new ParticleSystem.MinMaxCurve(worldAccel.z * scale);
                // The speed limiter would clip the drag back off.
                lim.enabled = false;
            }

            ParticleSystemRenderer r = o.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = mat;
            r.renderMode = ParticleSystemRenderMode.Billboard;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            o.SetActive(true);
            ps.Play();
        }

        private Material ParticleMaterial(Texture2D tex, params string[] shaders)
        {
            foreach (string name in shaders)
            {
                Shader sh = Shader.Find(name);
                if (sh == null) continue;
                Material m = new Material(sh);
                m.mainTexture = tex;
                // Legacy particle shaders double the tint, so 0.5 grey leaves the gradient's
                // colour unchanged.
                if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
                owned.Add(m);
                return m;
            }
            return null;
        }

        // Soft round blob: radial smoothstep falloff to zero alpha at radius 1.
        private static Texture2D SoftTexture()
        {
            Texture2D tex = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            Color[] pix = new Color[64 * 64];
            for (int i = 0; i < 64; i++)
                for (int j = 0; j < 64; j++)
                {
                    // Pixel centres are mapped onto −1..1, and beyond radius 1 the alpha is 0, so
                    // the corners are fully clear.
                    float x = (j + 0.5f) / 64f * 2f - 1f;
                    float y = (i + 0.5f) / 64f * 2f - 1f;
                    float r = Mathf.Clamp01(Mathf.Sqrt(x * x + y * y));
                    float t = 1f - r;
                    t = t * t * (3f - 2f * t);
                    pix[i * 64 + j] = new Color(1f, 1f, 1f, t);
                }
            tex.SetPixels(pix);
            // No mipmaps are rebuilt, and the pixel data is dropped from memory as the texture
            // becomes non-readable.
            tex.Apply(false, true);
            return tex;
        }

        private void LateUpdate()
        {
            if (pivot == null && fx == null && canopyAge < 0f) return;
            if (vessel == null || vessel.packed)
            {
                Clear();
                return;
            }
            Collapse();
            float dt = Time.deltaTime;
            if (pivot != null)
            {
                flightTime += dt;
                if (flightTime < 0f)
                {
                    // Still in the eject delay: keep the copy seated on the part.
                    pivot.transform.position = part.transform.TransformPoint(muzzleLocal);
                    pivot.transform.rotation = part.transform.rotation * seatedRotation;
                    offset = pivot.transform.position - part.transform.position;
                    // Zeroing dt freezes drag, motion and spin for the rest of this frame while
                    // the copy is seated.
                    dt = 0f;
                }
                double atmDensity = vessel.atmDensity;
                if (atmDensity > 0.0 && dt > 0f)
                {
                    // The lid's airspeed is the vessel's surface velocity plus the copy's
                    // part-relative velocity, and drag acts against it.
                    Vector3 slip = -((Vector3)vessel.srf_velocity + velocity);
                    float spd = slip.magnitude;
                    if (spd > 0.01f)
                    {
                        // At density 0.02 and 400 m/s slip, q is 1600 Pa and the deceleration is
                        // 184 m/s², under the 400 cap.
                        float accel = Mathf.Min(
                            (float)(0.5 * atmDensity * spd * spd * dragPerMass), maxAccel);
                        // The step is capped at the slip speed, so drag can bring the copy to rest
                        // in the air but never reverse it.
                        velocity += slip / spd * Mathf.Min(accel * dt, spd);
                    }
                }
                // The offset is relative to the part, which the vessel's perturbation accelerates.
                if (dt > 0f)
                    velocity -= Vector3.ClampMagnitude((Vector3)vessel.perturbation, maxAccel) * dt;
                offset += velocity * dt;
                pivot.transform.position = part.transform.position + offset;
                if (dt > 0f)
                    pivot.transform.Rotate(spinAxis, spinRate * dt, Space.World);
                // The distance limit scales with the lid, like the other distances.
                if (flightTime > lifetime || offset.magnitude > maxDistance * scale)
                {
                    Debug.Log(string.Format("[MSL] PCC lid copy removed after {0:F1} s, {1:F0} m from the part",
                        flightTime, offset.magnitude));
                    Object.Destroy(pivot);
                    pivot = null;
                }
            }

            if (fx != null)
            {
                // This uses the real frame time rather than dt, so the flash and the bursts age
                // from the fire even while the copy is still seated.
                fxAge += Time.deltaTime;
                if (flash != null)
                {
                    // The flash fades quadratically: halfway through the default 0.08 s, intensity
                    // is 2.5 × 0.25 = 0.625.
                    float f = 1f - fxAge / flashTime;
                    if (f <= 0f) { Object.Destroy(flash); flash = null; }
                    else flash.intensity = flashIntensity * f * f;
                }
                // ClearFx also destroys the texture and materials made for the bursts.
                if (fxAge > fxTime) ClearFx();
            }
        }

        // The canopy breath: a scale pulse that widens the canopy and shortens it along its axis.
        private void Collapse()
        {
            if (canopyAge < 0f) return;
            canopyAge += Time.deltaTime;
            // A missing or hidden canopy ends the breath and restores any held scale.
            if (canopy == null || !canopy.gameObject.activeInHierarchy) { EndCollapse(); return; }
            float t = (canopyAge - firstPeakTime) / collapseTime;
            if (t < 0f) return;
            if (!canopyHeld)
            {
                // The base scale is taken when the breath starts, not at fire, so earlier changes
                // to the canopy's scale are kept.
                canopyBase = canopy.localScale;
                canopyHeld = true;
            }
            if (t >= 1f) { EndCollapse(); return; }
            // A flutter, not a monotonic slump: a fast dip, a long recovery, then a damped ring
            // down to rest.
            float c = t < 0.3f ? -Mathf.Sin(t / 0.3f * Mathf.PI * 0.5f)
                : t < 0.7f ? -Mathf.Cos((t - 0.3f) / 0.4f * Mathf.PI) * 0.5f - 0.5f + (t - 0.3f) / 0.4f * 0.15f
                : 0.15f * (1f - (t - 0.7f) / 0.3f) * (1f - (t - 0.7f) / 0.3f);
            // With collapseDepth 0.14 and collapseScale 1, the deepest dip (c = −1) gives radial
            // 0.86 and axial 1.042.
            float mag = collapseDepth * collapseScale;
            float radial = 1f + mag * c;
            float axial = 1f - 0.3f * mag * c;
            canopy.localScale = new Vector3(canopyBase.x * radial, canopyBase.y * radial, canopyBase.z * axial);
        }

        private void EndCollapse()
        {
            // The scale is restored only if a base was captured.
            if (canopyHeld && canopy != null) canopy.localScale = canopyBase;
            canopyHeld = false;
            canopyAge = -1f;
        }

        // Recoil: the vessel's momentum change of recoilDeltaV is spread as a force over
        // recoilTime.
        private void FixedUpdate()
        {
            if (recoilLeft <= 0f) return;
            if (vessel == null || vessel.packed || part.Rigidbody == null) { recoilLeft = 0f; return; }
            float dt = Mathf.Min(TimeWarp.fixedDeltaTime, recoilLeft);
            recoilLeft -= dt;
            // The trailing dt / fixedDeltaTime scales a partial last step so the total impulse
            // stays totalMass × recoilDeltaV. With recoilTime 0.04 and a 0.03 s step, the first
            // step gives 75% and the second, with dt 0.01, gives 25%.
            float force = (float)vessel.totalMass * recoilDeltaV / recoilTime
                * dt / TimeWarp.fixedDeltaTime;
            part.Rigidbody.AddForce(recoilDir * force, ForceMode.Force);
        }

        private void ClearFx()
        {
            if (fx != null) Object.Destroy(fx);
            fx = null;
            // The light is a component of fx and goes with it.
            flash = null;
            foreach (Object o in owned) if (o != null) Object.Destroy(o);
            owned.Clear();
        }

        private void Clear()
        {
            if (pivot != null) Object.Destroy(pivot);
            pivot = null;
            recoilLeft = 0f;   // the rigidbody may follow the vessel into packing
            EndCollapse();
            ClearFx();
        }

        // Remove the lid copy and the effects together with the module.
        private void OnDestroy()
        {
            Clear();
        }
    }
}
