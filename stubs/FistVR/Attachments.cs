// Stand-in for the game's attachments: mounts, attachments and their interfaces (attach and detach
// calls), melee and muzzle attachments, the laser light, the scope and reflex sight controllers and
// the underbarrel launcher classes. Plain: fields, and the least behaviour the project's code needs.
using UnityEngine;

namespace FistVR
{
    public enum FVRFireArmAttachementMountType
    {
        Rail,
        Muzzle,
        Stock,
        Bespoke
    }

    public class FVRFireArmAttachmentMount : MonoBehaviour
    {
        public FVRPhysicalObject Parent;
        public FVRPhysicalObject MyObject;
        public Transform Point_Front;
        public Transform Point_Rear;

        /// <summary>Follows mounts up through the attachments they sit on.</summary>
        public FVRFireArmAttachmentMount GetRootMount()
        {
            FVRFireArmAttachment onAttachment = MyObject as FVRFireArmAttachment;
            if (onAttachment != null && onAttachment.curMount != null) return onAttachment.curMount.GetRootMount();
            return this;
        }
    }

    public class FVRFireArmAttachment : FVRPhysicalObject
    {
        public FVRFireArmAttachmentMount curMount;
        public FVRFireArmAttachmentInterface AttachmentInterface;
        public FVRFireArmAttachementMountType Type;

        /// <summary>Seats the attachment on the mount, then tells its interface.</summary>
        public virtual void AttachToMount(FVRFireArmAttachmentMount m, bool playSound)
        {
            curMount = m;
            transform.SetParent(m.transform);
            transform.localPosition = Vector3.zero;
            transform.localRotation = Quaternion.identity;
            if (AttachmentInterface != null) AttachmentInterface.OnAttach();
        }

        /// <summary>Tells the interface first, while curMount is still set, then frees the attachment.</summary>
        public void DetachFromMount()
        {
            if (curMount == null) return;
            if (AttachmentInterface != null) AttachmentInterface.OnDetach();
            curMount = null;
            transform.SetParent(null);
        }
    }

    public class FVRFireArmAttachmentInterface : FVRInteractiveObject
    {
        public FVRFireArmAttachment Attachment;

        public virtual void OnAttach()
        {
        }

        public virtual void OnDetach()
        {
        }
    }

    public class AttachableMeleeWeapon : FVRFireArmAttachment
    {
    }

    public class MuzzleDevice : FVRFireArmAttachment
    {
        public virtual void OnShot(FVRFireArm firearm, FVRTailSoundClass tailClass)
        {
        }
    }

    public class MuzzleDeviceInterface : FVRFireArmAttachmentInterface
    {
    }

    public class LaserLightAttachment : FVRFireArmAttachment
    {
        public int SettingsIndex;
        public bool isUIActive = true;
        public Transform UI;
        /// <summary>The settings index last applied by UpdateParams.</summary>
        public int AppliedSettingsIndex = -1;

        public void UpdateParams() { AppliedSettingsIndex = SettingsIndex; }
    }

    public class PIPScopeController : MonoBehaviour
    {
        public FVRFireArmAttachment Attachment;
        public FVRFireArm OverrideFireArm;
        public int ReticleColorIndex;
        /// <summary>The reticle colour last applied by UpdateScopeParams.</summary>
        public int AppliedReticleColorIndex = -1;

        public void UpdateScopeParams() { AppliedReticleColorIndex = ReticleColorIndex; }
    }

    public class ReflexSightController : MonoBehaviour
    {
        public FVRFireArmAttachment Attachment;
        public FVRFireArm OverrideFireArm;
        public int ReticleColorIndex;
        public int ReticleIlluminationIndex;
        /// <summary>How many times Zero re-applied the reticle.</summary>
        public int ZeroCount;

        public void Zero() { ZeroCount++; }
    }

    public class AttachableFirearm : MonoBehaviour
    {
        public AttachableFirearmPhysicalObject Attachment;
        public AttachableFirearmInterface Interface;
        public Transform MuzzlePos;
        public Transform RecoilingPoseHolder;
        public FVRFireArm OverrideFA;
    }

    public class AttachableFirearmPhysicalObject : FVRFireArmAttachment
    {
    }

    public class AttachableFirearmInterface : FVRFireArmAttachmentInterface
    {
        public AttachableFirearm FA;
        public FVRFireArm OverrideFirearm;
    }
}
