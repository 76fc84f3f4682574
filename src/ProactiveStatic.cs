/*
 * Exposes one scene instance's peek height, spread range and marker position through static
 * properties. The last instance to run Awake is the one read, and Ready tells callers whether one
 * is set.
 */
using Unity.Mathematics;
using UnityEngine;

public class ProactiveStatic : MonoBehaviour
{
    [SerializeField][Range(0, 50)] float peekY;
    [SerializeField] float2 peekSpreadRange;
    [SerializeField] Transform pos;
    public static float PeekY => _instance.peekY; 
    public static float2 PeekSpreadRange => _instance.peekSpreadRange;
    public static float3 Pos => _instance.pos.position;

    static ProactiveStatic _instance;
    public static bool Ready => _instance != null;

    private void Awake()
    {
        _instance = this;
    }
    private void OnDestroy()
    {
        // Clears only when this is the registered instance, so destroying an older copy keeps a
        // newer one.
        if (_instance == this)
            _instance = null;
    }
}
