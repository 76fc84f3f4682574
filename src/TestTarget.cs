/*
 * Converts a GameObject into a target entity with a speed, a starting waypoint index of zero and a
 * buffer of positions built from the xz of each waypoint. Each waypoint GameObject is destroyed
 * once it has been recorded.
 */
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;
using Utility;

public class TestTarget : MonoBehaviour, IConvertGameObjectToEntity
{
    public float targetSpeed;
    public GameObject[] waypoints;

    public void Convert(Entity entity, EntityManager dstManager, GameObjectConversionSystem conversionSystem)
    {
        dstManager.AddComponentData(entity, new TestTargetData
        {
            targetSpeed = targetSpeed,
            targetIndex = 0
        });

        var buffer = dstManager.AddBuffer<TestWaypoints>(entity);
        for (int i = 0; i < waypoints.Length; i++)
        {
            buffer.Add(new TestWaypoints
            {
                position = ((float3)waypoints[i].transform.position).xz.ToF3()
            });
            Destroy(waypoints[i]);
        }
    }
}
