// The asset catalogue behind the Addressables stand-in: a JSON file that maps an address to an asset.
namespace UnityStubs
{
    internal static class AssetCatalog
    {
        private static string s_path;

        public static void SetPath(string path) => s_path = path;
    }
}
