// Stand-in for the FMOD low-level and Studio APIs (FMOD, FMOD.Studio): no sound is made; every call succeeds and volumes read back what was set.
using System;
using System.Collections.Generic;

namespace FMOD
{
    public enum RESULT
    {
        OK,
        /// <summary>
        /// Numbered 1 in this stub, while FMOD's own RESULT numbers many other error codes before
        /// this one, so numeric values differ from the real API.
        /// </summary>
        ERR_INVALID_HANDLE
    }

    public struct VECTOR
    {
        public float x;
        public float y;
        public float z;
    }

    public struct ATTRIBUTES_3D
    {
        public VECTOR position;
        public VECTOR forward;
        public VECTOR up;
    }

    /// <summary>The volumes set on instances, VCAs and buses, by handle.</summary>
    internal static class Mixer
    {
        private static readonly Dictionary<IntPtr, float> _volumes = new Dictionary<IntPtr, float>();
        private static readonly Dictionary<string, IntPtr> _handlesByPath = new Dictionary<string, IntPtr>();
        private static long _lastHandle;

        internal static IntPtr NewHandle()
        {
            return new IntPtr(++_lastHandle);
        }

        /// <summary>The same path always gives the same handle, as a loaded bank's VCA or bus would.</summary>
        internal static IntPtr HandleForPath(string path)
        {
            path ??= string.Empty;
            if (!_handlesByPath.TryGetValue(path, out var handle))
            {
                handle = NewHandle();
                _handlesByPath[path] = handle;
            }

            return handle;
        }

        internal static RESULT SetVolume(IntPtr handle, float volume)
        {
            if (handle == IntPtr.Zero)
            {
                return RESULT.ERR_INVALID_HANDLE;
            }

            _volumes[handle] = volume;
            return RESULT.OK;
        }

        internal static RESULT GetVolume(IntPtr handle, out float volume)
        {
            if (handle == IntPtr.Zero)
            {
                volume = 0f;
                return RESULT.ERR_INVALID_HANDLE;
            }

            if (!_volumes.TryGetValue(handle, out volume))
            {
                volume = 1f;
            }

            return RESULT.OK;
        }

        internal static void Release(IntPtr handle)
        {
            _volumes.Remove(handle);
        }
    }
}

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT,
        IMMEDIATE
    }

    public struct EventInstance
    {
        public IntPtr handle;

        internal EventInstance(IntPtr handle)
        {
            this.handle = handle;
        }

        public bool isValid()
        {
            return handle != IntPtr.Zero;
        }

        private RESULT Check()
        {
            return handle != IntPtr.Zero ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT start()
        {
            return Check();
        }

        public RESULT stop(STOP_MODE mode)
        {
            return Check();
        }

        public RESULT release()
        {
            Mixer.Release(handle);
            return Check();
        }

        /// <summary>
        /// Succeeds for any name and ignores the value here, where FMOD returns an error for a
        /// parameter the event lacks.
        /// </summary>
        public RESULT setParameterByName(string name, float value)
        {
            return Check();
        }

        public RESULT set3DAttributes(ATTRIBUTES_3D attributes)
        {
            return Check();
        }

        public RESULT setPaused(bool paused)
        {
            return Check();
        }

        public RESULT setTimelinePosition(int position)
        {
            return Check();
        }

        public RESULT setVolume(float volume)
        {
            return Mixer.SetVolume(handle, volume);
        }

        public RESULT getVolume(out float volume)
        {
            return Mixer.GetVolume(handle, out volume);
        }
    }

    public struct EventDescription
    {
        public IntPtr handle;

        internal EventDescription(IntPtr handle)
        {
            this.handle = handle;
        }

        public RESULT releaseAllInstances()
        {
            return handle != IntPtr.Zero ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    public struct VCA
    {
        public IntPtr handle;

        internal VCA(IntPtr handle)
        {
            this.handle = handle;
        }

        public RESULT setVolume(float volume)
        {
            return Mixer.SetVolume(handle, volume);
        }

        public RESULT getVolume(out float volume)
        {
            return Mixer.GetVolume(handle, out volume);
        }
    }

    public struct Bus
    {
        public IntPtr handle;

        internal Bus(IntPtr handle)
        {
            this.handle = handle;
        }

        public RESULT setVolume(float volume)
        {
            return Mixer.SetVolume(handle, volume);
        }
    }
}
