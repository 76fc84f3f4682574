// Stand-in for Unity.Entities.ConvertToEntity: a GameObject that carries it is converted into the default world at its next update, then destroyed.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Unity.Entities
{
    [DisallowMultipleComponent]
    public class ConvertToEntity : MonoBehaviour
    {
        public enum Mode
        {
            ConvertAndDestroy
        }

        public Mode ConversionMode;

        private void Awake()
        {
            var world = World.DefaultGameObjectInjectionWorld;
            if (world == null)
            {
                Debug.LogWarning($"ConvertToEntity on {name} found no default world to convert into");
                return;
            }

            world.GetOrCreateSystem<ConvertToEntitySystem>().AddToBeConverted(this);
        }
    }

    /// <summary>Converts the GameObjects whose ConvertToEntity woke since its last update (one conversion for all), then destroys them.</summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    internal class ConvertToEntitySystem : SystemBase
    {
        private readonly List<ConvertToEntity> _pending = new List<ConvertToEntity>();

        public void AddToBeConverted(ConvertToEntity convertToEntity) => _pending.Add(convertToEntity);

        protected override void OnUpdate()
        {
            if (_pending.Count == 0)
                return;
            var pending = _pending.Where(c => c != null).ToList();
            _pending.Clear();
            // A ConvertToEntity under another one is converted with its ancestor's hierarchy.
            var roots = pending.Where(c => c.transform.parent == null || c.transform.parent.GetComponentInParent<ConvertToEntity>(true) == null)
                .Select(c => c.gameObject).ToList();
            GameObjectConversion.Convert(roots, World);
            foreach (var convertToEntity in pending)
                Object.Destroy(convertToEntity.gameObject);
        }
    }
}
