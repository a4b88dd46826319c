/*
 * Adds a trigger collider to a firearm's root object that copies the shape of a reference collider
 * on a mounted part, so the firearm can be grabbed at the part's location. Assigning a firearm to
 * FireArm does the setup. It disables the reference collider, and optionally the root's own
 * colliders. It then adds a scaled copy as a trigger and appends it to the firearm's m_colliders
 * array through reflection. Assigning null afterwards removes it from that array, destroys it and
 * re-enables what was disabled. In between, Update moves the added collider's center to follow the
 * reference collider each frame and turns off EndInteractionIfDistant while the firearm is held,
 * restoring the saved value on release and on detach.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using FistVR;
using ModularWorkshop;

/// <summary>
/// A custom part add-on that adds a secondary trigger collider to the firearm's root object.
/// The collider is sized from a reference collider on the part and follows its position,
/// so the firearm can be grabbed there while the part is mounted.
/// </summary>
public class RootGrabPointAddon : MonoBehaviour, IPartFireArmRequirement
{
    /// <summary>
    /// The referenced collider must be a BoxCollider, SphereCollider or CapsuleCollider; for any
    /// other type no copy is made, _addedCollider stays null and Update returns at once.
    /// </summary>
    [Header("Root Grab Point Setup")]
    [Tooltip("The GameObject on your stock prefab that contains the reference trigger collider.")]
    public GameObject ColliderReference;

    [Header("Debugging")]
    [Tooltip("Enable this to print comprehensive logs to the BepInEx / Unity console.")]
    public bool EnableDebug = false;

    /// <summary>
    /// Read both at attach and at detach, so the colliders re-enabled on detach match those
    /// disabled on attach only if this is unchanged in between.
    /// </summary>
    [Tooltip("If checked, the original trigger colliders on the firearm's root object will be disabled while this stock is mounted.")]
    public bool ReplaceExistingCollider = false;

    private FVRFireArm _firearm;
    /// <summary>
    /// Root colliders found at attach, captured before the new collider is added, so the new one is
    /// never among those disabled or re-enabled here.
    /// </summary>
    private Collider[] _origColliders;
    /// <summary>
    /// The collider added to the root; Update does nothing while it is null.
    /// </summary>
    private Collider _addedCollider;
    /// <summary>
    /// Held state seen by the previous Update, used to act only on grab and release transitions.
    /// </summary>
    private bool _wasHeldLastFrame = false;
    /// <summary>
    /// EndInteractionIfDistant as it was before this addon forced it off; written back on release
    /// and on detach.
    /// </summary>
    private bool _origEndInteractionIfDistant = true;

    /// <summary>
    /// Disables the reference collider at once so it does not act on its own on the part; only a
    /// missing reference or a missing collider is reported, nothing else is set up here.
    /// </summary>
    public void Awake()
    {
        if (EnableDebug) Debug.Log("[RootGrabPointDebug] Awake() started on RootGrabPointAddon.");
        
        if (ColliderReference != null)
        {
            Collider refCol = ColliderReference.GetComponent<Collider>();
            if (refCol == null)
            {
                ModularWorkshop.ModularWorkshopManager.LogWarning(this, "ColliderReference " + ColliderReference.name + " does not contain a collider! Setup may fail.");
            }
            else
            {
                refCol.enabled = false;
            }
        }
        else
        {
            ModularWorkshop.ModularWorkshopManager.LogError(this, "ColliderReference is empty! RootGrabPointAddon will not function.");
        }
    }

    /// <summary>
    /// A non-null value installs the grab point on that firearm; null tears it down only if a
    /// firearm was set, and otherwise does nothing.
    /// </summary>
    public FVRFireArm FireArm
    {
        get
        {
            return _firearm;
        }
        set
        {
            if (value != null)
            {
                _firearm = value;

                if (EnableDebug)
                    Debug.Log("[RootGrabPointDebug] OnAttach triggered. FireArm set to: " + _firearm.gameObject.name);

                // Seeded as not held, so a gun already in hand when the part is fitted counts as
                // just grabbed.
                _wasHeldLastFrame = false;
                // Captured before anything changes, so detach can restore it even if the firearm
                // is never grabbed.
                _origEndInteractionIfDistant = _firearm.EndInteractionIfDistant;

                if (ColliderReference == null)
                {
                    ModularWorkshop.ModularWorkshopManager.LogError(this, "ColliderReference is null! RootGrabPointAddon cannot run.");
                    return;
                }

                Collider refCol = ColliderReference.GetComponent<Collider>();
                if (refCol == null)
                {
                    ModularWorkshop.ModularWorkshopManager.LogError(this, "ColliderReference does not contain a collider! RootGrabPointAddon cannot run.");
                    return;
                }

                // Store any existing colliders on the root firearm object
                _origColliders = _firearm.GetComponents<Collider>();
                if (EnableDebug)
                    Debug.Log("[RootGrabPointDebug] Scanned root object for colliders. Found: " + (_origColliders == null ? 0 : _origColliders.Length));

                // If enabled, disable the primary grip colliders on the firearm's root object
                if (ReplaceExistingCollider && _origColliders != null)
                {
                    if (EnableDebug) Debug.Log("[RootGrabPointDebug] ReplaceExistingCollider is true. Disabling all root receiver colliders.");
                    for (int i = 0; i < _origColliders.Length; i++)
                    {
                        if (_origColliders[i] != null)
                        {
                            _origColliders[i].enabled = false;
                        }
                    }
                }

                // Disabled here as well as in Awake because detach re-enables it, so a later
                // attach must turn it off again.
                refCol.enabled = false;

                // Add the new collider component directly to the root firearm GameObject
                if (EnableDebug)
                    Debug.Log("[RootGrabPointDebug] Adding new collider component directly to root firearm: " + _firearm.gameObject.name);

                // Only the shape copies the reference's scale; the center is left for Update to
                // set, so the new collider sits at the root's origin until the first Update. A box
                // of size (0.1, 0.2, 0.3) with lossy scale (2, 1, 1) becomes (0.2, 0.2, 0.3).
                if (refCol is BoxCollider refBox)
                {
                    BoxCollider addedBox = _firearm.gameObject.AddComponent<BoxCollider>();
                    addedBox.size = Vector3.Scale(refBox.size, refBox.transform.lossyScale);
                    _addedCollider = addedBox;
                }
                else if (refCol is SphereCollider refSphere)
                {
                    SphereCollider addedSphere = _firearm.gameObject.AddComponent<SphereCollider>();
                    // A sphere stays round, so its radius takes the largest axis of the lossy
                    // scale: radius 0.05 with scale (1, 2, 3) gives 0.15.
                    addedSphere.radius = refSphere.radius * Mathf.Max(refSphere.transform.lossyScale.x, refSphere.transform.lossyScale.y, refSphere.transform.lossyScale.z);
                    _addedCollider = addedSphere;
                }
                else if (refCol is CapsuleCollider refCapsule)
                {
                    CapsuleCollider addedCapsule = _firearm.gameObject.AddComponent<CapsuleCollider>();
                    // Height uses the scale along the capsule's direction and radius the larger of
                    // the other two. For example, along y, radius 0.04 with scale (2, 1, 3) gives
                    // 0.12, and height 0.3 with y scale 2 gives 0.6.
                    Vector3 scale = refCapsule.transform.lossyScale;
                    addedCapsule.radius = refCapsule.radius * Mathf.Max(scale[(refCapsule.direction + 1) % 3], scale[(refCapsule.direction + 2) % 3]);
                    addedCapsule.height = refCapsule.height * scale[refCapsule.direction];
                    addedCapsule.direction = refCapsule.direction;
                    _addedCollider = addedCapsule;
                }

                if (_addedCollider != null)
                {
                    // As a trigger it takes no part in physical collisions, so it only marks a
                    // grab area.
                    _addedCollider.isTrigger = true;

                    if (EnableDebug)
                        Debug.Log("[RootGrabPointDebug] Successfully configured root trigger collider component.");

                    // Use Reflection to safely append the new collider to FVRInteractiveObject.m_colliders
                    FieldInfo colFieldInfo = typeof(FVRInteractiveObject).GetField("m_colliders", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    // If the field is not found, the collider still exists on the root but is not
                    // placed in the array.
                    if (colFieldInfo != null)
                    {
                        Collider[] currentColliders = (Collider[])colFieldInfo.GetValue(_firearm);
                        if (currentColliders != null)
                        {
                            if (EnableDebug)
                                Debug.Log("[RootGrabPointDebug] Located m_colliders array via Reflection. Original size: " + currentColliders.Length);

                            bool exists = false;
                            // Compares by reference so the array never holds the same collider
                            // twice when it is already listed.
                            for (int i = 0; i < currentColliders.Length; i++)
                            {
                                if (currentColliders[i] == _addedCollider)
                                {
                                    exists = true;
                                    break;
                                }
                            }

                            if (!exists)
                            {
                                // Arrays cannot grow, so a copy one longer replaces the stored
                                // array: length 3 becomes 4 with the new collider last.
                                Collider[] expanded = new Collider[currentColliders.Length + 1];
                                Array.Copy(currentColliders, expanded, currentColliders.Length);
                                expanded[expanded.Length - 1] = _addedCollider;
                                colFieldInfo.SetValue(_firearm, expanded);

                                if (EnableDebug)
                                    Debug.Log("[RootGrabPointDebug] m_colliders updated. New size: " + expanded.Length);
                            }
                        }
                        else
                        {
                            // A null array is replaced by one holding only the added collider.
                            colFieldInfo.SetValue(_firearm, new Collider[] { _addedCollider });
                        }
                    }
                }
            }
            else if (value == null && _firearm != null)
            {
                if (EnableDebug)
                    Debug.Log("[RootGrabPointDebug] OnDetach triggered. Cleaning up grab point addon.");

                // 1. Destroy the dynamically added collider
                if (_addedCollider != null)
                {
                    // The array is rebuilt without the added collider before that collider is
                    // destroyed, so no destroyed entry stays listed; any null entries are dropped
                    // at the same time.
                    FieldInfo colFieldInfo = typeof(FVRInteractiveObject).GetField("m_colliders", BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance);
                    if (colFieldInfo != null)
                    {
                        Collider[] currentColliders = (Collider[])colFieldInfo.GetValue(_firearm);
                        if (currentColliders != null)
                        {
                            List<Collider> list = new List<Collider>();
                            for (int i = 0; i < currentColliders.Length; i++)
                            {
                                if (currentColliders[i] != _addedCollider && currentColliders[i] != null)
                                {
                                    list.Add(currentColliders[i]);
                                }
                            }
                            colFieldInfo.SetValue(_firearm, list.ToArray());
                        }
                    }

                    // DestroyImmediate removes the component right away instead of at the end of
                    // the frame as Destroy would.
                    UnityEngine.Object.DestroyImmediate(_addedCollider);

                    if (EnableDebug)
                        Debug.Log("[RootGrabPointDebug] Destroyed root trigger collider component instantly.");
                }

                // 2. Restore original colliders on the firearm's root object
                if (ReplaceExistingCollider && _origColliders != null)
                {
                    for (int i = 0; i < _origColliders.Length; i++)
                    {
                        if (_origColliders[i] != null)
                        {
                            _origColliders[i].enabled = true;
                        }
                    }
                }

                // 3. Re-enable the original reference collider on the provider stock
                if (ColliderReference != null)
                {
                    Collider refCol = ColliderReference.GetComponent<Collider>();
                    if (refCol != null)
                    {
                        refCol.enabled = true;
                    }
                }

                // 4. Restore hand tracking settings
                _firearm.EndInteractionIfDistant = _origEndInteractionIfDistant;

                // Clearing the firearm stops Update and makes a second null assignment do nothing.
                _firearm = null;
                _origColliders = null;
                _wasHeldLastFrame = false;

                if (EnableDebug)
                    Debug.Log("[RootGrabPointDebug] Cleanup complete.");
            }
        }
    }

    private void Update()
    {
        // Nothing runs until a firearm, an added collider and a reference object all exist.
        if (_firearm == null || _addedCollider == null || ColliderReference == null) return;

        Collider refCol = ColliderReference.GetComponent<Collider>();
        if (refCol == null) return;

        // --- 1. Distance drop prevention hook ---
        bool isHeld = _firearm.IsHeld;
        // Acting only on changes means the value saved on grab is the one in force just before it,
        // never the false written here.
        if (isHeld != _wasHeldLastFrame)
        {
            if (isHeld)
            {
                _origEndInteractionIfDistant = _firearm.EndInteractionIfDistant;
                // Keeps the firearm from being released when the hand is far from it, as the grab
                // may happen at the part rather than at the firearm's own colliders.
                _firearm.EndInteractionIfDistant = false;
                if (EnableDebug)
                {
                    string handName = _firearm.m_hand != null ? _firearm.m_hand.gameObject.name : "Unknown Hand";
                    Debug.Log(string.Format("[RootGrabPointDebug] GRAB EVENT DETECTED: Weapon successfully held by {0}", handName));
                }
            }
            else
            {
                _firearm.EndInteractionIfDistant = _origEndInteractionIfDistant;
                if (EnableDebug)
                {
                    Debug.Log("[RootGrabPointDebug] RELEASE EVENT DETECTED: Weapon released.");
                }
            }
            _wasHeldLastFrame = isHeld;
        }

        // --- 2. Track the reference collider's world center ---
        Vector3 worldCenter = Vector3.zero;
        // World-space center of the reference collider; it stays at the world origin for a
        // collider type not handled here.
        if (refCol is BoxCollider refBox)
        {
            worldCenter = refCol.transform.TransformPoint(refBox.center);
        }
        else if (refCol is SphereCollider refSphere)
        {
            worldCenter = refCol.transform.TransformPoint(refSphere.center);
        }
        else if (refCol is CapsuleCollider refCapsule)
        {
            worldCenter = refCol.transform.TransformPoint(refCapsule.center);
        }

        // Convert world center offset into root receiver local space and update added collider
        Vector3 localPos = _firearm.transform.InverseTransformPoint(worldCenter);
        if (_addedCollider is BoxCollider addedBox)
        {
            addedBox.center = localPos;
        }
        else if (_addedCollider is SphereCollider addedSphere)
        {
            addedSphere.center = localPos;
        }
        else if (_addedCollider is CapsuleCollider addedCapsule)
        {
            addedCapsule.center = localPos;
        }
    }
}
