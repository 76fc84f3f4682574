/*
 * Resets world rotation to identity every LateUpdate, cancelling parent rotation.
 */
using UnityEngine;

namespace UI
{
    public class ConstantGlobalRotationElement : MonoBehaviour
    {
        private void LateUpdate() 
        {
            transform.rotation = Quaternion.identity;
        }
    }
}
