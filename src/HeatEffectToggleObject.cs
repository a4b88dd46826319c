/*
 * Adds a one-time spawn to the base heating effect. The first frame that Heat reaches
 * ToggleHeatThreshold, PrefabToSpawn is instantiated at SpawnPoint, or at this object's own pose
 * if SpawnPoint is unset. hasSpawned is set even when no prefab is assigned, so it never retries.
 */
using FistVR;
using UnityEngine;
using OpenScripts2;

public class HeatEffectToggleObject : FirearmHeatingEffect
{
    [Header("Explosion Spawn")]
    public GameObject PrefabToSpawn;
    public Transform SpawnPoint;

    public float ToggleHeatThreshold = 0.95f;

    private bool hasSpawned = false;

    public new void Update()
    {
        base.Update();

        if (!hasSpawned && Heat >= ToggleHeatThreshold)
        {
            if (PrefabToSpawn != null)
            {
                if (SpawnPoint != null)
                    Instantiate(PrefabToSpawn, SpawnPoint.position, SpawnPoint.rotation);
                else
                    Instantiate(PrefabToSpawn, transform.position, transform.rotation);
            }

            hasSpawned = true;
        }
    }
}
