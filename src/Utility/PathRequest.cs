/*
 * Holds one path request: the from and to points, the requesting agent entity and the frame it was
 * made on. All four fields must match for two requests to be equal. The same agent asking for the
 * same path on another frame is therefore a separate request.
 */
using System;
using Unity.Entities;
using Unity.Mathematics;

namespace Utility
{
    [System.Serializable]
    public struct PathRequest : IEquatable<PathRequest>
    {
        public float2 from;
        public float2 to;
        public Entity agent;

        public int requestFrame;
        
        public bool Equals(PathRequest other)
        {
            return from.Equals(other.from) && to.Equals(other.to) && agent.Equals(other.agent) && requestFrame.Equals(other.requestFrame);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Each field's hash is folded in with multiply-by-397-then-xor, with wrap-around
                // allowed.
                var hashCode = from.GetHashCode();
                hashCode = (hashCode * 397) ^ to.GetHashCode();
                hashCode = (hashCode * 397) ^ agent.GetHashCode();
                hashCode = (hashCode * 397) ^ requestFrame.GetHashCode();
                return hashCode;
            }
        }
    }
}
