/*
 * Two link flags; Any is true when either is set.
 */
using System;

namespace Utility
{
    [Serializable]
    public struct InputWorkLinkPerType
    {
        public bool WorkLink;
        public bool SelfLink;

        public bool Any => WorkLink || SelfLink;
    }
}
