// Test support for play in a match started through the program's own path (NewGame.Start): a catalogue asset filled in
// as the game loads it (what the catalogue leaves at its defaults), and a match's singletons.
using System;
using Unity.Entities;
using UnityEngine.AddressableAssets;

namespace Tests
{
    public static class Play
    {
        // Fills in the catalogue's asset at address when it loads: called before NewGame.Start, the load runs first in
        // the first frame, so the boot's own loads of it get the object filled in.
        public static void Fill<T>(string address, Action<T> fill) where T : UnityEngine.Object =>
            Addressables.LoadAssetAsync<T>(address).Completed += handle => fill(handle.Result);

        public static T Singleton<T>(this EntityManager em) where T : struct, IComponentData =>
            em.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingleton<T>();

        public static Entity SingletonEntity<T>(this EntityManager em) =>
            em.CreateEntityQuery(ComponentType.ReadOnly<T>()).GetSingletonEntity();
    }
}
