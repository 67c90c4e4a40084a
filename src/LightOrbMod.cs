/*
 * Hooks a floating-buoy mechanic into the game as a plugin: Load binds the config entries,
 * registers LightOrbManager with the IL2CPP runtime and attaches it to a persistent host object.
 * From there the manager runs itself: Update finds the player Rigidbody, reads the collect and
 * release keys and scans for loose buoys. FixedUpdate moves each tethered buoy toward its slot
 * above the player's torso, redraws its string and pushes the player upward. Each tethered buoy is
 * held in both _tetheredOrbs and _tetheredPropPointers, and the two change together. A buoy's
 * Rigidbody state is saved when it is tethered and put back when it is released.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using UnityEngine;
using System.Collections.Generic;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.Injection;

namespace BigWalkLightOrbMod
{
    /// <summary>
    /// The plugin GUID is the key the plugin loader uses to tell plugins apart, so changing it
    /// makes the loader treat this as a new plugin.
    /// </summary>
    [BepInPlugin("com.brarolin.bigwalk.bigballoon", "Big Balloon Orbs", "3.3.0")]
    public class LightOrbMod : BasePlugin
    {
        /// <summary>
        /// Set at the start of Load; the manager logs through it, so it must be assigned before the
        /// manager's first Update.
        /// </summary>
        internal static ManualLogSource Logger;

        /// <summary>
        /// Each entry is read through .Value every time it is used, so edits to the config apply
        /// without a reload.
        /// </summary>
        public static ConfigEntry<KeyCode> CollectKey;
        public static ConfigEntry<KeyCode> ReleaseKey;
        public static ConfigEntry<float> AttachRadius;
        public static ConfigEntry<float> BuoyancyForcePerOrb;
        public static ConfigEntry<float> TerminalDescentSpeedPerOrb;
        public static ConfigEntry<float> HoverHeightAboveAnchor;
        public static ConfigEntry<float> HoverBackwardOffset;
        public static ConfigEntry<float> OrbSpreadRadius;
        public static ConfigEntry<float> OrbSpreadRadiusGrowth;
        public static ConfigEntry<float> VerticalStackPerOrb;
        public static ConfigEntry<float> FollowLerpSpeed;
        public static ConfigEntry<int> MaxTetheredOrbs;
        public static ConfigEntry<float> StringWidth;

        /// <summary>
        /// Binding, registration and component creation must run in this order, because
        /// AddComponent on an injected type only works after the type is registered.
        /// </summary>
        public override void Load()
        {
            Logger = base.Log;

            // Bind reads the saved value under a section and key, or writes the given default when
            // there is none yet.
            CollectKey = Config.Bind("Controls", "Collect Key", KeyCode.Alpha8, "Starts/resumes auto-tethering nearby loose buoys by proximity.");
            ReleaseKey = Config.Bind("Controls", "Release Key", KeyCode.Alpha7, "Releases the most recently tethered buoy and stops collecting until Collect Key is pressed again.");
            AttachRadius = Config.Bind("Physics Tuning", "Attach Radius", 2.0f, "Distance (meters) within which a loose buoy auto-tethers to the player, while collecting is active.");
            BuoyancyForcePerOrb = Config.Bind("Physics Tuning", "Buoyancy Force Per Orb", 3.5f, "Continuous upward acceleration added per tethered orb - raises jump apex and slows ascent/descent.");
            TerminalDescentSpeedPerOrb = Config.Bind("Physics Tuning", "Terminal Descent Speed Per Orb", 0.6f, "Additional clamp (m/s) subtracted from max downward fall speed per tethered orb - more orbs = longer hang time coming down.");
            HoverHeightAboveAnchor = Config.Bind("Physics Tuning", "Hover Height Above Anchor", 1.4f, "Base height above the torso anchor for the bouquet of tethered orbs.");
            HoverBackwardOffset = Config.Bind("Physics Tuning", "Hover Backward Offset", 0.3f, "How far behind the player's facing direction the bouquet sits, so it reads as coming off the back, not floating directly overhead.");
            OrbSpreadRadius = Config.Bind("Physics Tuning", "Orb Spread Radius", 0.28f, "Base horizontal radius (meters) of the golden-angle spread ring, so orbs don't overlap.");
            OrbSpreadRadiusGrowth = Config.Bind("Physics Tuning", "Orb Spread Radius Growth", 0.03f, "Extra radius added per orb index, so later orbs sit slightly further out.");
            VerticalStackPerOrb = Config.Bind("Physics Tuning", "Vertical Stack Per Orb", 0.12f, "Small height increase per additional orb, layered on top of the horizontal spread.");
            FollowLerpSpeed = Config.Bind("Physics Tuning", "Follow Lerp Speed", 8f, "How quickly a tethered orb catches up to its hover slot (higher = snappier).");
            MaxTetheredOrbs = Config.Bind("Features", "Max Tethered Orbs", 8, "Hard cap on simultaneously tethered orbs.");
            StringWidth = Config.Bind("Visuals", "String Width", 0.03f, "Width of the tether string line renderer.");

            // Registers LightOrbManager as an IL2CPP type; without this,
            // AddComponent<LightOrbManager> below cannot create it.
            ClassInjector.RegisterTypeInIl2Cpp<LightOrbManager>();

            GameObject hostObject = new GameObject("LightOrbModHost");
            // HideAndDontSave, together with DontDestroyOnLoad, keeps the host alive across scene
            // loads, so tethering state survives level changes.
            hostObject.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(hostObject);
            hostObject.AddComponent<LightOrbManager>();

            Logger.LogInfo("==================================================");
            Logger.LogInfo("  Big Walk Light Orb Mod Loaded! (v3.3 - BodyBall torso anchor, fixed string color)");
            Logger.LogInfo("  [8] Start/resume collecting   [7] Release last orb (stops collecting)");
            Logger.LogInfo("==================================================");
        }
    }

    // Each tethered buoy keeps a reference to its own dedicated line renderer,
    // rather than sharing one renderer whose endpoints flip-flop every time a
    // new orb joins. This guarantees *all* tethered orbs keep visible strings,
    // and that releasing one orb never snaps the others off.
    public class TetheredOrb
    {
        public Prop OrbProp;
        public Rigidbody OrbRigidbody;
        public LineRenderer StringLine;
        /// <summary>
        /// Saved by TetherOrb before it forces the body kinematic with gravity off, and written
        /// back by ReleaseMostRecentOrb.
        /// </summary>
        public bool WasKinematicBeforeTether;
        public bool WasGravityEnabledBeforeTether;
    }

    /// <summary>
    /// Keeps tethered orbs in a list whose order sets each orb's slot in the bouquet: index i picks
    /// its angle, radius and height. Release always takes the last entry, so the other orbs keep
    /// their slots.
    /// </summary>
    public class LightOrbManager : MonoBehaviour
    {
        /// <summary>
        /// The golden angle, about 137.5 degrees; turning each later orb by it keeps the orbs from
        /// lining up on a ring.
        /// </summary>
        private const float GoldenAngleRadians = 2.3999631f;
        private Rigidbody _targetedPlayerRb;
        private Transform _anchorTransform;

        // Nav managers / UI objects to explicitly skip when searching for an
        // anchor, even if their name happens to contain "Ball" or similar.
        private static readonly string[] AnchorBlacklist = new string[]
        {
            "Camera", "UI", "Menu", "Navigation", "Helper", "HUD", "Canvas", "Hanger"
        };

        // Known-working URP/HDRP unlit shaders, tried in order. If none resolve,
        // we skip setting a custom material entirely and let the renderer use
        // its own default rather than assigning a null/invalid shader.
        private static readonly string[] UnlitShaderCandidates = new string[]
        {
            "Universal Render Pipeline/2D/Sprite-Unlit-Default",
            "Universal Render Pipeline/Unlit",
            "HDRP/Unlit",
            "Sprites/Default",
            "Legacy Shaders/Diffuse"
        };

        /// <summary>
        /// Both timers start at zero, so the first Update with no player runs a search and logs a
        /// heartbeat at once.
        /// </summary>
        private float _searchTimer = 0f;
        private float _heartbeatTimer = 0f;
        private bool _loggedRigidbodyDump = false;

        /// <summary>
        /// At zero when collecting starts, so the first scan runs in the next Update that sees
        /// _isCollecting set; after that scans run every ScanInterval seconds.
        /// </summary>
        private float _scanTimer = 0f;
        private const float ScanInterval = 0.25f;
        private bool _isCollecting = false;
        private readonly List<TetheredOrb> _tetheredOrbs = new List<TetheredOrb>();
        /// <summary>
        /// Tethered props keyed by their native pointer. It must stay in step with _tetheredOrbs:
        /// TetherOrb adds to both; ReleaseMostRecentOrb, and UpdateTetherPositionsAndStrings for a
        /// destroyed buoy, remove from both. Otherwise a released
        /// buoy could never be re-collected, or a tethered one could be tethered twice.
        /// </summary>
        private readonly HashSet<System.IntPtr> _tetheredPropPointers = new HashSet<System.IntPtr>();

        /// <summary>
        /// Injected IL2CPP types need this pointer constructor so the runtime can wrap native
        /// instances.
        /// </summary>
        public LightOrbManager(System.IntPtr ptr) : base(ptr) { }

        public void Start()
        {
            LocatePlayer();
        }

        public void Update()
        {
            // Until a player is found, nothing else runs: LocatePlayer retries every 1.5 s and a
            // status line is logged every 5 s.
            if (_targetedPlayerRb == null)
            {
                _searchTimer -= Time.deltaTime;
                _heartbeatTimer -= Time.deltaTime;

                if (_heartbeatTimer <= 0f)
                {
                    _heartbeatTimer = 5f;
                    LightOrbMod.Logger.LogInfo("[LightOrbMod] Still searching for player Rigidbody...");
                }
                if (_searchTimer <= 0f)
                {
                    LocatePlayer();
                    _searchTimer = 1.5f;
                }
                return;
            }

            // Because of the else, if both keys go down in the same frame, only collecting starts
            // and the release is skipped.
            if (Input.GetKeyDown(LightOrbMod.CollectKey.Value))
            {
                _isCollecting = true;
                LightOrbMod.Logger.LogInfo("[LightOrbMod] Collecting started - walk near buoys to tether them.");
            }
            else if (Input.GetKeyDown(LightOrbMod.ReleaseKey.Value))
            {
                ReleaseMostRecentOrb();
            }

            if (_isCollecting)
            {
                _scanTimer -= Time.deltaTime;
                if (_scanTimer <= 0f)
                {
                    _scanTimer = ScanInterval;
                    ScanForNearbyLooseBuoys();
                }
            }
        }

        public void FixedUpdate()
        {
            // Runs on the physics step so orb positions and player forces stay in step with the
            // Rigidbody simulation.
            if (_targetedPlayerRb == null || _tetheredOrbs.Count == 0) return;

            // Order matters here: destroyed buoys are dropped first, so ApplyFloatiness counts
            // only the orbs still held.
            UpdateTetherPositionsAndStrings();
            ApplyFloatiness();
        }

        private void LocatePlayer()
        {
            // Takes the first Rigidbody whose object name contains PlayerCharacter in any case;
            // the full list is logged once if none matches.
            Rigidbody[] allBodies = Object.FindObjectsOfType<Rigidbody>();
            foreach (var rb in allBodies)
            {
                if (rb != null && rb.gameObject != null && rb.gameObject.name.IndexOf("PlayerCharacter", System.StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    _targetedPlayerRb = rb;
                    _anchorTransform = FindAnchorTransform(rb.transform);
                    LightOrbMod.Logger.LogInfo($"[LightOrbMod] Connected to player '{rb.gameObject.name}'. Anchored orbs to '{_anchorTransform.name}'.");
                    return;
                }
            }

            if (!_loggedRigidbodyDump)
            {
                _loggedRigidbodyDump = true;
                LightOrbMod.Logger.LogWarning($"[LightOrbMod] No Rigidbody matched 'PlayerCharacter'. Found {allBodies.Length} Rigidbodies total:");
                for (int i = 0; i < allBodies.Length; i++)
                {
                    if (allBodies[i] != null)
                    {
                        LightOrbMod.Logger.LogWarning($"    - '{allBodies[i].gameObject.name}'");
                    }
                }
            }
        }

        /// <summary>
        /// Matching is a case-insensitive substring test, so "UI" excludes any name that contains
        /// those two letters in any case.
        /// </summary>
        private static bool IsBlacklisted(string name)
        {
            for (int i = 0; i < AnchorBlacklist.Length; i++)
            {
                if (name.IndexOf(AnchorBlacklist[i], System.StringComparison.OrdinalIgnoreCase) >= 0) return true;
            }
            return false;
        }

        private Transform FindAnchorTransform(Transform playerRoot)
        {
            // Passing true includes inactive children, and the result also contains playerRoot
            // itself.
            Transform[] allChildren = playerRoot.GetComponentsInChildren<Transform>(true);

            // Preferred anchors: the "BodyBall"/torso set, LOD1 first, then LOD0.
            Transform bodyBallLod1 = null;
            Transform bodyBallLod0 = null;
            Transform chestBone = null;
            Transform torsoMesh = null;
            Transform headBone = null;

            // One pass records the first match of each kind; the priority between kinds is applied
            // only after the loop.
            for (int i = 0; i < allChildren.Length; i++)
            {
                Transform t = allChildren[i];
                if (t == null) continue;
                string name = t.name;

                if (IsBlacklisted(name)) continue;

                bool isBodyBall = name.IndexOf("BodyBall", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool isTorso = name.IndexOf("torso", System.StringComparison.OrdinalIgnoreCase) >= 0;

                // A name with both BodyBall and torso is taken only if it also holds LOD1 or LOD0;
                // otherwise it is skipped and cannot serve as a bone anchor either.
                if (isBodyBall && isTorso)
                {
                    if (name.IndexOf("LOD1", System.StringComparison.OrdinalIgnoreCase) >= 0 && bodyBallLod1 == null)
                        bodyBallLod1 = t;
                    else if (name.IndexOf("LOD0", System.StringComparison.OrdinalIgnoreCase) >= 0 && bodyBallLod0 == null)
                        bodyBallLod0 = t;
                    continue;
                }

                // Secondary anchors: skeletal bones that move with the body, so
                // orbs still attach sensibly above the character and can rotate
                // with it if BodyBall isn't resolvable for any reason.
                if (chestBone == null && name.IndexOf("chest_bone", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    chestBone = t;
                else if (torsoMesh == null && name.IndexOf("torso_mesh", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    torsoMesh = t;
                else if (headBone == null && name.IndexOf("head_bone", System.StringComparison.OrdinalIgnoreCase) >= 0)
                    headBone = t;
            }

            // Priority: BodyBall LOD1, BodyBall LOD0, chest_bone, torso_mesh, head_bone, then the
            // player root itself, so a Transform is always returned.
            if (bodyBallLod1 != null) return bodyBallLod1;
            if (bodyBallLod0 != null) return bodyBallLod0;
            if (chestBone != null) return chestBone;
            if (torsoMesh != null)
            {
                LightOrbMod.Logger.LogInfo("[LightOrbMod] No BodyBall torso anchor found, falling back to torso_mesh (may not track live position well).");
                return torsoMesh;
            }
            if (headBone != null)
            {
                LightOrbMod.Logger.LogInfo("[LightOrbMod] No torso anchor found, falling back to head_bone.");
                return headBone;
            }

            LightOrbMod.Logger.LogInfo("[LightOrbMod] No suitable anchor found, using player root.");
            return playerRoot;
        }

        private void ScanForNearbyLooseBuoys()
        {
            // Returns at once when the cap is reached, so a full bouquet costs nothing per scan.
            if (_tetheredOrbs.Count >= LightOrbMod.MaxTetheredOrbs.Value) return;

            var allProps = Prop.allProps;
            if (allProps == null) return;

            Vector3 playerPos = _targetedPlayerRb.position;
            // Compares squared distances to avoid a square root; the default 2 m radius gives 4.
            float radiusSqr = LightOrbMod.AttachRadius.Value * LightOrbMod.AttachRadius.Value;
            int count = allProps.Count;

            for (int i = 0; i < count; i++)
            {
                Prop prop = allProps[i];
                if (prop == null || prop.gameObject == null) continue;
                if (prop.gameObject.name.IndexOf("buoy", System.StringComparison.OrdinalIgnoreCase) < 0) continue;

                // The pointer set stops a buoy already tethered from being added again; props
                // whose exclusiveHolder is set are skipped too.
                if (_tetheredPropPointers.Contains(prop.Pointer)) continue;
                if (prop.exclusiveHolder != null) continue;

                // Distance is taken from the player Rigidbody position, not from the anchor bone
                // the orbs hang from.
                float distSqr = (prop.transform.position - playerPos).sqrMagnitude;
                if (distSqr <= radiusSqr)
                {
                    TetherOrb(prop);
                    // Checked after each tether so one scan never goes past MaxTetheredOrbs.
                    if (_tetheredOrbs.Count >= LightOrbMod.MaxTetheredOrbs.Value) break;
                }
            }
        }

        private void TetherOrb(Prop orb)
        {
            // A buoy with no Rigidbody is still tethered; only its transform is moved and its
            // saved flags stay false.
            Rigidbody orbRb = orb.GetComponent<Rigidbody>();

            var entry = new TetheredOrb { OrbProp = orb, OrbRigidbody = orbRb };

            if (orbRb != null)
            {
                // Making the body kinematic with gravity off lets FixedUpdate set its position
                // directly without the physics engine pulling it back.
                entry.WasKinematicBeforeTether = orbRb.isKinematic;
                entry.WasGravityEnabledBeforeTether = orbRb.useGravity;
                orbRb.useGravity = false;
                orbRb.isKinematic = true;
            }

            // Each orb gets its own string object, which is destroyed along with the orb's entry.
            entry.StringLine = BuildStringLine();
            _tetheredOrbs.Add(entry);
            _tetheredPropPointers.Add(orb.Pointer);

            LightOrbMod.Logger.LogInfo($"[LightOrbMod] Auto-tethered buoy '{orb.gameObject.name}'. {_tetheredOrbs.Count} now tethered.");
        }

        private void ReleaseMostRecentOrb()
        {
            // Stops collecting before anything else, so even a press with nothing tethered stops
            // auto-collecting.
            _isCollecting = false;

            if (_tetheredOrbs.Count == 0)
            {
                LightOrbMod.Logger.LogInfo("[LightOrbMod] Release pressed but no orbs are tethered. Collecting stopped.");
                return;
            }

            // Removing the last entry keeps every other orb's index, and so its slot, unchanged.
            int lastIndex = _tetheredOrbs.Count - 1;
            TetheredOrb releasedEntry = _tetheredOrbs[lastIndex];
            _tetheredOrbs.RemoveAt(lastIndex);
            _tetheredPropPointers.Remove(releasedEntry.OrbProp.Pointer);

            if (releasedEntry.OrbRigidbody != null)
            {
                // Restores the flags saved at tether time, handing the body back to the physics
                // engine.
                releasedEntry.OrbRigidbody.isKinematic = releasedEntry.WasKinematicBeforeTether;
                releasedEntry.OrbRigidbody.useGravity = releasedEntry.WasGravityEnabledBeforeTether;
            }

            // The released orb gets its own dedicated line; destroying it here
            // doesn't touch any other orb's line at all.
            if (releasedEntry.StringLine != null)
            {
                Object.Destroy(releasedEntry.StringLine.sharedMaterial);
                Object.Destroy(releasedEntry.StringLine.gameObject);
            }

            LightOrbMod.Logger.LogInfo($"[LightOrbMod] Released orb '{releasedEntry.OrbProp?.gameObject.name}'. {_tetheredOrbs.Count} still tethered. Collecting stopped - press 8 to resume.");
        }

        private void UpdateTetherPositionsAndStrings()
        {
            // Falls back to the player root's transform when no anchor Transform is held.
            Transform anchor = _anchorTransform != null ? _anchorTransform : _targetedPlayerRb.transform;
            Vector3 playerForward = _targetedPlayerRb.transform.forward;

            // Base hover point: above the chosen anchor bone, then pushed back
            // opposite the player's facing so the bouquet reads as off-to-the-back.
            Vector3 bouquetCenter = anchor.position
                + Vector3.up * LightOrbMod.HoverHeightAboveAnchor.Value
                - playerForward * LightOrbMod.HoverBackwardOffset.Value;

            float baseRadius = LightOrbMod.OrbSpreadRadius.Value;
            float radiusGrowth = LightOrbMod.OrbSpreadRadiusGrowth.Value;
            float verticalStack = LightOrbMod.VerticalStackPerOrb.Value;
            // Frame-rate independent smoothing factor: with speed 8 and a 0.02 s step it is 1 -
            // e^-0.16, about 0.15 of the remaining gap per step.
            float lerp = 1f - Mathf.Exp(-LightOrbMod.FollowLerpSpeed.Value * Time.fixedDeltaTime);

            for (int i = 0; i < _tetheredOrbs.Count; i++)
            {
                TetheredOrb entry = _tetheredOrbs[i];
                Prop orbProp = entry.OrbProp;
                // RemoveAt(i--) below keeps the loop from skipping the entry that moves into index
                // i; any later orbs shift down one slot and glide to their new spots.
                if (orbProp == null || orbProp.gameObject == null)
                {
                    // The buoy was destroyed (a scene load): its entry and string go with it.
                    _tetheredOrbs.RemoveAt(i--);
                    _tetheredPropPointers.Remove(orbProp.Pointer);
                    if (entry.StringLine != null)
                    {
                        Object.Destroy(entry.StringLine.sharedMaterial);
                        Object.Destroy(entry.StringLine.gameObject);
                    }
                    continue;
                }

                // Slot example with the defaults: i = 0 sits at angle 0, radius 0.28, height 0; i
                // = 1 is at 2.4 rad with radius 0.31, about (-0.23, 0, 0.21) from the center, and
                // 0.12 m higher.
                float angle = i * GoldenAngleRadians;
                float radius = baseRadius + i * radiusGrowth;
                Vector3 offsetXZ = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * radius;
                float heightStack = i * verticalStack;

                Vector3 targetPos = bouquetCenter + offsetXZ + Vector3.up * heightStack;

                Transform orbTransform = orbProp.transform;
                // Moves only part of the way each step, so orbs trail behind quick player movement
                // instead of snapping.
                orbTransform.position = Vector3.Lerp(orbTransform.position, targetPos, lerp);

                if (entry.StringLine != null)
                {
                    // Every string starts at the shared bouquet center and ends at the orb's new
                    // position, so all strings meet at one point.
                    entry.StringLine.SetPosition(0, bouquetCenter);
                    entry.StringLine.SetPosition(1, orbTransform.position);
                }
            }
        }

        private LineRenderer BuildStringLine()
        {
            // Builds a two-point world-space line with the configured width; its material uses the
            // first shader that can be found.
            GameObject lineObj = new GameObject("LightOrbTetherString");
            // Each string outlives scene loads and is destroyed only when its orb is released or
            // destroyed.
            Object.DontDestroyOnLoad(lineObj);
            LineRenderer line = lineObj.AddComponent<LineRenderer>();
            // Two points: index 0 is the bouquet center and index 1 the orb, both set on each
            // physics step.
            line.positionCount = 2;
            line.startWidth = LightOrbMod.StringWidth.Value;
            line.endWidth = LightOrbMod.StringWidth.Value;
            // World space lets SetPosition take positions straight from the transforms, with no
            // conversion.
            line.useWorldSpace = true;

            // Try each known-working URP/HDRP unlit shader in order rather than
            // hardcoding one, since shader availability depends on the
            // project's render pipeline/build. If none resolve, skip the
            // custom material entirely so we never assign a null/invalid
            // shader.
            try
            {
                // The loop stops at the first name Shader.Find resolves, so the array's order is
                // the order of preference.
                Shader unlitShader = null;
                foreach (string candidateName in UnlitShaderCandidates)
                {
                    unlitShader = Shader.Find(candidateName);
                    if (unlitShader != null) break;
                }
                if (unlitShader != null)
                {
                    Material mat = new Material(unlitShader);
                    // Sets the color under both common property names, since which one exists
                    // depends on the shader that was found.
                    if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
                    if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
                    line.material = mat;
                }
                else
                {
                    LightOrbMod.Logger.LogWarning("[LightOrbMod] No working shader found for tether string - it will render invisible/default.");
                }
            }
            catch (System.Exception ex)
            {
                // An exception here is logged and the line is still returned, so tethering goes
                // ahead without a custom material.
                LightOrbMod.Logger.LogError($"[LightOrbMod] Failed to build tether string material: {ex}");
            }

            // The LineRenderer's own start/end color multiplies the rendered
            // output whichever shader resolved, so set it explicitly to white.
            line.startColor = Color.white;
            line.endColor = Color.white;
            return line;
        }

        private void ApplyFloatiness()
        {
            // Called after dead entries are removed, so the count reflects orbs still held.
            int activeOrbCount = _tetheredOrbs.Count;
            float upwardPush = activeOrbCount * LightOrbMod.BuoyancyForcePerOrb.Value;
            // Acceleration mode ignores mass: with the defaults, 8 orbs give 8 × 3.5 = 28 m/s²
            // upward on each physics step.
            _targetedPlayerRb.AddForce(Vector3.up * upwardPush, ForceMode.Acceleration);

            // Clamp the downward speed; each tethered orb takes TerminalDescentSpeedPerOrb off the
            // limit, down to 1 m/s at the orb cap.
            float minVerticalSpeed = -(1.0f + (LightOrbMod.MaxTetheredOrbs.Value - activeOrbCount) * LightOrbMod.TerminalDescentSpeedPerOrb.Value);
            Vector3 currentVel = _targetedPlayerRb.linearVelocity;
            // Only falling faster than the limit is changed; rising speed and horizontal velocity
            // are left as they are.
            if (currentVel.y < minVerticalSpeed)
            {
                currentVel.y = minVerticalSpeed;
                _targetedPlayerRb.linearVelocity = currentVel;
            }
        }
    }
}
