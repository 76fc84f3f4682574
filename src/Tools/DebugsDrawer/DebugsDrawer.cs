/*
 * Declares an empty MonoBehaviour marked ExcludeFromDocs.
 */
using Attributes;
using UnityEngine;

namespace Tools.DebugsDrawer
{
    [ExcludeFromDocs]
    public class DebugsDrawer : MonoBehaviour
    {
    }
}
