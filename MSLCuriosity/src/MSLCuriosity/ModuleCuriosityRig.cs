/*
 * Builds a rover mechanism from the LINK nodes in this module's part config and poses it as
 * cruise, touchdown or surface; in flight it can turn it into an articulated physics rig. Rebuild
 * mounts child component parts and finds each link's transform below the rover body, and Update
 * animates deployment and the drill. EnableRig gives each massive link that is not arm or mast its
 * own Rigidbody, hinged to the nearest ancestor body or the part's. FixedUpdate then drives the
 * rig and StopRig tears it down. Arm operations are coroutines that ArmOps steps once per tick;
 * they set the arm sliders that JointServo follows and report failure through armFail.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using KSP;
using KSP.UI.Screens;
using KSP.Localization;
using MSL.Localization;

namespace MSLCuriosity
{
// Articulated rover rig with physics switched on on demand. OnStart only builds and poses the mechanism.
// Enabling the rig turns every moving link into a child Rigidbody of the part. A HingeJoint joins each one
// to its parent link. The arm and mast joints are posed kinematically. Driving draws ElectricCharge.
public class ModuleCuriosityRig : PartModule
{
    // ---------------- Stowed / cruise pose ----------------
    [KSPField(isPersistant = true)] public bool stowed;
    /// <summary>
    /// Drill animation modes read by DrillAnimate. OFF lets the feed return to rest and the bit
    /// spin down, RUN feeds the bit and spins it once it reaches contact, and HAMMER only jitters
    /// the feed.
    /// </summary>
    private const int DRILL_OFF = 0, DRILL_RUN = 1, DRILL_HAMMER = 2;
    /// <summary>
    /// Indices into armJoints and into every arm pose array; ArmField and SetArmField map each one
    /// to its slider field, and any index above TU falls through to the turret.
    /// </summary>
    private const int AZ = 0, EL = 1, EB = 2, WR = 3, TU = 4;
    /// <summary>
    /// Radii of the turret core and of each tool point, subtracted in TurretGap after scaling by
    /// the turret's lossyScale.x, so a gap of zero means the sphere just touches the ground.
    /// </summary>
    private const float turretCoreR = 0.2f, turretToolR = 0.04f;

    // ---------------- Deployed state (surface pose switch) ----------------
    [KSPField(isPersistant = true)] public bool deployed = true;

    // Mobility deployment: the links blend from the cruise pose to the touchdown pose over deployTime seconds.
    [KSPField] public float deployTime = 6f;
    /// <summary>
    /// Negative means no deployment is running. DeployMobility sets it to 0, Update adds the frame
    /// time, and SetPose or SetCruise set it back to -1; MobilityDeploying tests it for &gt;= 0.
    /// </summary>
    private float deployT = -1f;

    /// <summary>
    /// Either this toggle or the Brakes action group holds the wheels: FixedUpdate then gives the
    /// drive motors zero target speed at brake torque, and parks them once slow enough.
    /// </summary>
    [UI_Toggle(scene = UI_Scene.Flight, enabledText = "#MSL_Curiosity_UI_ON", disabledText = "#MSL_Curiosity_UI_OFF")]
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = false, groupName = DRIVE_GROUP,
              groupDisplayName = DRIVE_GROUP_TITLE, guiName = "#MSL_Curiosity_UI_Wheel_brake")]
    public bool brakes;
    /// <summary>
    /// Shown in the rig group and overwritten by every pose change, enable, stop and configuration
    /// error.
    /// </summary>
    [KSPField(guiActive = true, guiName = "#MSL_Curiosity_UI_Rig", groupName = RIG_GROUP, groupDisplayName = RIG_GROUP_TITLE)]
    public string status = Text.Get("#MSL_Curiosity_UI_offline_build_physics_off");
    // Editor pose chooser: cruise, touchdown or surface.
    [UI_ChooseOption(options = new string[] { "cruise", "touchdown", "surface" })]
    [KSPField(guiActiveEditor = true, guiName = "#MSL_Curiosity_UI_Pose", groupName = RIG_GROUP, groupDisplayName = RIG_GROUP_TITLE)]
    public string editorPose = "surface";
    /// <summary>
    /// Target angle for the Arm_Azimuth link. OnStart replaces this slider range with the link's
    /// min and max when the link exists, and JointServo moves the joint toward it at jointRate. Arm
    /// operations write it through SetArmField.
    /// </summary>
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Shoulder_azimuth", guiFormat = "F0", guiUnits = "°")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -160f, maxValue = 160f, stepIncrement = 1f)]
    public float shoulderAz;
    /// <summary>
    /// Target for Arm_Elevation; Descend changes it together with elbow and wrist while lowering an
    /// instrument.
    /// </summary>
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Shoulder_elevation", guiFormat = "F0", guiUnits = "°")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -150f, maxValue = 150f, stepIncrement = 1f)]
    public float shoulderEl;
    /// <summary>
    /// Target for Arm_Elbow. GoReady checks the elbow's actual angle against 100 degrees to choose
    /// the joint order for returning to ready.
    /// </summary>
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Elbow", guiFormat = "F0", guiUnits = "°")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -160f, maxValue = 160f, stepIncrement = 1f)]
    public float elbow;
    /// <summary>
    /// Target for Arm_Wrist, also moved during descent by the placement's third perCm rate.
    /// </summary>
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Wrist", guiFormat = "F0", guiUnits = "°")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -180f, maxValue = 180f, stepIncrement = 1f)]
    public float wrist;
    /// <summary>
    /// Target for Arm_Turret. An arm operation can start only when an Arm_Turret link exists, and
    /// the turret transform is where TurretGap measures ground clearance.
    /// </summary>
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Turret", guiFormat = "F0", guiUnits = "°")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -180f, maxValue = 180f, stepIncrement = 1f)]
    public float turret;
    /// <summary>
    /// Target for Mast_Fold. When the rig is enabled from touchdown this is set to 0, and RaiseMast
    /// waits for the fold angle to come within 0.1 degrees of it.
    /// </summary>
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = MAST_GROUP, groupDisplayName = MAST_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Mast_fold", guiFormat = "F0", guiUnits = "°")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -100f, maxValue = 100f, stepIncrement = 1f)]
    public float mastFold;
    /// <summary>
    /// Target for Mast_Yaw; RaiseMast sets it to 0 once the fold has finished.
    /// </summary>
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -180f, maxValue = 180f, stepIncrement = 1f)]
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = MAST_GROUP, groupDisplayName = MAST_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Mast_azimuth", guiFormat = "F0", guiUnits = "°")]
    public float mastAz;
    /// <summary>
    /// Target for Mast_Pitch; RaiseMast sets it to 0 along with the yaw.
    /// </summary>
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -90f, maxValue = 90f, stepIncrement = 1f)]
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = MAST_GROUP, groupDisplayName = MAST_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Mast_elevation", guiFormat = "F0", guiUnits = "°")]
    public float mastEl;
    // Manual corner steering. Off: each steer hinge is aimed at the turn centre set by the wheel steer input.
    // On: the player commands each corner on its own.
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = false, groupName = DRIVE_GROUP,
              groupDisplayName = DRIVE_GROUP_TITLE, guiName = "#MSL_Curiosity_UI_Manual_corner_steering")]
    [UI_Toggle(scene = UI_Scene.Flight, enabledText = "#MSL_Curiosity_UI_ON", disabledText = "#MSL_Curiosity_UI_OFF")]
    public bool manualSteering;
    /// <summary>
    /// Front-left steer target, read only when manualSteering is on, which is also the only time
    /// UpdateUI shows it.
    /// </summary>
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = DRIVE_GROUP, groupDisplayName = DRIVE_GROUP_TITLE, guiName = "#MSL_Curiosity_UI_FL_steering", guiFormat = "F0", guiUnits = "°")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -90f, maxValue = 90f, stepIncrement = 1f)]
    public float steerFL;
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = DRIVE_GROUP, groupDisplayName = DRIVE_GROUP_TITLE, guiName = "#MSL_Curiosity_UI_FR_steering", guiFormat = "F0", guiUnits = "°")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -90f, maxValue = 90f, stepIncrement = 1f)]
    public float steerFR;
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -90f, maxValue = 90f, stepIncrement = 1f)]
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = DRIVE_GROUP, groupDisplayName = DRIVE_GROUP_TITLE, guiName = "#MSL_Curiosity_UI_RL_steering", guiFormat = "F0", guiUnits = "°")]
    public float steerRL;
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = -90f, maxValue = 90f, stepIncrement = 1f)]
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = DRIVE_GROUP, groupDisplayName = DRIVE_GROUP_TITLE, guiName = "#MSL_Curiosity_UI_RR_steering", guiFormat = "F0", guiUnits = "°")]
    public float steerRR;

    /// <summary>
    /// Integral term of the speed controller, reset on enable and clamped to plus or minus
    /// speedTrimMax.
    /// </summary>
    float speedTrim;
    /// <summary>
    /// Ground-speed command from the previous tick; the next command may differ from it by at most
    /// maxAcceleration times the tick length. EnableRig seeds it with the current forward speed so
    /// driving starts without a jump.
    /// </summary>
    float lastCommand;
    /// <summary>
    /// Whether the rig was built under physics warp. Passes sized each body's solver iterations
    /// from the warp rate, so FixedUpdate and OnWarpRate stop the rig when this no longer matches
    /// PhysicsWarp.
    /// </summary>
    bool warpRig;

    /// <summary>
    /// Sum of the two rocker hinge angles, wrapped to plus or minus 180 and updated each tick by
    /// Differential; it is zero when the rockers are exact mirror images.
    /// </summary>
    [KSPField] public float differentialError;
    /// <summary>
    /// Running sums of squared hinge speed and squared change in hinge speed per tick over rocker
    /// and bogie links, plus the count of samples added; nothing in this class resets them.
    /// </summary>
    public float suspRateSq;
    public float suspJerkSq;
    public int suspSamples;

    // ---------------- Runtime ----------------
    Transform body;
    /// <summary>
    /// True between EnableRig and StopRig. While it is set, Rebuild, SetPose and SetCruise return
    /// at once so they cannot move links that physics owns.
    /// </summary>
    bool running;
    /// <summary>
    /// Consecutive physics ticks with rigOn set and the vessel unpacked, landed or splashed, with a
    /// body; the rig is re-enabled when the count passes 25, and the count resets otherwise.
    /// </summary>
    int unpackedFrames;
    /// <summary>
    /// Total mass of the link Rigidbodies. FixedUpdate subtracts it from the part body's mass so
    /// that the part and its links together weigh BodyMass.
    /// </summary>
    float movingMass;
    // One contact material for all the links' colliders, made at the first enable.
    PhysicMaterial contact;
    /// <summary>
    /// Part body position at the end of the last tick; a jump of more than 50 m from it is treated
    /// as a floating-origin shift.
    /// </summary>
    Vector3 lastPosition;

    /// <summary>
    /// Every LINK node in config order. A later node with the same name overwrites the earlier one
    /// in allByName, but both stay in this list.
    /// </summary>
    readonly List<Link> all = new List<Link>();
    /// <summary>
    /// Only links whose transform Rebuild found below the body. byName indexes these, and runtime
    /// code looks joints up there, so links absent from the model are simply skipped.
    /// </summary>
    readonly List<Link> links = new List<Link>();
    readonly Dictionary<string, Link> allByName = new Dictionary<string, Link>();
    readonly Dictionary<string, Link> byName = new Dictionary<string, Link>();
    /// <summary>
    /// Starts true so the first Update or FixedUpdate rebuilds. MarkDirty sets it again, and a
    /// running rig is stopped before rebuilding.
    /// </summary>
    bool dirty = true;
    /// <summary>
    /// Bit mask of the last state UpdateUI applied; -1 never matches a real mask, so the first call
    /// always refreshes.
    /// </summary>
    int uiState = -1;

    // ---------------- Physics warp ----------------
    static bool PhysicsWarp() { return TimeWarp.WarpMode == TimeWarp.Modes.LOW && TimeWarp.CurrentRate > 1.01f; }

    // ---------------- Joints ----------------
    class Link
    {
        /// <summary>
        /// Parent "Body" means the rover body transform itself. Kind selects behaviour: "drive",
        /// "steer", "bogie" and "rocker" get extra mass handling, and "arm" and "mast" are posed
        /// directly.
        /// </summary>
        public string name, parent, kind;
        public Transform t, originalParent;
        /// <summary>
        /// Made only for drive links when sphereWheels is on, and destroyed by StopRig.
        /// </summary>
        public GameObject roll; // the rim sphere that actually contacts the ground
        /// <summary>
        /// Local pose of the transform in the surface, touchdown and cruise layouts; cruise falls
        /// back to touchdown when the config gives none.
        /// </summary>
        public Vector3 axis, pos, touchPos, cruisePos;
        public Quaternion rot, touchRot, cruiseRot;
        /// <summary>
        /// lo and hi are hinge limits in degrees. Angle is the unwrapped joint angle: TrackAngle
        /// accumulates hinge changes for bodies, and JointServo moves it for kinematic links. Prev
        /// holds the angle before this tick's step, and lastRaw and lastVel are last tick's hinge
        /// angle and speed.
        /// </summary>
        public float mass, lo, hi, cmd, angle, lastRaw, prev, lastVel;
        /// <summary>
        /// True while ParkWheel has locked this wheel's hinge with tight limits.
        /// </summary>
        public bool parked;
        public Rigidbody rb;
        public HingeJoint hinge;
        /// <summary>
        /// Arm and mast links never get a Rigidbody; their transforms are rotated directly each
        /// tick.
        /// </summary>
        public bool Kinematic { get { return kind == "arm" || kind == "mast"; } }
        // Per-joint speed factor, so that the joints of one move arrive together.
        public float rateScale = 1f;
        /// <summary>
        /// Filled at enable with the colliders this link's body owns, leaving out any under a
        /// nested massive link; a sphere wheel collider is added last.
        /// </summary>
        public List<Collider> colliders = new List<Collider>();
    }

    /// <summary>
    /// Group names tie the fields and events into the part menu's collapsible sections; the titles
    /// are localisation keys.
    /// </summary>
    const string MAST_GROUP = "mast", ARM_GROUP = "arm",
                 DRIVE_GROUP = "drive", RIG_GROUP = "rig", MAST_GROUP_TITLE = "#MSL_Curiosity_UI_grp_Mast",
                 ARM_GROUP_TITLE = "#MSL_Curiosity_UI_grp_Arm",
                 DRIVE_GROUP_TITLE = "#MSL_Curiosity_UI_grp_Drive", RIG_GROUP_TITLE = "#MSL_Curiosity_UI_grp_Rig";
    /// <summary>
    /// Shown only while running with manual steering on.
    /// </summary>
    static readonly string[] steerSliders = { "steerFL", "steerFR", "steerRL", "steerRR" };
    /// <summary>
    /// Hidden whenever the rig is not running. UpdateUI sets these first, and UpdateArmUI and the
    /// sampleInfo rule run afterwards, so their tighter conditions win for armTask and sampleInfo.
    /// </summary>
    static readonly string[] rigControls = { "brakes", "maxSpeed", "manualSteering",
        "shoulderAz", "shoulderEl", "elbow", "wrist", "turret", "mastFold", "mastAz", "mastEl", "sampleInfo", "armTask" };

    /// <summary>
    /// Full throttle asks for this forward speed in m/s; other throttle values scale it linearly.
    /// </summary>
    [KSPField(isPersistant = true, guiActive = true, guiActiveEditor = false, groupName = DRIVE_GROUP, groupDisplayName = DRIVE_GROUP_TITLE, guiName = "#MSL_Curiosity_UI_Drive_speed", guiUnits = " m/s", guiFormat = "F2")]
    [UI_FloatRange(scene = UI_Scene.Flight, minValue = 0.04f, maxValue = 0.5f, stepIncrement = 0.01f)]
    public float maxSpeed = 0.04f;
    [KSPField] public float wheelRadius = 0.25f;   // metres at the rim
    [KSPField] public float motorTorqueKNm = 0.2f; // per motor
    [KSPField] public float brakeTorqueKNm = 0.6f;
    /// <summary>
    /// Spring pulling each rocker toward the mirror of the other, with the damper below; see
    /// Differential.
    /// </summary>
    [KSPField] public float differentialStiffness = 50f;
    [KSPField] public float differentialDamper = 2f;
    /// <summary>
    /// Caps the parent-to-child mass ratio a hinge sees. With a parent of 2 and a child of 0.1 the
    /// ratio is 20, so connectedMassScale becomes 10 / 20 = 0.5.
    /// </summary>
    [KSPField] public float maxJointMassRatio = 10f;
    [KSPField] public bool sphereWheels = true;
    /// <summary>
    /// Lowest Rigidbody mass given to drive, steer, bogie and rocker links, whatever their
    /// configured mass.
    /// </summary>
    [KSPField] public float minDriveLinkMass = 0.025f;
    /// <summary>
    /// Proportional and integral gains of the speed loop, in speed per unit of speed error; the
    /// proportional part is clamped to plus or minus speedTrimMax.
    /// </summary>
    [KSPField] public float speedKp = 1f;
    [KSPField] public float speedKi = 1.5f;
    [KSPField] public float speedTrimMax = 0.1f;
    /// <summary>
    /// Largest change in the speed command per second. At 0.2 and a 0.02 s tick the command moves
    /// at most 0.004 m/s per tick.
    /// </summary>
    [KSPField] public float maxAcceleration = 0.2f;
    /// <summary>
    /// ElectricCharge per second is powerECs times (|throttle| + 0.1); at full throttle that is
    /// 0.12 × 1.1 = 0.132 per second. Getting less than 95 percent of a tick's request cuts the
    /// throttle to zero.
    /// </summary>
    [KSPField] public float powerECs = 0.12f;
    [KSPField] public float steerStiffness = 3f;
    [KSPField] public float steerDamper = 0.25f;
    /// <summary>
    /// Degrees per second for arm and mast joints, multiplied by each link's rateScale. At 9 and a
    /// 0.02 s tick a joint moves 0.18 degrees per tick.
    /// </summary>
    [KSPField] public float jointRate = 9f;
    /// <summary>
    /// Forward speed below which a holding wheel is locked by ParkWheel.
    /// </summary>
    [KSPField] public float parkSpeed = 0.05f;
    /// <summary>
    /// Drift in metres from a hinge anchor that Project tolerates before it moves the body back.
    /// </summary>
    [KSPField] public float projectDistance = 0.005f;
    /// <summary>
    /// ArmPlaced holds while the turret's clearance is at least 0 and below this many metres.
    /// </summary>
    [KSPField] public float armContactRange = 0.15f;

    [KSPField(isPersistant = true)]
    public bool rigOn;                                       // user turned the experimental rig on
    /// <summary>
    /// Set when the rig starts from touchdown; RaiseMast clears it once the fold has reached its
    /// target.
    /// </summary>
    bool mastRaising;
    /// <summary>
    /// Set by GroundGuard on a tick when the arm's motion was undone; Descend stops lowering when
    /// it sees it.
    /// </summary>
    bool armBlocked;
    /// <summary>
    /// Seconds the arm has been blocked without a break. Move fails after 0.5 s of it, and
    /// ArmGrounded reports any value above zero.
    /// </summary>
    float armBlockedT;
    public float projected;                                 // worst hinge gap the projection had to correct (m)
    /// <summary>
    /// Set at the start of OnDestroy so Quiet no longer touches the part's effects.
    /// </summary>
    bool gone;
    int drillAnim;                                          // what the drill animation should do right now
    /// <summary>
    /// Found by FindDrill; the rest pose is captured when they are found. drillFeedPos is metres of
    /// travel along the feed's local back axis, drillSpin is degrees per second and drillAngle is
    /// degrees.
    /// </summary>
    Transform drillFeed, drillBit;
    Vector3 drillFeedRest;
    Quaternion drillBitRest;
    float drillFeedPos, drillSpin, drillAngle;

    // ---------------- Drill and sample ----------------
    [KSPField] public float drillTime = 30f;
    /// <summary>
    /// ElectricCharge per second drawn while drilling; a shortfall below 95 percent of a tick's
    /// request aborts the drill.
    /// </summary>
    [KSPField] public float drillECs = 0.15f;
    /// <summary>
    /// Body and biome where the last delivered sample was drilled; an empty biome means no sample.
    /// They change only after delivery to SAM succeeds.
    /// </summary>
    [KSPField(isPersistant = true)] public string sampleBody = "";
    [KSPField(isPersistant = true)] public string sampleBiome = "";
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Sample")]
    public string sampleInfo = "";
    /// <summary>
    /// Negative when idle. DrillWork counts drilling seconds here, while brushing and sieving set
    /// it to 0 only so Drilling turns the drill sound on.
    /// </summary>
    float drillT = -1f;
    /// <summary>
    /// Full spin in revolutions per minute; multiplied by 6 to get degrees per second, so 120 rpm
    /// spins at 720 degrees per second.
    /// </summary>
    [KSPField] public float drillRpm = 120f;
    /// <summary>
    /// Feed travel in metres before the bit starts cutting, and the extra travel drilled over the
    /// run.
    /// </summary>
    [KSPField] public float drillContact = 0.045f;
    [KSPField] public float drillDepth = 0.05f;
    /// <summary>
    /// Feed speed in metres per second while approaching contact or retracting.
    /// </summary>
    [KSPField] public float drillFeedSpeed = 0.03f;
    /// <summary>
    /// Amplitude in metres of the random jitter added to the feed while cutting or hammering.
    /// </summary>
    [KSPField] public float drillHammer = 0.0008f;

    // ---------------- Arm operation settings ----------------
    [KSPField(guiActive = true, guiActiveEditor = false, groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true, guiName = "#MSL_Curiosity_UI_Arm_task")]
    public string armTask = "";
    /// <summary>
    /// Degrees by which a joint may differ from its target and still count as arrived, in Move,
    /// AtPose and Descend.
    /// </summary>
    [KSPField] public float armTolerance = 1.5f;
    /// <summary>
    /// Seconds added to a move's nominal time, span / jointRate, before Move gives up.
    /// </summary>
    [KSPField] public float armMoveSlack = 8f;
    /// <summary>
    /// Depth units per second added while descending; each unit changes the joints by the
    /// placement's perCm, divided by the part's rescale factor.
    /// </summary>
    [KSPField] public float descentSpeed = 1.5f;
    [KSPField] public float descentMax = 30f;
    /// <summary>
    /// Clearance in metres, times the rescale factor, at which a MAHLI descent stops short of
    /// contact.
    /// </summary>
    [KSPField] public float mahliStandoff = 0.05f;
    [KSPField] public float apxsTime = 20f;
    [KSPField] public float brushTime = 10f;
    [KSPField] public float sieveDwell = 2f;
    [KSPField] public float deliverDwell = 3f;
    [KSPField] public bool armAutoScience = true;

    // The five arm joints, in the order of the arm pose arrays: azimuth, elevation, elbow, wrist, turret.
    static readonly string[] armJoints = { "Arm_Azimuth", "Arm_Elevation", "Arm_Elbow", "Arm_Wrist", "Arm_Turret" };
    /// <summary>
    /// Arm poses in degrees in armJoints order, clamped to each link's limits wherever they are
    /// used. The via pose sits between stow and ready and is used whenever the azimuth is below -45
    /// degrees.
    /// </summary>
    static readonly float[] PoseReady = { 0, 0, 0, 0, 0 };
    static readonly float[] PoseStow = { -90, -15, -67, 89, -32 };
    static readonly float[] PoseStowVia = { -15, -15, 0, 4, -2 };
    // A placement is a pose above the target and the change of the elevation, elbow and wrist angles per unit of descent.
    class Placement { public float[] pose; public float[] perCm; public Placement(float[] p, float[] d) { pose = p; perCm = d; } }
    /// <summary>
    /// Worked example: from PlaceMahli at depth 2 and scale 1, Descend sets elevation to -30 +
    /// 0.524 × 2 = -28.952, elbow to 167.5 - 0.296 = 167.204 and wrist to 125 - 0.75 = 124.25, as
    /// long as those start values lie within the link limits.
    /// </summary>
    static readonly Placement PlaceMahli = new Placement(new float[] { 0, -30, 167.5f, 125, -58.9f }, new float[] { 0.524f, -0.148f, -0.375f });
    static readonly Placement PlaceApxs = new Placement(new float[] { 0, -20, 160, 127.5f, 50.4f }, new float[] { 0.566f, -0.299f, -0.267f });
    static readonly Placement PlaceDrt = new Placement(new float[] { 0, -25, 165, 122.5f, -109.9f }, new float[] { 0.550f, -0.229f, -0.321f });
    static readonly Placement PlaceDrill = new Placement(new float[] { 0, -20, 162.5f, 125, -175 }, new float[] { 0.577f, -0.314f, -0.263f });
    static readonly float[] PoseCheMin = { 28, -77, -8, -27.5f, 108.9f };
    static readonly float[] PoseSam = { 47.8f, -79.8f, -10, -3, 110.4f };
    /// <summary>
    /// Four poses visited in order after drilling, each followed by a hammering dwell.
    /// </summary>
    static readonly float[][] PoseSieve = { new float[]{0, 0, 0, 90, 90}, new float[]{0, 0, 0, 90, -90},
                                            new float[]{0, 0, 0, 30, 175}, new float[]{0, 0, 0, 120, -175} };
    /// <summary>
    /// Groups for Move: each inner array is one group of joint indices moved together, and the
    /// groups run in order. OffTarget moves the elbow first, then elevation, then azimuth, wrist
    /// and turret.
    /// </summary>
    static readonly int[][] AllTogether = { new int[] { 0, 1, 2, 3, 4 } };
    static readonly int[][] OffTarget = { new int[] { 2 }, new int[] { 1 }, new int[] { 0, 3, 4 } };
    // Ready from CheMin.
    static readonly int[][] OffCheMin = { new int[] { 1 }, new int[] { 3, 4 }, new int[] { 2 }, new int[] { 0 } };

    // ---------------- Arm operations ----------------
    IEnumerator armOp;
    /// <summary>
    /// Name shown in the completion message. armOp, when not null, is the running operation, and
    /// ArmBusy tests for that.
    /// </summary>
    string armOpName;
    /// <summary>
    /// Localisation key of the first failure, or null. Each sub-step sets it, and the caller checks
    /// it after stepping the sub-step to the end.
    /// </summary>
    string armFail;
    /// <summary>
    /// Set only when DrillWork finishes; OpDrill copies them into the sample fields after delivery.
    /// </summary>
    string drilledBody;
    string drilledBiome;
    /// <summary>
    /// Arm events shown only while the rig runs with a turret link and no operation is active.
    /// </summary>
    static readonly string[] armOpEvents = { "ArmUnstow", "ArmStow", "ArmMahli", "ArmApxs", "ArmDrt", "DrillSample" };
    /// <summary>
    /// Points in the turret's local space where TurretGap measures clearance: the core and one
    /// point per tool.
    /// </summary>
    static readonly Vector3 turretCore = new Vector3(0f, 0.155f, 0f);
    static readonly Vector3[] turretTools = { SwapYZ(0f, -0.25f, 0.149f), SwapYZ(0.192f, 0.159f, 0.174f), SwapYZ(-0.207f, 0.125f, 0.178f),
                                              SwapYZ(-0.272f, -0.098f, 0.192f), SwapYZ(0.268f, -0.09f, 0.145f) };

    // ---------------- Building the mechanism ----------------
    static readonly Dictionary<string, string> sliders = new Dictionary<string, string>
    { { "Arm_Azimuth", "shoulderAz" }, { "Arm_Elevation", "shoulderEl" }, { "Arm_Elbow", "elbow" }, { "Arm_Wrist", "wrist" },
      { "Arm_Turret", "turret" }, { "Mast_Fold", "mastFold" }, { "Mast_Yaw", "mastAz" }, { "Mast_Pitch", "mastEl" },
      { "Steer_FL", "steerFL" }, { "Steer_FR", "steerFR" },
      { "Steer_RL", "steerRL" }, { "Steer_RR", "steerRR" } };

    /// <summary>
    /// Links that get their own Rigidbody at enable: positive mass and neither arm nor mast.
    /// </summary>
    bool Dynamic(Link l) { return l.mass > 0f && !l.Kinematic; }

    /// <summary>
    /// Asks for a rebuild on the next Update or FixedUpdate; a running rig is stopped first.
    /// </summary>
    public void MarkDirty() { dirty = true; }

    /// <summary>
    /// Parses with the invariant culture, so "0.25" reads the same in every locale; malformed text
    /// throws.
    /// </summary>
    static float Number(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    static Vector3 V(string s)
    {
        // Expects at least three comma-separated numbers; any further ones are ignored.
        string[] p = s.Split(',');
        return new Vector3(Number(p[0]), Number(p[1]), Number(p[2]));
    }

    static Quaternion Q(string s)
    {
        // Components are read as x, y, z, w, the order of Unity's Quaternion constructor.
        string[] p = s.Split(',');
        return new Quaternion(Number(p[0]), Number(p[1]), Number(p[2]), Number(p[3]));
    }

    public override void OnStart(StartState state)
    {
        // The rail and warp handlers are subscribed only in flight and removed in OnDestroy.
        base.OnStart(state);
        if (HighLogic.LoadedSceneIsFlight)
        {
            GameEvents.onVesselGoOnRails.Add(OnRails);
            GameEvents.onTimeWarpRateChanged.Add(OnWarpRate);
        }
        ConfigNode config = null;
        // If several MODULE nodes name this module, the last one wins.
        foreach (ConfigNode node in part.partInfo.partConfig.GetNodes("MODULE"))
            if (node.GetValue("name") == "ModuleCuriosityRig") config = node;
        if (config == null)
        {
            status = Text.Get("#MSL_Curiosity_UI_missing_rig_config");
            return;
        }
        // Every LINK needs name, axis, position, rotation, touch pose, mass, min and max; the
        // cruise pose is optional and falls back to the touch pose.
        foreach (ConfigNode node in config.GetNodes("LINK"))
        {
            Link l = new Link();
            l.name = node.GetValue("name");
            l.parent = node.GetValue("parent");
            l.kind = node.GetValue("kind");
            l.axis = V(node.GetValue("axis"));
            l.pos = V(node.GetValue("position"));
            l.rot = Q(node.GetValue("rotation"));
            l.touchPos = V(node.GetValue("touchPosition"));
            l.touchRot = Q(node.GetValue("touchRotation"));
            l.cruisePos = node.HasValue("cruisePosition") ? V(node.GetValue("cruisePosition")) : l.touchPos;
            l.cruiseRot = node.HasValue("cruiseRotation") ? Q(node.GetValue("cruiseRotation")) : l.touchRot;
            l.mass = Number(node.GetValue("mass"));
            l.lo = Number(node.GetValue("min"));
            l.hi = Number(node.GetValue("max"));
            all.Add(l);
            allByName[l.name] = l;
        }
        // The rover body is the parent of Rocker_L, and all link transforms are searched beneath
        // it.
        Transform rocker = part.FindModelTransform("Rocker_L");
        if (rocker == null)
        {
            status = Localizer.Format("#MSL_Curiosity_UI_missing_transform_1", "Rocker_L");
            return;
        }
        body = rocker.parent;
        // Each slider takes its link's limits, and its current value is clamped into them so a
        // saved value outside the range cannot persist.
        foreach (KeyValuePair<string, string> s in sliders)
        {
            if (!allByName.ContainsKey(s.Key)) continue;
            Link l = allByName[s.Key];
            UI_FloatRange range = (UI_FloatRange)Fields[s.Value].uiControlFlight;
            range.minValue = l.lo;
            range.maxValue = l.hi;
            Fields[s.Value].SetValue(Mathf.Clamp((float)Fields[s.Value].GetValue(this), l.lo, l.hi), this);
        }
        // Rebuild runs before UpdateUI so the UI mask already sees the pose that Rebuild applied.
        Rebuild();
        UpdateUI(true);
        if (HighLogic.LoadedSceneIsEditor) SetupPoseOption();
    }

    void SetupPoseOption()
    {
        // In the editor the pose chooser starts from the saved flags: stowed shows cruise,
        // otherwise deployed shows surface, otherwise touchdown. Changing it applies that pose at
        // once.
        BaseField field = Fields["editorPose"];
        UI_ChooseOption option = (UI_ChooseOption)field.uiControlEditor;
        option.display = new string[] { Text.Get("#MSL_Curiosity_UI_Pose_cruise"), Text.Get("#MSL_Curiosity_UI_Pose_touchdown"), Text.Get("#MSL_Curiosity_UI_Pose_surface") };
        editorPose = stowed ? "cruise" : deployed ? "surface" : "touchdown";
        option.onFieldChanged = (BaseField f, object old) =>
        {
            if (editorPose == "cruise") { SetCruise(); return; }
            SetPose(editorPose == "surface");
        };
    }

    List<ModuleCuriosityComponent> Components()
    {
        // Only direct child parts are searched, and each contributes at most one component module.
        List<ModuleCuriosityComponent> list = new List<ModuleCuriosityComponent>();
        foreach (Part child in part.children)
        {
            ModuleCuriosityComponent c = child.FindModuleImplementing<ModuleCuriosityComponent>();
            if (c != null) list.Add(c);
        }
        return list;
    }

    static Transform Find(Transform t, string name)
    {
        // Depth-first search that includes t itself and returns the first transform with the name,
        // or null.
        if (t.name == name) return t;
        foreach (Transform child in t)
        {
            Transform found = Find(child, name);
            if (found != null) return found;
        }
        return null;
    }

    void Rebuild()
    {
        // Needs the body found in OnStart, and does nothing while running.
        if (running || body == null) return;
        dirty = false;
        // A component with an empty link mounts on the body. Otherwise it mounts on the parent
        // transform of the link named by its Instance, and it is skipped when that link is unknown
        // or its parent is not found.
        foreach (ModuleCuriosityComponent c in Components())
        {
            Transform mount = null;
            string instance = c.Instance;
            Link l;
            if (c.link == "") mount = body;
            else if (instance != null && allByName.TryGetValue(instance, out l))
                mount = l.parent == "Body" ? body : Find(body, l.parent);
            if (mount != null) c.Mount(mount);
        }
        // Rebuilt from all on every call, so only links whose transforms exist below the body take
        // part in posing and physics.
        links.Clear();
        byName.Clear();
        foreach (Link l in all)
        {
            l.t = Find(body, l.name);
            if (l.t == null) continue;
            l.originalParent = l.t.parent;
            links.Add(l);
            byName[l.name] = l;
        }
        FindDrill();
        // Stowed takes priority; otherwise the saved pose is applied unless a deployment animation
        // is running, which keeps updating the transforms itself.
        if (stowed) { SetCruise(); return; }
        if (!MobilityDeploying) SetPose(deployed);
    }

    void UpdateUI(bool force)
    {
        bool flight = HighLogic.LoadedSceneIsFlight;
        // One bit per state that affects visibility. For example, in flight, running, with manual
        // steering on, the mask is 1 | 2 | 4 = 7; any change to it triggers a refresh.
        int state = (flight ? 1 : 0) | (running ? 2 : 0) | (manualSteering ? 4 : 0) | (stowed ? 8 : 0)
                  | (MobilityDeploying ? 16 : 0) | (ArmBusy ? 32 : 0) | (sampleBody != "" ? 64 : 0);
        if (state == uiState && !force) return;
        uiState = state;
        Events["EnableRig"].guiActive = !running;
        Events["DisableRig"].guiActive = running;
        // Deployment is offered only from cruise, when no deployment or rig is running.
        Events["DeployMobility"].guiActive = stowed && !MobilityDeploying && !running;
        foreach (string name in rigControls) Fields[name].guiActive = running;
        // Arm visibility is applied after the rigControls loop, so it overrides that loop for
        // armTask.
        UpdateArmUI();
        foreach (string name in steerSliders) Fields[name].guiActive = running && manualSteering;
        Fields["sampleInfo"].guiActive = running && sampleBody != "";
        if (flight) MonoUtilities.RefreshPartContextWindow(part);
    }

    void SetPose(bool ground)
    {
        // While running, physics owns the poses, so this call is ignored.
        if (running) return;
        deployed = ground;
        stowed = false;
        deployT = -1f;
        SetLinkColliders(true);
        foreach (Link l in links)
        {
            // The surface rotation is the zero reference for Pose, so every angle resets to 0 even
            // in the touchdown pose; EnableRig recomputes the arm and mast angles when it starts
            // from touchdown.
            l.t.localPosition = ground ? l.pos : l.touchPos;
            l.t.localRotation = ground ? l.rot : l.touchRot;
            l.angle = l.cmd = l.prev = 0f;
        }
        status = ground ? Text.Get("#MSL_Curiosity_UI_deployed_physics_off") : Text.Get("#MSL_Curiosity_UI_touchdown_stowed_physics_off");
    }

    void SetCruise()
    {
        // Also ignored while running. Outside flight SetLinkColliders keeps colliders on, so in
        // the editor this only moves links.
        if (running) return;
        stowed = true;
        deployed = false;
        deployT = -1f;
        foreach (Link l in links)
        {
            l.t.localPosition = l.cruisePos;
            l.t.localRotation = l.cruiseRot;
        }
        SetLinkColliders(false);
        status = Text.Get("#MSL_Curiosity_UI_cruise_stowed_physics_off");
    }

    void SetLinkColliders(bool on)
    {
        // Outside flight colliders always stay enabled, whatever is asked.
        if (!HighLogic.LoadedSceneIsFlight) on = true;
        foreach (Link l in links)
            foreach (Collider c in l.t.GetComponentsInChildren<Collider>(true)) c.enabled = on;
        // Child components mounted directly on the body follow the links' collider state; those
        // mounted on a link do not.
        foreach (ModuleCuriosityComponent m in Components())
        {
            if (m.link != "") continue;
            foreach (Collider c in m.part.GetComponentsInChildren<Collider>(true)) c.enabled = on;
        }
    }

    [KSPEvent(guiActiveEditor = false, guiName = "#MSL_Curiosity_UI_Set_cruise_stowed_pose_physics_off", groupName = RIG_GROUP, groupDisplayName = RIG_GROUP_TITLE)]
    public void CruisePose() { SetCruise(); }

    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Deploy_mobility_cruise_to_touchdown", groupName = RIG_GROUP, groupDisplayName = RIG_GROUP_TITLE)]
    public void DeployMobility()
    {
        // Starts only from cruise, with the rig off and no deployment already running.
        if (running || !stowed || deployT >= 0f) return;
        deployT = 0f;
        SetLinkColliders(true);
        status = Text.Get("#MSL_Curiosity_UI_deploying_mobility");
    }

    [KSPAction("#MSL_Curiosity_UI_Deploy_mobility_cruise_to_touchdown")]
    public void DeployMobilityAction(KSPActionParam p) { DeployMobility(); }

    public bool MobilityDeploying { get { return deployT >= 0f; } }

    public void Update()
    {
        // Rebuilding happens here and in FixedUpdate, whichever runs first after MarkDirty.
        if (dirty && !running) Rebuild();
        if (HighLogic.LoadedSceneIsFlight) UpdateUI(false);
        if (HighLogic.LoadedSceneIsFlight) DrillAnimate();
        if (deployT < 0f || running) return;
        deployT += Time.deltaTime;
        // SmoothStep eases the blend. With deployTime 6, at 3 s the linear fraction 0.5 stays 0.5,
        // and at 1.5 s 0.25 becomes 3 × 0.0625 - 2 × 0.015625 = 0.15625. Times below 0.1 s are
        // raised to 0.1.
        float f = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(deployT / Mathf.Max(0.1f, deployTime)));
        foreach (Link l in links)
        {
            l.t.localPosition = Vector3.Lerp(l.cruisePos, l.touchPos, f);
            l.t.localRotation = Quaternion.Slerp(l.cruiseRot, l.touchRot, f);
        }
        part.Effect("mslServo", f >= 1f ? 0f : 0.6f, -1);
        // At the end of the blend the rover settles in the touchdown pose, which also ends the
        // deployment.
        if (f >= 1f) SetPose(false);
    }

    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Enable_experimental_articulated_physics", groupName = RIG_GROUP, groupDisplayName = RIG_GROUP_TITLE)]
    public void EnableRig()
    {
        // Needs flight, an unpacked vessel, a part body and at least one found link; otherwise
        // nothing happens.
        if (running || !HighLogic.LoadedSceneIsFlight || vessel.packed || part.rb == null || links.Count == 0) return;
        if (stowed || MobilityDeploying)
        {
            status = Text.Get("#MSL_Curiosity_UI_deploy_surface_pose_before_enabling");
            return;
        }
        // From touchdown, each arm and mast link's touchdown rotation is turned into an angle from
        // its surface rotation. The surface pose is then applied and those links are put back at
        // their held angles, so they do not jump.
        if (!deployed)
        {
            // Start from the touchdown pose of the arm and mast, then raise the mast.
            Dictionary<Link, float> held = new Dictionary<Link, float>();
            foreach (Link l in links)
                if (l.Kinematic) held[l] = AngleOf(l, l.touchRot);
            SetPose(true);
            foreach (KeyValuePair<Link, float> h in held)
            {
                h.Key.angle = h.Key.cmd = h.Key.prev = h.Value;
                Pose(h.Key);
                string field;
                if (sliders.TryGetValue(h.Key.name, out field))
                    Fields[field].SetValue(h.Key.kind == "arm" || h.Key.name != "Mast_Fold" ? h.Value : 0f, this);
            }
            mastRaising = true;
        }
        movingMass = 0f;
        warpRig = PhysicsWarp();
        // Collider ownership: a collider belongs to this link unless it is under another massive
        // link that is itself nested in this one. For a wheel under a bogie, the bogie's list
        // leaves out the wheel's colliders.
        foreach (Link l in links)
        {
            if (l.mass <= 0f) continue;
            l.originalParent = l.t.parent;
            l.colliders.Clear();
            foreach (Collider c in l.t.GetComponentsInChildren<Collider>(true))
            {
                bool own = true;
                foreach (Link other in links)
                {
                    if (other != l && other.mass > 0f && c.transform.IsChildOf(other.t) && other.t.IsChildOf(l.t))
                    {
                        own = false;
                        break;
                    }
                }
                if (own) l.colliders.Add(c);
            }
        }
        // Each dynamic link is reparented to the part with its world pose kept, so its Rigidbody
        // is not nested under another moving link's body.
        foreach (Link l in links)
        {
            if (!Dynamic(l)) continue;
            l.t.SetParent(part.transform, true);
            MakeBody(l);
        }
        // Hinges are made only after every body exists, because MakeHinge walks up the parent
        // chain looking for the nearest link that already has a Rigidbody.
        foreach (Link l in links)
        {
            if (l.rb == null) continue;
            MakeHinge(l);
            l.cmd = 0f;
            l.angle = 0f;
            l.lastRaw = 0f;
            l.lastVel = 0f;
            l.parked = false;
        }
        foreach (Link l in links)
        {
            // Arm and mast links start commanded where they stand, and their colliders are
            // switched off while the rig runs.
            if (!l.Kinematic) continue;
            l.cmd = l.prev = l.angle;
            Pose(l);
            foreach (Collider c in l.colliders) c.enabled = false;
        }
        armBlocked = false;
        armBlockedT = 0f;
        lastPosition = part.rb.position;
        speedTrim = 0f;
        // The part's right axis is taken as forward for speed and driving.
        lastCommand = Vector3.Dot((Vector3)vessel.srf_velocity, part.transform.right);
        running = true;
        rigOn = true;
        status = Text.Get("#MSL_Curiosity_UI_EXPERIMENTAL_rigid_links_differential");
    }

    void MakeBody(Link l)
    {
        l.rb = l.t.gameObject.AddComponent<Rigidbody>();
        // Wheel-train links get at least minDriveLinkMass; other links use their configured mass.
        l.rb.mass = l.kind == "drive" || l.kind == "steer" || l.kind == "bogie" || l.kind == "rocker" ? Mathf.Max(l.mass, minDriveLinkMass) : l.mass;
        // Gravity is applied by FixedUpdate from the local gee at each body, so Unity's uniform
        // gravity is off.
        l.rb.useGravity = false;
        l.rb.interpolation = part.rb.interpolation;
        l.rb.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
        // Solver iterations scale with Passes; at 3× physics warp they become 72 and 36.
        l.rb.solverIterations = 24 * Passes();
        l.rb.solverVelocityIterations = 12 * Passes();
        // The body starts with the velocity of the part at its centre of mass, so the rover does
        // not jerk when physics takes over.
        l.rb.velocity = part.rb.GetPointVelocity(l.rb.worldCenterOfMass);
        l.rb.angularVelocity = part.rb.angularVelocity;
        l.rb.maxAngularVelocity = 20f;
        foreach (Collider c in l.colliders)
        {
            c.enabled = true;
            MeshCollider mesh = c as MeshCollider;
            if (mesh != null) mesh.convex = true;
            // One material is shared by every link collider; it is made on first use and destroyed
            // in OnDestroy.
            if (contact == null)
            {
                contact = new PhysicMaterial("CuriosityContact");
                contact.dynamicFriction = 0.65f;
                contact.staticFriction = 0.75f;
                contact.bounciness = 0f;
            }
            c.material = contact;
        }
        // A drive link's colliders are replaced by one sphere of wheelRadius on a new child
        // object, on the first collider's layer. The old colliders stay in the list but disabled,
        // so MakeHinge's collision ignoring also covers the sphere.
        if (sphereWheels && l.kind == "drive" && l.colliders.Count > 0)
        {
            l.roll = new GameObject("COL_WheelRoll");
            l.roll.layer = l.colliders[0].gameObject.layer;
            l.roll.transform.SetParent(l.t, false);
            SphereCollider sphere = l.roll.AddComponent<SphereCollider>();
            // The radius is divided by the lossy x scale so the world radius equals wheelRadius:
            // at scale 2, a local 0.125 gives 0.25 m.
            sphere.radius = wheelRadius / Mathf.Max(l.roll.transform.lossyScale.x, 0.0001f);
            sphere.material = l.colliders[0].sharedMaterial;
            foreach (Collider c in l.colliders) c.enabled = false;
            l.colliders.Add(sphere);
        }
        movingMass += l.rb.mass;
    }

    void MakeHinge(Link l)
    {
        string parentName = l.parent;
        Rigidbody parentBody = part.rb;
        // Walks parent names until it finds a link with a body. If the chain reaches "Body" or an
        // unknown name, the hinge connects to the part's own body.
        while (parentName != "Body" && byName.ContainsKey(parentName))
        {
            Link p = byName[parentName];
            if (p.rb != null) { parentBody = p.rb; break; }
            parentName = p.parent;
        }
        l.hinge = l.t.gameObject.AddComponent<HingeJoint>();
        l.hinge.connectedBody = parentBody;
        l.hinge.anchor = Vector3.zero;
        l.hinge.axis = l.axis;
        l.hinge.autoConfigureConnectedAnchor = false;
        // The anchor is at the link's origin, and the connected anchor is that same point in the
        // parent's space, so the joint starts with no offset.
        l.hinge.connectedAnchor = parentBody.transform.InverseTransformPoint(l.t.position);
        l.hinge.enableCollision = false;
        float ratio = parentBody.mass / l.rb.mass;
        if (ratio > maxJointMassRatio) l.hinge.connectedMassScale = maxJointMassRatio / ratio;
        // Drive hinges spin freely; all other hinges are limited to the link's min and max.
        if (l.kind != "drive")
        {
            JointLimits limits = l.hinge.limits;
            limits.min = l.lo;
            limits.max = l.hi;
            l.hinge.limits = limits;
            l.hinge.useLimits = true;
        }
        // The link's colliders ignore every collider attached to its parent body, so joined links
        // do not push each other apart.
        foreach (Collider mine in l.colliders)
            foreach (Collider theirs in parentBody.GetComponentsInChildren<Collider>())
                if (theirs.attachedRigidbody == parentBody) Physics.IgnoreCollision(mine, theirs, true);
    }

    float BodyMass()
    {
        // Adds the masses of children without physical significance, which this part's body
        // carries.
        float mass = part.mass + (float)part.GetResourceMass();
        foreach (Part child in part.children)
            if (child.physicalSignificance == Part.PhysicalSignificance.NONE)
                mass += child.mass + (float)child.GetResourceMass();
        return mass;
    }

    int Passes()
    {
        // Outside physics warp a single pass is used; under it the warp rate is rounded and
        // clamped to 1 through 4.
        if (!warpRig) return 1;
        return Mathf.Clamp(Mathf.RoundToInt(TimeWarp.CurrentRate), 1, 4);
    }

    void Differential()
    {
        // Requires links named Rocker_L, Rocker_R and Differential_Crossbar, all with hinges
        // except the crossbar.
        Link left = byName["Rocker_L"];
        Link right = byName["Rocker_R"];
        float a = left.hinge.angle;
        float b = right.hinge.angle;
        // Both rockers are sprung toward the mirror of half their difference. With angles 10 and
        // -6, mid is 8: the left target is 8, the right is -8, and the error reads 4.
        float mid = (a - b) * 0.5f;
        differentialError = Mathf.DeltaAngle(0f, a + b);
        Spring(left, mid, differentialStiffness, differentialDamper);
        Spring(right, -mid, differentialStiffness, differentialDamper);
        Link bar = byName["Differential_Crossbar"];
        // The crossbar is posed directly from the left rocker's angle about its own axis.
        bar.t.localRotation = bar.rot * Quaternion.AngleAxis(a, bar.axis);
    }

    static void Spring(Link l, float target, float k, float d)
    {
        JointSpring spring = l.hinge.spring;
        spring.spring = k;
        spring.damper = d;
        // The target is clamped to the link's limits before it is written back into the joint.
        spring.targetPosition = Mathf.Clamp(target, l.lo, l.hi);
        l.hinge.spring = spring;
        l.hinge.useSpring = true;
    }

    void Servo(Link l, float target) { Spring(l, target, steerStiffness, steerDamper); }

    void TrackAngle(Link l)
    {
        float raw = l.hinge.angle;
        // Unwraps the hinge angle: a reading going from 179 to -179 adds DeltaAngle +2, so the
        // angle becomes 181 instead of jumping.
        l.angle += Mathf.DeltaAngle(l.lastRaw, raw);
        l.lastRaw = raw;
    }

    /// <summary>
    /// Applies the angle about the link's axis after its surface rotation, so 0 is the surface
    /// pose.
    /// </summary>
    void Pose(Link l) { l.t.localRotation = l.rot * Quaternion.AngleAxis(l.angle, l.axis); }

    static float AngleOf(Link l, Quaternion q)
    {
        float angle;
        Vector3 axis;
        (Quaternion.Inverse(l.rot) * q).ToAngleAxis(out angle, out axis);
        if (angle > 180f) angle -= 360f;
        return Vector3.Dot(axis, l.axis) < 0f ? -angle : angle;
    }

    void RaiseMast()
    {
        if (!mastRaising) return;
        Link fold;
        // Waits until the fold is within 0.1 degrees of its slider; with no Mast_Fold link the
        // mast counts as raised at once.
        if (byName.TryGetValue("Mast_Fold", out fold) && Mathf.Abs(fold.angle - mastFold) > 0.1f) return;
        mastAz = 0f;
        mastEl = 0f;
        mastRaising = false;
    }

    void JointServo(Link l, float target)
    {
        l.prev = l.angle;
        // Moves at most jointRate × rateScale × tick toward the clamped target. Prev keeps the
        // starting angle so GroundGuard can undo the step and Sounds can measure it.
        l.angle = l.cmd = Mathf.MoveTowards(l.angle, Mathf.Clamp(target, l.lo, l.hi), jointRate * l.rateScale * Time.fixedDeltaTime);
        if (l.angle != l.prev) Pose(l);
    }

    void ParkWheel(Link l, bool park)
    {
        if (park == l.parked) return;
        if (park)
        {
            // Locks the wheel with limits 0.01 degrees either side of its current angle. Above 175
            // degrees it is not parked and is tried again on the next tick.
            float a = l.hinge.angle;
            if (Mathf.Abs(a) > 175f) return;
            JointLimits limits = l.hinge.limits;
            limits.min = a - 0.01f;
            limits.max = a + 0.01f;
            limits.bounciness = 0f;
            l.hinge.limits = limits;
            l.hinge.useLimits = true;
        }
        else l.hinge.useLimits = false;
        l.parked = park;
    }

    public float JointAngle(string name)
    {
        Link l;
        // NaN when no link of that name was found.
        return byName.TryGetValue(name, out l) ? l.angle : float.NaN;
    }

    public bool ArmGrounded { get { return armBlockedT > 0f; } }

    // Undo this tick's arm motion if it pushed the turret further into the ground.
    void GroundGuard(float before)
    {
        // Blocked only if the turret is below the ground and this tick made that worse by more
        // than 0.1 mm. A NaN gap before is passed in as infinity, so any penetration then counts.
        float gap = TurretGap();
        armBlocked = !float.IsNaN(gap) && gap < 0f && gap < before - 0.0001f;
        if (armBlocked)
        {
            // Only arm joints that moved this tick are restored; the mast is not affected.
            foreach (Link l in links)
            {
                if (l.kind == "arm" && l.angle != l.prev)
                {
                    l.angle = l.cmd = l.prev;
                    Pose(l);
                }
            }
            armBlockedT += Time.fixedDeltaTime;
            return;
        }
        armBlockedT = 0f;
    }

    // Pull each link back onto its hinge anchor when the solver lets it drift too far.
    void Project()
    {
        // Skips links without a body or hinge.
        foreach (Link l in links)
        {
            if (l.rb == null || l.hinge == null || l.hinge.connectedBody == null) continue;
            Rigidbody parentBody = l.hinge.connectedBody;
            // The anchor's world position is rebuilt from the parent body's pose, scaling the
            // connected anchor by its lossy scale.
            Vector3 anchor = parentBody.position + parentBody.rotation * Vector3.Scale(parentBody.transform.lossyScale, l.hinge.connectedAnchor);
            Vector3 gap = anchor - l.rb.position;
            float distance = gap.magnitude;
            if (distance <= projectDistance) continue;
            // Moves the body back along the gap until exactly projectDistance remains: a 0.02 m
            // drift with 0.005 allowed moves it 0.015 m.
            l.rb.position += gap * (1f - projectDistance / distance);
            projected = Mathf.Max(projected, distance);
        }
    }

    public void FixedUpdate()
    {
        // A rebuild request while running stops the rig first; the rebuild then runs inside
        // StopRig or just below.
        if (running && dirty) StopRig();
        if (!running)
        {
            if (dirty) Rebuild();
            // Resume a paused rig once the vessel has been unpacked and on the ground for a moment.
            if (rigOn && HighLogic.LoadedSceneIsFlight && vessel != null && !vessel.packed && vessel.LandedOrSplashed && part.rb != null)
            {
                if (++unpackedFrames > 25)
                {
                    unpackedFrames = 0;
                    EnableRig();
                }
            }
            else unpackedFrames = 0;
            return;
        }
        // Packing or losing the part body stops the rig; rigOn still allows a resume later.
        if (vessel == null || vessel.packed || part.rb == null) { StopRig(); return; }
        if (PhysicsWarp() != warpRig) { StopRig(); return; }
        // The part body gets the remaining mass so that the total stays BodyMass; it never drops
        // below 0.001.
        part.rb.mass = Mathf.Max(0.001f, BodyMass() - movingMass);
        // Follow a floating-origin shift.
        Vector3 shift = part.rb.position - lastPosition;
        // A jump over 50 m in one tick is treated as an origin shift: each link body is moved by
        // the same offset and takes the part's point velocity.
        if (shift.magnitude > 50f)
        {
            foreach (Link l in links)
            {
                if (l.rb == null) continue;
                l.rb.position += shift;
                l.rb.velocity = part.rb.GetPointVelocity(l.rb.worldCenterOfMass);
            }
        }
        lastPosition = part.rb.position;
        foreach (Link l in links)
        {
            if (l.rb == null) continue;
            // Replaces the gravity switched off in MakeBody, using the gee at each body's centre
            // of mass.
            l.rb.AddForce((Vector3)FlightGlobals.getGeeForceAtPosition(l.rb.worldCenterOfMass) * l.rb.mass, ForceMode.Force);
            if (l.rb.interpolation != part.rb.interpolation) l.rb.interpolation = part.rb.interpolation;
        }
        // Projection runs before angles are tracked so this tick's readings come from corrected
        // positions.
        Project();
        foreach (Link l in links)
            if (l.hinge != null) TrackAngle(l);
        foreach (Link l in links)
        {
            if (l.hinge == null || (l.kind != "rocker" && l.kind != "bogie")) continue;
            float rate = l.hinge.velocity;
            float jerk = rate - l.lastVel;
            l.lastVel = rate;
            suspRateSq += rate * rate;
            suspJerkSq += jerk * jerk;
            suspSamples++;
        }
        // Runs the differential, the sample display, mast raising and the arm coroutine before the
        // servos, so targets set this tick are followed in the same tick.
        Differential();
        UpdateSampleInfo();
        RaiseMast();
        ArmOps();

        float throttle = vessel.ctrlState.wheelThrottle;
        float steer = vessel.ctrlState.wheelSteer;
        double need = powerECs * (Mathf.Abs(throttle) + 0.1f) * Time.fixedDeltaTime;
        // Drive power is requested even while holding, at the 0.1 idle share.
        if (part.RequestResource("ElectricCharge", need) < need * 0.95) throttle = 0f;
        bool brake = brakes || vessel.ActionGroups[KSPActionGroup.Brakes];
        bool hold = brake || Mathf.Abs(throttle) < 0.01f;
        // Straight ahead uses a radius of 100000; otherwise steer 0.5 at rescale 1 gives a turn
        // centre 8 units away, with the side given by the sign.
        float turnRadius = Mathf.Abs(steer) < 0.001f ? 100000f : 4f * part.rescaleFactor / steer;
        float target = hold ? 0f : throttle * maxSpeed;
        float speed = Vector3.Dot((Vector3)vessel.srf_velocity, part.transform.right);
        float error = target - speed;
        float step = maxAcceleration * Time.fixedDeltaTime;
        // Target plus integral plus clamped proportional term. The integral grows only when the
        // slew limit is not clipping, so it cannot wind up while the command is still ramping.
        float wanted = target + speedTrim + Mathf.Clamp(error * speedKp, -speedTrimMax, speedTrimMax);
        if (Mathf.Abs(wanted - lastCommand) <= step)
            speedTrim = Mathf.Clamp(speedTrim + error * speedKi * Time.fixedDeltaTime, -speedTrimMax, speedTrimMax);
        float command = Mathf.MoveTowards(lastCommand, wanted, step);
        lastCommand = command;
        float gapBefore = TurretGap();
        foreach (Link l in links)
        {
            if (l.hinge == null && !l.Kinematic) continue;
            if (l.kind == "drive")
            {
                JointMotor motor = l.hinge.motor;
                motor.force = hold ? brakeTorqueKNm : motorTorqueKNm;
                Vector3 at = part.transform.InverseTransformPoint(l.t.position);
                // Each wheel's distance to the turn centre divided by the radius, so outer wheels
                // turn faster. With radius 8 and a wheel at x 1, z 1, that is √(1 + 49) / 8 ≈
                // 0.884.
                float radiusScale = Mathf.Sqrt(at.x * at.x + (turnRadius - at.z) * (turnRadius - at.z)) / Mathf.Abs(turnRadius);
                // Converts ground speed to hinge speed in degrees per second: 0.04 m/s on a 0.25 m
                // wheel is 0.16 rad/s, about 9.17 deg/s.
                motor.targetVelocity = command * radiusScale / wheelRadius * Mathf.Rad2Deg;
                motor.freeSpin = false;
                l.hinge.motor = motor;
                l.hinge.useMotor = true;
                // Parks while holding below parkSpeed and releases as soon as either condition
                // ends.
                ParkWheel(l, hold && Mathf.Abs(speed) < parkSpeed);
            }
            else if (l.kind == "steer")
            {
                float angle;
                if (manualSteering)
                    angle = l.name == "Steer_FL" ? steerFL : l.name == "Steer_FR" ? steerFR : l.name == "Steer_RL" ? steerRL : steerRR;
                else
                {
                    Vector3 at = part.transform.InverseTransformPoint(l.t.position);
                    // Aims each steer hinge so its wheel is square to the line from the turn
                    // centre: radius 8 with a wheel at x 1, z 1 gives atan(1/7) ≈ 8.13 degrees.
                    angle = Mathf.Atan(at.x / (turnRadius - at.z)) * Mathf.Rad2Deg;
                }
                Servo(l, angle);
            }
            else if (l.name == "Arm_Azimuth") JointServo(l, shoulderAz);
            else if (l.name == "Arm_Elevation") JointServo(l, shoulderEl);
            else if (l.name == "Arm_Elbow") JointServo(l, elbow);
            else if (l.name == "Arm_Wrist") JointServo(l, wrist);
            else if (l.name == "Arm_Turret") JointServo(l, turret);
            else if (l.name == "Mast_Fold") JointServo(l, mastFold);
            else if (l.name == "Mast_Yaw") JointServo(l, mastAz);
            else if (l.name == "Mast_Pitch") JointServo(l, mastEl);
        }
        // The gap is measured before and after the servo step so GroundGuard can judge only this
        // tick's arm motion.
        GroundGuard(float.IsNaN(gapBefore) ? float.PositiveInfinity : gapBefore);
        Sounds(command);
    }

    void Sounds(float command)
    {
        float servo = 0f;
        foreach (Link l in links)
            if (l.Kinematic) servo = Mathf.Max(servo, Mathf.Abs(l.angle - l.prev) / Time.fixedDeltaTime / jointRate);
        part.Effect("mslDrive", Mathf.Clamp01(Mathf.Abs(command) / Mathf.Max(0.001f, maxSpeed)), -1);
        part.Effect("mslServo", servo > 0.15f ? Mathf.Clamp01(servo) : 0f, -1);
        part.Effect("mslDrill", Drilling ? 1f : 0f, -1);
    }

    void Quiet()
    {
        // Skipped once the part or module is being destroyed.
        if (part == null || gone) return;
        part.Effect("mslDrive", 0f, -1);
        part.Effect("mslServo", 0f, -1);
        part.Effect("mslDrill", 0f, -1);
    }

    public bool Drilling { get { return drillT >= 0f; } }

    public static string Biome(Vessel v) { return ScienceUtil.GetExperimentBiome(v.mainBody, v.latitude, v.longitude); }

    public bool HasSample
    {
        // True only when the stored sample came from the current body and biome.
        get { return vessel != null && sampleBody == vessel.mainBody.name && sampleBiome == Biome(vessel); }
    }

    // Smallest distance of the turret core and tools above the ground, NaN when there is no ground below.
    float TurretGap()
    {
        // NaN when the rig is off or has no turret.
        Link tur;
        if (!running || !byName.TryGetValue("Arm_Turret", out tur)) return float.NaN;
        Vector3 core = tur.t.TransformPoint(turretCore);
        Vector3 down = ((Vector3)(vessel.mainBody.position - (Vector3d)core)).normalized;
        RaycastHit hit;
        // Casts from 1 m above the core toward the planet centre, up to 6 m, against layer mask 1
        // << 15.
        if (!Physics.Raycast(core - down, down, out hit, 6f, 1 << 15)) return float.NaN;
        float scale = tur.t.lossyScale.x;
        // Height of the core sphere along the ground normal; each tool sphere can lower it, and
        // the smallest value is returned, negative when inside the ground.
        float gap = Vector3.Dot(core - hit.point, hit.normal) - turretCoreR * scale;
        foreach (Vector3 tool in turretTools)
            gap = Mathf.Min(gap, Vector3.Dot(tur.t.TransformPoint(tool) - hit.point, hit.normal) - turretToolR * scale);
        return gap;
    }

    public float TurretClearance()
    {
        // Returns -1 when there is no reading; a gap below zero is reported as 0.
        float gap = TurretGap();
        return float.IsNaN(gap) ? -1f : Mathf.Max(0f, gap);
    }

    public bool ArmPlaced
    {
        get
        {
            float c = TurretClearance();
            return c >= 0f && c < armContactRange;
        }
    }

    public bool MastUp
    {
        get
        {
            // Folded or deploying: down. Static: up when deployed. Running: up while the fold is
            // within 15 degrees of 0, or when there is no fold link.
            if (stowed || MobilityDeploying) return false;
            if (!running) return deployed;
            Link fold;
            return !byName.TryGetValue("Mast_Fold", out fold) || Mathf.Abs(fold.angle) < 15f;
        }
    }

    void FindDrill()
    {
        // Rest poses are captured only when the feed transform found differs from the current one,
        // so a rebuild keeps the first rest pose.
        Transform feed = body == null ? null : Find(body, "Drill_Feed");
        if (feed == drillFeed) return;
        drillFeed = feed;
        drillBit = feed == null ? null : Find(feed, "Drill_Bit");
        if (feed != null) drillFeedRest = feed.localPosition;
        if (drillBit != null) drillBitRest = drillBit.localRotation;
        drillFeedPos = drillSpin = drillAngle = 0f;
    }

    void DrillAnimate()
    {
        if (drillFeed == null || drillBit == null) return;
        // Runs per frame for looks only; the drilling time itself is kept in FixedUpdate.
        float dt = Time.deltaTime;
        if (dt <= 0f) return;
        float feedTarget = 0f;
        if (drillAnim == DRILL_RUN)
        {
            float progress = Mathf.Clamp01(drillT / Mathf.Max(0.1f, drillTime));
            // Feeds to contact during the first 10 percent of the run, then spreads the depth over
            // the next 85 percent. With a 30 s run at 15 s: 0.045 + 0.05 × (0.4 / 0.85) ≈ 0.0685
            // m.
            feedTarget = drillContact + drillDepth * Mathf.Clamp01((progress - 0.1f) / 0.85f);
        }
        float feedRate = drillAnim == DRILL_RUN && drillFeedPos >= drillContact ? drillDepth / Mathf.Max(0.1f, drillTime * 0.85f) : drillFeedSpeed;
        drillFeedPos = Mathf.MoveTowards(drillFeedPos, feedTarget, feedRate * dt);
        bool cutting = drillAnim == DRILL_RUN && drillFeedPos >= drillContact - 0.002f;
        // The spin ramps by drillRpm × 6 degrees per second every second, reaching full speed in
        // one second.
        drillSpin = Mathf.MoveTowards(drillSpin, cutting ? drillRpm * 6f : 0f, drillRpm * 6f * dt);
        drillAngle = Mathf.Repeat(drillAngle + drillSpin * dt, 360f);
        float hammer = cutting || drillAnim == DRILL_HAMMER ? drillHammer * UnityEngine.Random.value : 0f;
        drillFeed.localPosition = drillFeedRest + Vector3.back * (drillFeedPos + hammer);
        drillBit.localRotation = drillBitRest * Quaternion.AngleAxis(drillAngle, Vector3.forward);
    }

    void UpdateSampleInfo()
    {
        // The body name in brackets marks a sample from somewhere other than the current body and
        // biome.
        sampleInfo = sampleBiome == "" ? Text.Get("#MSL_Curiosity_UI_sample_none") : sampleBiome + (HasSample ? "" : " (" + sampleBody + ")");
    }

    // Return to the static pose while keeping the arm and mast where they were.
    void KeepPose()
    {
        // When the pose is touchdown, the arm and mast simply stay in touchdown. In the surface
        // pose, joints held more than 0.5 degrees from zero keep their colliders off.
        Dictionary<Link, float> held = new Dictionary<Link, float>();
        foreach (Link l in links)
            if (l.Kinematic) held[l] = l.angle;
        SetPose(deployed);
        if (!deployed) return;
        foreach (KeyValuePair<Link, float> h in held)
        {
            h.Key.angle = h.Key.cmd = h.Key.prev = h.Value;
            Pose(h.Key);
            if (Mathf.Abs(h.Value) > 0.5f)
                foreach (Collider c in h.Key.colliders) c.enabled = false;
        }
    }

    void StopRig()
    {
        if (!running) return;
        // Cleared first so Rebuild, SetPose and SetCruise, called below, are allowed to run.
        running = false;
        EndArmOp();
        Quiet();
        foreach (Link l in links)
        {
            // Joints are destroyed before bodies, and immediately, so no component remains when
            // the links are reparented below.
            if (l.hinge != null) DestroyImmediate(l.hinge);
            if (l.rb != null) DestroyImmediate(l.rb);
            if (l.roll != null) DestroyImmediate(l.roll);
            l.hinge = null;
            l.rb = null;
            l.roll = null;
        }
        foreach (Link l in links)
            if (l.t != null) l.t.SetParent(l.originalParent, true);
        if (part.rb != null) part.rb.mass = BodyMass();
        // A pending rebuild replaces the pose; otherwise the arm and mast keep their angles.
        if (dirty) Rebuild();
        else KeepPose();
        status = Text.Get(rigOn ? "#MSL_Curiosity_UI_paused_resumes_on_unpack" : "#MSL_Curiosity_UI_physics_off_packed_reload");
    }

    [KSPEvent(guiActive = false, guiName = "#MSL_Curiosity_UI_Disable_articulated_physics", groupName = RIG_GROUP, groupDisplayName = RIG_GROUP_TITLE)]
    public void DisableRig()
    {
        // Clearing rigOn stops the automatic resume that FixedUpdate would otherwise make.
        rigOn = false;
        StopRig();
    }

    void OnRails(Vessel v)
    {
        if (v == vessel) StopRig();
    }

    void OnWarpRate()
    {
        // Only a change of physics-warp mode on an unpacked vessel stops the rig; rail warp is
        // handled by OnRails.
        if (running && !vessel.packed && PhysicsWarp() != warpRig) StopRig();
    }

    public void OnDestroy()
    {
        // Set before StopRig so its Quiet call skips the effects.
        gone = true;
        GameEvents.onVesselGoOnRails.Remove(OnRails);
        GameEvents.onTimeWarpRateChanged.Remove(OnWarpRate);
        // rigOn is kept so a saved rig still resumes when the vessel is loaded again.
        bool wasOn = rigOn;
        StopRig();
        rigOn = wasOn;
        if (contact != null) Destroy(contact);
    }

    // ---------------- Arm operations ----------------
    public bool ArmBusy { get { return armOp != null; } }

    float ArmField(int j)
    {
        switch (j)
        {
            case AZ: return shoulderAz;
            case EL: return shoulderEl;
            case EB: return elbow;
            case WR: return wrist;
            default: return turret;
        }
    }

    void SetArmField(int j, float v)
    {
        Link l;
        // Clamped to the link's limits when the link exists; otherwise the value is stored as
        // given.
        if (byName.TryGetValue(armJoints[j], out l)) v = Mathf.Clamp(v, l.lo, l.hi);
        switch (j)
        {
            case AZ: shoulderAz = v; return;
            case EL: shoulderEl = v; return;
            case EB: elbow = v; return;
            case WR: wrist = v; return;
            default: turret = v; return;
        }
    }

    Link ArmLink(int j)
    {
        Link l;
        return byName.TryGetValue(armJoints[j], out l) ? l : null;
    }

    void FreezeArm()
    {
        // Sets each arm target to its current angle, so the servos stop where they are.
        for (int j = 0; j < 5; j++)
        {
            Link l = ArmLink(j);
            if (l != null) SetArmField(j, l.angle);
        }
    }

    void ResetArmRates()
    {
        // Applied to all links, although only Move changes the scale.
        foreach (Link l in links) l.rateScale = 1f;
    }

    bool StartArmOp(string name, IEnumerator op)
    {
        // Refused while off, while busy, without a turret link, or while moving faster than 0.05
        // m/s. The coroutine does not begin until ArmOps next calls MoveNext.
        if (!running || armOp != null || ArmLink(TU) == null) return false;
        if (vessel.srfSpeed > 0.05)
        {
            ScreenMessages.PostScreenMessage(Text.Get("#MSL_Curiosity_UI_arm_need_still"), 5f);
            return false;
        }
        armOpName = name;
        armFail = null;
        armOp = op;
        return true;
    }

    void ArmOps()
    {
        if (armOp == null)
        {
            armTask = Text.Get("#MSL_Curiosity_UI_arm_idle");
            return;
        }
        bool more;
        try
        {
            // One step per physics tick. An exception is logged and treated as a blocked arm.
            more = armOp.MoveNext();
        }
        catch (Exception e)
        {
            Debug.LogException(e);
            armFail = "#MSL_Curiosity_UI_arm_blocked";
            more = false;
        }
        if (more) return;
        string message = armFail == null ? Localizer.Format("#MSL_Curiosity_UI_arm_done", armOpName) : Text.Get(armFail);
        // On failure the arm holds where it stopped instead of finishing the last move.
        if (armFail != null) FreezeArm();
        ScreenMessages.PostScreenMessage(message, 5f);
        EndArmOp();
    }

    void EndArmOp()
    {
        armOp = null;
        // Also resets the drill and every rate scale, so an aborted or failed move leaves no
        // scaled joint behind.
        drillT = -1f;
        drillAnim = DRILL_OFF;
        ResetArmRates();
    }

    bool Fail(string key)
    {
        // Returns false so a caller can record a failure and test it in one expression.
        armFail = key;
        return false;
    }

    // Moves the arm to a pose, one group of joints after the other; the joints of a group arrive together.
    IEnumerator Move(float[] pose, int[][] order, string where)
    {
        // For each group, span is the largest travel in it. Each joint's rate is its travel over
        // the span, at least 0.05, so all arrive together: spans 90 and 30 give rates of 9 and 3
        // degrees per second.
        armTask = Localizer.Format("#MSL_Curiosity_UI_step_move", Text.Get(where));
        foreach (int[] group in order)
        {
            float span = 0f;
            foreach (int j in group)
            {
                Link l = ArmLink(j);
                if (l != null) span = Mathf.Max(span, Mathf.Abs(Mathf.Clamp(pose[j], l.lo, l.hi) - l.angle));
            }
            foreach (int j in group)
            {
                Link l = ArmLink(j);
                if (l == null) continue;
                float travel = Mathf.Abs(Mathf.Clamp(pose[j], l.lo, l.hi) - l.angle);
                l.rateScale = span > 0.01f ? Mathf.Max(0.05f, travel / span) : 1f;
                SetArmField(j, pose[j]);
            }
            // The time allowed is the nominal time plus slack: a 90 degree span takes 90 / 9 + 8 =
            // 18 s.
            float limit = span / jointRate + armMoveSlack;
            float t = 0f;
            while (true)
            {
                bool there = true;
                foreach (int j in group)
                {
                    Link l = ArmLink(j);
                    if (l != null && Mathf.Abs(l.angle - ArmField(j)) > armTolerance) there = false;
                }
                if (there) break;
                // Fails on timeout or after 0.5 s of ground blocking. Arrival is judged against
                // the clamped slider value, not the raw pose.
                if (t > limit || armBlockedT > 0.5f)
                {
                    Fail("#MSL_Curiosity_UI_arm_blocked");
                    yield break;
                }
                yield return null;
                t += Time.fixedDeltaTime;
            }
        }
        ResetArmRates();
    }

    IEnumerator Dwell(float seconds, string key)
    {
        float t = 0f;
        while (t < seconds)
        {
            // The shown countdown rounds up, and time passes one physics tick per step.
            armTask = Localizer.Format(key, Mathf.CeilToInt(seconds - t));
            yield return null;
            t += Time.fixedDeltaTime;
        }
    }

    // Lowers the instrument from the placement pose until it touches, or is within the standoff, then lets it settle.
    IEnumerator Descend(Placement p, float standoff, string tool)
    {
        // Depth is scaled down for a larger rover, so each unit of depth bends the joints less.
        float scale = Mathf.Max(0.01f, part.rescaleFactor);
        float depth = 0f;
        // Start angles are the current targets; index j - 1 maps elevation, elbow and wrist to 0,
        // 1 and 2.
        float[] start = { ArmField(EL), ArmField(EB), ArmField(WR) };
        while (true)
        {
            armTask = Localizer.Format("#MSL_Curiosity_UI_step_descend", tool, depth.ToString("F1"));
            // Touching the ground, a GroundGuard block, ends the descent as a success.
            if (armBlocked) break;
            if (standoff >= 0f)
            {
                float clearance = TurretClearance();
                // A negative standoff turns this check off, so only ground contact ends the
                // descent.
                if (clearance >= 0f && clearance <= standoff * scale) break;
            }
            if (vessel.srfSpeed > 0.05)
            {
                Fail("#MSL_Curiosity_UI_arm_need_still");
                yield break;
            }
            if (depth >= descentMax)
            {
                // Reaching descentMax without touching is a failure.
                armFail = "#MSL_Curiosity_UI_arm_no_ground";
                yield break;
            }
            float lag = 0f;
            for (int j = EL; j <= WR; j++)
            {
                Link l = ArmLink(j);
                if (l != null) lag = Mathf.Max(lag, Mathf.Abs(l.angle - ArmField(j)));
            }
            // Lowers further only while all three joints have caught up, so the targets never run
            // ahead of the arm. At speed 1.5 and a 0.02 s tick each step adds 0.03.
            if (lag < armTolerance)
            {
                depth = Mathf.Min(descentMax, depth + descentSpeed * Time.fixedDeltaTime);
                for (int j = EL; j <= WR; j++)
                    SetArmField(j, start[j - 1] + p.perCm[j - 1] * depth / scale);
            }
            yield return null;
        }
        // Holds the final angles and waits 25 ticks to settle.
        FreezeArm();
        for (int i = 0; i < 25; i++) yield return null;
    }

    IEnumerator GoReady()
    {
        // Nothing to do if every joint is already within tolerance of ready.
        if (AtPose(PoseReady)) yield break;
        Link eb = ArmLink(EB);
        Link az = ArmLink(AZ);
        IEnumerator m;
        if (az != null && az.angle < -45f)
        {
            // Sub-steps run inline, one tick per yield, and report failure only through armFail,
            // so each caller checks it after the loop.
            m = Move(PoseStowVia, AllTogether, "#MSL_Curiosity_UI_pose_ready");
            while (m.MoveNext()) yield return null;
            if (armFail != null) yield break;
        }
        // With the elbow above 100 degrees the joints unfold one group at a time in the OffTarget
        // order; otherwise they all move together.
        m = Move(PoseReady, eb != null && eb.angle > 100f ? OffTarget : AllTogether, "#MSL_Curiosity_UI_pose_ready");
        while (m.MoveNext()) yield return null;
    }

    bool AtPose(float[] pose)
    {
        for (int j = 0; j < 5; j++)
        {
            Link l = ArmLink(j);
            // Joints with no link are ignored.
            if (l != null && Mathf.Abs(l.angle - Mathf.Clamp(pose[j], l.lo, l.hi)) > armTolerance) return false;
        }
        return true;
    }

    void RunExperiment(string id)
    {
        // Only the first module with a matching id is considered; it is deployed only when it
        // holds no data.
        if (!armAutoScience) return;
        foreach (ModuleCuriosityExperiment e in vessel.FindPartModulesImplementing<ModuleCuriosityExperiment>())
        {
            if (e.experimentID != id) continue;
            if (e.GetData().Length == 0) e.DeployExperiment();
            return;
        }
    }

    IEnumerator OpStow()
    {
        // Stowing goes through ready and the via pose before the stow pose.
        IEnumerator m = GoReady();
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Move(PoseStowVia, AllTogether, "#MSL_Curiosity_UI_pose_stow");
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Move(PoseStow, AllTogether, "#MSL_Curiosity_UI_pose_stow");
        while (m.MoveNext()) yield return null;
    }

    IEnumerator OpUnstow()
    {
        IEnumerator m = GoReady();
        while (m.MoveNext()) yield return null;
    }

    // Ready, over the target, down to contact, do the work, then back up and to ready even after a failure.
    IEnumerator Placed(Placement p, float standoff, string tool, IEnumerator work)
    {
        // A failure during descent or work is saved and cleared so the retreat can run, then
        // restored at the end. The arm returns to ready only when the move back above the target
        // succeeds.
        IEnumerator m = GoReady();
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Move(p.pose, AllTogether, "#MSL_Curiosity_UI_pose_target");
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Descend(p, standoff, tool);
        while (m.MoveNext()) yield return null;
        if (armFail == null)
            while (work.MoveNext()) yield return null;
        string failed = armFail;
        armFail = null;
        m = Move(p.pose, AllTogether, "#MSL_Curiosity_UI_pose_target");
        while (m.MoveNext()) yield return null;
        if (armFail == null)
        {
            m = Move(PoseReady, OffTarget, "#MSL_Curiosity_UI_pose_ready");
            while (m.MoveNext()) yield return null;
        }
        if (failed != null) armFail = failed;
    }

    IEnumerator OpMahli()
    {
        // Like Placed, but with a survey pause before descending and a standoff, so the camera
        // stops short of contact. The experiment runs before the close-up pause.
        IEnumerator m = GoReady();
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Move(PlaceMahli.pose, AllTogether, "#MSL_Curiosity_UI_pose_target");
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Dwell(3f, "#MSL_Curiosity_UI_step_survey");
        while (m.MoveNext()) yield return null;
        m = Descend(PlaceMahli, mahliStandoff, "MAHLI");
        while (m.MoveNext()) yield return null;
        if (armFail == null)
        {
            RunExperiment("MSL_MAHLI");
            m = Dwell(3f, "#MSL_Curiosity_UI_step_closeup");
            while (m.MoveNext()) yield return null;
        }
        string failed = armFail;
        armFail = null;
        m = Move(PlaceMahli.pose, AllTogether, "#MSL_Curiosity_UI_pose_target");
        while (m.MoveNext()) yield return null;
        if (armFail == null)
        {
            m = Move(PoseReady, OffTarget, "#MSL_Curiosity_UI_pose_ready");
            while (m.MoveNext()) yield return null;
        }
        if (failed != null) armFail = failed;
    }

    IEnumerator ApxsWork()
    {
        IEnumerator m = Dwell(apxsTime, "#MSL_Curiosity_UI_step_apxs");
        while (m.MoveNext())
        {
            // The arm must stay within contact range for the whole count, or the operation fails.
            if (!ArmPlaced)
            {
                armFail = "#MSL_Curiosity_UI_arm_lost";
                yield break;
            }
            yield return null;
        }
        RunExperiment("MSL_APXS");
    }

    IEnumerator BrushWork()
    {
        IEnumerator m = Dwell(brushTime, "#MSL_Curiosity_UI_step_brush");
        // Drilling turns on only for its sound; drillAnim stays off, so the bit does not move.
        drillT = 0f;
        while (m.MoveNext()) yield return null;
        drillT = -1f;
    }

    IEnumerator DrillWork()
    {
        // Each tick needs contact, speed up to 0.1 m/s and full power; losing any of them aborts
        // without recording a sample.
        drillT = 0f;
        drillAnim = DRILL_RUN;
        while (drillT < drillTime)
        {
            double need = drillECs * Time.fixedDeltaTime;
            if (!ArmPlaced || vessel.srfSpeed > 0.1 || part.RequestResource("ElectricCharge", need) < need * 0.95)
            {
                drillT = -1f;
                armFail = "#MSL_Curiosity_UI_drill_lost";
                drillAnim = DRILL_OFF;
                yield break;
            }
            drillT += Time.fixedDeltaTime;
            armTask = Localizer.Format("#MSL_Curiosity_UI_drilling", Mathf.CeilToInt(drillTime - drillT));
            yield return null;
        }
        drillT = -1f;
        drillAnim = DRILL_OFF;
        drilledBody = vessel.mainBody.name;
        drilledBiome = Biome(vessel);
    }

    // Drill, sieve the sample, then deliver it to CheMin and SAM.
    IEnumerator OpDrill()
    {
        // If the arm is already placed, drilling happens where it is followed by a retreat;
        // otherwise a full placement runs. Nothing further happens unless drilling finished with
        // no failure pending.
        drilledBody = null;
        IEnumerator m;
        if (ArmPlaced)
        {
            m = DrillWork();
            while (m.MoveNext()) yield return null;
            if (armFail != null) yield break;
            m = Move(PoseReady, OffTarget, "#MSL_Curiosity_UI_pose_ready");
            while (m.MoveNext()) yield return null;
        }
        else
        {
            m = Placed(PlaceDrill, -1f, "Drill", DrillWork());
            while (m.MoveNext()) yield return null;
        }
        if (armFail != null || drilledBody == null) yield break;
        for (int k = 0; k < PoseSieve.Length; k++)
        {
            m = Move(PoseSieve[k], AllTogether, "#MSL_Curiosity_UI_pose_sieve");
            while (m.MoveNext()) yield return null;
            if (armFail != null) yield break;
            m = Dwell(sieveDwell, "#MSL_Curiosity_UI_step_sieve");
            // Sieving sets the drill to hammer and sound for the length of each dwell.
            drillT = 0f;
            drillAnim = DRILL_HAMMER;
            while (m.MoveNext()) yield return null;
            drillT = -1f;
            drillAnim = DRILL_OFF;
        }
        m = Move(PoseReady, AllTogether, "#MSL_Curiosity_UI_pose_ready");
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Move(PoseCheMin, AllTogether, "#MSL_Curiosity_UI_pose_chemin");
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Dwell(deliverDwell, "#MSL_Curiosity_UI_step_deliver_chemin");
        while (m.MoveNext()) yield return null;
        m = Move(PoseReady, OffCheMin, "#MSL_Curiosity_UI_pose_ready");
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Move(PoseSam, AllTogether, "#MSL_Curiosity_UI_pose_sam");
        while (m.MoveNext()) yield return null;
        if (armFail != null) yield break;
        m = Dwell(deliverDwell, "#MSL_Curiosity_UI_step_deliver_sam");
        while (m.MoveNext()) yield return null;
        // The sample is recorded only after delivery to SAM, so any earlier failure leaves the
        // previous sample as it was.
        sampleBody = drilledBody;
        sampleBiome = drilledBiome;
        ScreenMessages.PostScreenMessage(Localizer.Format("#MSL_Curiosity_UI_drill_done", sampleBiome), 5f);
        m = Move(PoseReady, AllTogether, "#MSL_Curiosity_UI_pose_ready");
        while (m.MoveNext()) yield return null;
    }

    /// <summary>
    /// Each event creates its coroutine without running it; if StartArmOp refuses, the coroutine is
    /// discarded.
    /// </summary>
    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Arm_unstow", groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true)]
    public void ArmUnstow() { StartArmOp(Text.Get("#MSL_Curiosity_UI_Arm_unstow"), OpUnstow()); }

    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Arm_stow", groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true)]
    public void ArmStow() { StartArmOp(Text.Get("#MSL_Curiosity_UI_Arm_stow"), OpStow()); }

    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Arm_mahli", groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true)]
    public void ArmMahli() { StartArmOp(Text.Get("#MSL_Curiosity_UI_Arm_mahli"), OpMahli()); }

    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Arm_apxs", groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true)]
    public void ArmApxs() { StartArmOp(Text.Get("#MSL_Curiosity_UI_Arm_apxs"), Placed(PlaceApxs, -1f, "APXS", ApxsWork())); }

    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Arm_drt", groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true)]
    public void ArmDrt() { StartArmOp(Text.Get("#MSL_Curiosity_UI_Arm_drt"), Placed(PlaceDrt, -1f, "DRT", BrushWork())); }

    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Drill_sample", groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true)]
    public void DrillSample() { StartArmOp(Text.Get("#MSL_Curiosity_UI_Drill_sample"), OpDrill()); }

    [KSPEvent(guiActive = true, guiName = "#MSL_Curiosity_UI_Arm_abort", groupName = ARM_GROUP, groupDisplayName = ARM_GROUP_TITLE, groupStartCollapsed = true)]
    public void ArmAbort()
    {
        // Ends the operation and drill state at once and leaves the arm where it stands.
        if (armOp == null) return;
        EndArmOp();
        FreezeArm();
        ScreenMessages.PostScreenMessage(Text.Get("#MSL_Curiosity_UI_arm_aborted"), 5f);
    }

    void UpdateArmUI()
    {
        // Runs from UpdateUI only when its mask changes; the ArmBusy bit makes starting or ending
        // an operation refresh the menu.
        bool arm = running && byName.ContainsKey("Arm_Turret");
        foreach (string name in armOpEvents) Events[name].guiActive = arm && armOp == null;
        Events["ArmAbort"].guiActive = arm && armOp != null;
        Fields["armTask"].guiActive = arm && armOp != null;
    }

    // Turret tool offsets are given with y and z swapped.
    static Vector3 SwapYZ(float x, float y, float z) { return new Vector3(x, z, y); }
}
}
