/*
 * Exposes inspector-set test values through static properties, so other code can read them without
 * holding a reference to the component. Start stores the instance in a static field, and Ready
 * turns true from then on. Most getters fall back to zero, false or None while no instance exists.
 * Text_start_2, Text_end_2 and EntityRef have no such fallback. Start also copies the static MESH
 * into m, takes the default world's EntityManager and shows the time scale, which
 * ChangeTimeScaleVisual refreshes on demand.
 */
using Attributes;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility.EnumsStorage;

public class TEST_UI : MonoBehaviour
{
    public float text_x;
    public float text_y;
    public float text_z;
    public bool text_bool;
    public bool disableCache;
    [BetterEnum(typeof(GlobalMapCellFlags))]
    public GlobalMapCellFlags flags;
    public Transform text_start;
    public Transform text_end;
    public Transform text_start_2;
    public Transform text_end_2;
    public int2 entity_ref;
    private EntityManager _em;
    public static Mesh MESH;
    private static TEST_UI _inst;

    public static bool Ready
    {
        get { return _inst != null; }
    }

    public static void ChangeTimeScaleVisual()
    {
        if (_inst != null && _inst.timeScaleText != null)
        {
            // The text reads "x" followed by the scale, for example "x2" for a time scale of 2.
            _inst.timeScaleText.text = "x" + Time.timeScale.ToString();
        }
    }

    public static float Text_x
    {
        get { return _inst == null ? 0 : _inst.text_x; }
    }


    public static float Text_y
    {
        get { return _inst == null ? 0 : _inst.text_y; }
    }

    public static float Text_z
    {
        get { return _inst == null ? 0 : _inst.text_z; }
    }


    public static bool Text_bool
    {
        get { return _inst == null ? false : _inst.text_bool; }
    }


    public static bool DisableCache
    {
        get { return _inst == null ? false : _inst.disableCache; }
    }


    public static float3 Text_start
    {
        // The null check covers only the instance; the Transform fields must also be assigned.
        get { return _inst == null ? float3.zero : (float3)_inst.text_start.position; }
    }


    public static float3 Text_end
    {
        get { return _inst == null ? float3.zero : (float3)_inst.text_end.position; }
    }
    public static float3 Text_start_2
    {
        get { return _inst.text_start_2.position; }
    }


    public static float3 Text_end_2
    {
        get { return _inst.text_end_2.position; }
    }


    public static int2 EntityRef
    {
        get { return _inst.entity_ref; }
    }
    public static GlobalMapCellFlags Flags
    {
        get { return _inst == null ? GlobalMapCellFlags.None : _inst.flags; }
    }
    public Text timeScaleText;
    public Mesh m;
    void Start()
    {
        m = MESH;
        // The static getters read whichever instance ran Start last.
        _inst = this;
        _em = World.DefaultGameObjectInjectionWorld.EntityManager;
        if (timeScaleText != null)
        {
            timeScaleText.text = "x" + Time.timeScale.ToString();
        }
    }

    void Update()
    {
    }
}
