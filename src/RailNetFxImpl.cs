/*
 * Spawns a railgun beam or explosion effect crate by barcode through Fusion's network asset
 * spawner. It then hands the spawned GameObject and its entity id to the caller's callback.
 */
using System;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.RPC;
using MelonLoader;
using UnityEngine;

namespace Dalvanix
{
    // Network spawn for the railgun beam/explosion FX. Everything Fusion is isolated here in one
    // small class, so nothing Fusion is touched unless this class is called.
    internal static class RailNetFxImpl
    {
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static void Spawn(string barcode, Vector3 pos, Quaternion rot, Action<GameObject, ushort> onSpawned)
        {
            // The Spawnable has no pool policy, and it is registered with the local AssetSpawner
            // before the network request is made.
            var spawnable = new Spawnable
            {
                crateRef = new SpawnableCrateReference(barcode),
                policyData = null
            };
            AssetSpawner.Register(spawnable);
            NetworkAssetSpawner.Spawn(new NetworkAssetSpawner.SpawnRequestInfo
            {
                Spawnable = spawnable,
                Position = pos,
                Rotation = rot,
                SpawnEffect = false,
                SpawnCallback = cb =>
                {
                    try
                    {
                        // The id is 0 when the callback carries no entity. Nothing is cached here,
                        // and a throwing handler is logged rather than rethrown.
                        ushort id = cb.Entity != null ? cb.Entity.ID : (ushort)0;
                        onSpawned?.Invoke(cb.Spawned, id);
                    }
                    catch (Exception e) { Melon<DalvanixMod>.Logger.Error("railgun net fx callback: " + e); }
                }
            });
        }
    }
}
