/*
 * A muzzle attachment that stores the twist-lock state and Z rotation (CatchRot) that
 * MGBarrelInterface drives. When fired while mounted but not locked, it counts shots and detaches
 * itself after ShotsUntilFallOff of them.
 */
using FistVR;
using UnityEngine; // Required for main classes

public class MGBarrel : MuzzleDevice
{
    [Header("MGBarrel Lock Settings")]
    public float CatchRot = 0;
    public AudioSource AudSourceLock;
    public AudioClip AudClipLock;
    public Vector3 LockedLocalPosition;
    public Vector3 LockedLocalEulerAngles;
    public bool IsLocked = false;
    public float LockAngle = 90f;
    public bool HasPlayedLockSound = false;

    [Header("Loose Barrel Settings")]
    public int ShotsUntilFallOff = 3;
    [HideInInspector] public int ShotsFiredWhileLoose = 0;

    protected void Awake()
    {
        base.Awake();
        // The mount type is forced to Muzzle after base setup, whatever was set in the inspector.
        Type = FVRFireArmAttachementMountType.Muzzle;
    }

    public override void AttachToMount(FVRFireArmAttachmentMount m, bool playSound)
    {
        base.AttachToMount(m, playSound);

        // Apply the current catch rotation on the Z axis on attachment
        transform.localEulerAngles = new Vector3(0, 0, CatchRot);
    }

    public override void OnShot(FVRFireArm f, FVRTailSoundClass tailClass)
    {
        if (!IsLocked && curMount != null)
        {
            // For example, with ShotsUntilFallOff at 3, the third loose shot detaches the barrel;
            // a value of 0 or below detaches on the first shot.
            ShotsFiredWhileLoose++;

            if (ShotsFiredWhileLoose >= ShotsUntilFallOff)
            {
                DetachFromMount();
            }
        }
        else
        {
            // A locked shot, or any shot while unmounted, resets the loose count.
            ShotsFiredWhileLoose = 0;
        }

        // The base handler runs after a possible detach.
        base.OnShot(f, tailClass);
    }
}
