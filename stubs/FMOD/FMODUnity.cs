// Stand-in for the FMOD for Unity integration (FMODUnity): the runtime manager, event references, emitters and listener; no sound is made and every call succeeds.
using FMOD;
using FMOD.Studio;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace FMODUnity
{
    [System.Serializable]
    public struct EventReference
    {
        public string Path;
    }

    public static class RuntimeManager
    {
        private static bool _initialized;

        /// <summary>True once <see cref="OuterInit"/> has run; the stand-in's output makes no sound.</summary>
        public static bool IsInitialized => _initialized;

        public static bool IsInitializedCustom => _initialized;

        /// <summary>No event limit is kept per frame, so an event can always be created.</summary>
        public static bool CanCreateEventAtThisFrame => true;

        public static void OuterInit()
        {
            _initialized = true;
        }

        public static EventInstance CreateInstance(string path)
        {
            return new EventInstance(Mixer.NewHandle());
        }

        public static EventDescription GetEventDescription(string path)
        {
            return new EventDescription(Mixer.HandleForPath("event-description:" + path));
        }

        public static VCA GetVCA(string path)
        {
            return new VCA(Mixer.HandleForPath(path));
        }

        public static Bus GetBus(string path)
        {
            return new Bus(Mixer.HandleForPath(path));
        }

        public static EventReference PathToEventReference(string path)
        {
            return new EventReference { Path = path };
        }

        public static void PlayOneShot(EventReference eventReference, Vector3 position)
        {
        }

        /// <summary>Loads the bank's asset through Addressables; the bank's sounds are not loaded.</summary>
        public static AsyncOperationHandle<TextAsset> LoadBankAsync(AssetReference assetReference, bool loadSamples)
        {
            return assetReference.LoadAssetAsync<TextAsset>();
        }
    }

    public static class RuntimeUtils
    {
        public static ATTRIBUTES_3D To3DAttributes(Vector3 pos)
        {
            return new ATTRIBUTES_3D
            {
                position = new VECTOR { x = pos.x, y = pos.y, z = pos.z },
                forward = new VECTOR { z = 1f },
                up = new VECTOR { y = 1f }
            };
        }
    }

    /// <summary>Plays one event at its GameObject; holds its event instance while playing.</summary>
    public class StudioEventEmitter : MonoBehaviour
    {
        public EventReference EventReference;
        public bool AllowFadeout = true;
        public bool Preload;

        private EventInstance _instance;

        public EventInstance EventInstance => _instance;

        /// <summary>The path of the event the emitter plays.</summary>
        public string Event => EventReference.Path;

        /// <summary>Starts the event, creating its instance first if there is none or a reload is asked for.</summary>
        public void Play(bool forceReload = false)
        {
            if (string.IsNullOrEmpty(EventReference.Path))
            {
                return;
            }

            if (forceReload && _instance.isValid())
            {
                _instance.stop(STOP_MODE.IMMEDIATE);
                _instance.release();
                _instance = default;
            }

            if (!_instance.isValid())
            {
                _instance = RuntimeManager.CreateInstance(EventReference.Path);
            }

            _instance.start();
        }

        public void Stop()
        {
            if (!_instance.isValid())
            {
                return;
            }

            _instance.stop(AllowFadeout ? STOP_MODE.ALLOWFADEOUT : STOP_MODE.IMMEDIATE);
            _instance.release();
            _instance = default;
        }

        public void SetParameter(string name, float value)
        {
            if (_instance.isValid())
            {
                _instance.setParameterByName(name, value);
            }
        }
    }

    public class StudioListener : MonoBehaviour
    {
    }
}
