// Stands in for UnityEngine.AddressableAssets: an AssetReference names an address of the asset catalogue
// (UnityStubs.PlayerHost.SetAssetCatalog); loading it gives that asset through an operation handle.
using System;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityStubs;

namespace UnityEngine.AddressableAssets
{
    public class InvalidKeyException : Exception
    {
        public InvalidKeyException(object key, Type type)
            : base($"No Location found for Key={key}, Type={type}")
        {
            Key = key;
            Type = type;
        }

        public object Key { get; }

        public Type Type { get; }
    }

    [Serializable]
    public class AssetReference
    {
        [SerializeField] private string m_AssetGUID = "";

        public AssetReference()
        {
        }

        public AssetReference(string guid)
        {
            m_AssetGUID = guid ?? "";
        }

        public AsyncOperationHandle OperationHandle { get; internal set; }

        /// <summary>
        /// Any non-empty string counts as valid in this stub, whereas Addressables requires the key
        /// to parse as a GUID.
        /// </summary>
        public bool RuntimeKeyIsValid() => !string.IsNullOrEmpty(m_AssetGUID);

        // One load at a time, as in Unity: loading again before ReleaseAsset is an error.
        public AsyncOperationHandle<TObject> LoadAssetAsync<TObject>()
        {
            if (OperationHandle.IsValid())
            {
                Debug.LogError($"Attempting to load AssetReference that has already been loaded. Handle is exposed through getter OperationHandle");
                return new AsyncOperationHandle<TObject>(OperationHandle._operation);
            }
            AsyncOperationHandle<TObject> handle = Addressables.LoadAssetAsync<TObject>(m_AssetGUID);
            OperationHandle = handle;
            return handle;
        }

        public void ReleaseAsset()
        {
            if (!OperationHandle.IsValid())
            {
                Debug.LogWarning("Cannot release a null or unloaded asset.");
                return;
            }
            Addressables.Release(OperationHandle);
            OperationHandle = default;
        }

        public override string ToString() => m_AssetGUID;
    }

    public static class Addressables
    {
        public static AsyncOperationHandle<TObject> LoadAssetAsync<TObject>(object key)
        {
            var operation = ResourceOperation.Start(() =>
            {
                object asset = key is string address ? AssetCatalog.Load(address, typeof(TObject)) : null;
                if (asset == null)
                    throw new InvalidKeyException(key, typeof(TObject));
                return asset;
            });
            return new AsyncOperationHandle<TObject>(operation);
        }

        /// <summary>
        /// Only flags the shared operation, so every copy of the handle turns invalid but the asset
        /// stays cached; Addressables instead counts references and unloads the asset when the
        /// count reaches zero.
        /// </summary>
        public static void Release(AsyncOperationHandle handle)
        {
            if (handle._operation != null)
                handle._operation.Released = true;
        }
    }
}
