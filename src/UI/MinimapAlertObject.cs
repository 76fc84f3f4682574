/*
 * Minimap marker that plays its animation for _lifeTime seconds after Init and then stops the
 * animator and passes itself to the callback.
 */
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Events;

namespace UI
{
    public class MinimapAlertObject: MinimapObject
    {
        [SerializeField] private Animator _animator;
        [SerializeField] private float _lifeTime;
        private float _cooldown;
        private UnityAction<MinimapAlertObject> _callback;

        public void Init(float2 worldPos, float2 minimapPos, UnityAction<MinimapAlertObject> callback)
        {
            base.Init(worldPos, minimapPos, true);
            _cooldown = _lifeTime;
            _callback = callback;
            _animator.enabled = true;
        }

        private void Update()
        {
            // The check comes before the decrement, and the callback is invoked again every frame
            // after expiry until the object is disabled.
            if (_cooldown <= 0.0f)
            {
                _animator.enabled = false;
                _callback.Invoke(this);
            }

            _cooldown -= Time.deltaTime;
        }
    }
}
