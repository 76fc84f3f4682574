/*
 * Draws editor gizmos for two visual checks over a uniform grid that is rebuilt on every call from
 * Size and UnitPerUnit. The first check rasterizes the quad formed by four transforms' XZ
 * positions and colors each grid cell by the result of the iterator's per-cell test. The second
 * builds a truncated box around Obstacle and projects its eight corners and a ray point through a
 * camera-based world-to-screen helper. It then plots those screen coordinates flat on the XZ plane
 * beside the world-space box. Each check runs only when its toggle is on and its references are
 * assigned.
 */
using UnityEngine;
using Unity.Mathematics;
using System.Collections.Generic;
using Utility;
using Utility.Uniform;

public class RaycastTest : MonoBehaviour
{
    /// <summary>
    /// Both values feed UniformSpace.Create on every gizmo pass, and zero in either one skips all
    /// drawing.
    /// </summary>
    [Header("Uniform map")]
    public int Size;
    public int UnitPerUnit;


    [Space]
    [Header("Polygon Raster")]
    public Transform PolyA;
    public Transform PolyB;
    public Transform PolyC;
    public Transform PolyD;
    public bool ShowPolyRasterIterator;
    public bool ShowPolyRasterIteratorJob;


    [Space]
    [Header("Obstacle ray cast")]
    public Transform Obstacle;
    public Transform RayPosition;
    public Transform CameraLookAt;
    public Camera Camera;

    /// <summary>
    /// These are offsets from Obstacle's position to the box corners. The bottom face spans twice
    /// ObstacleWidth by twice ObstacleLength, and the top face, raised by ObstacleHeight, spans
    /// twice the two Top values.
    /// </summary>
    public float ObstacleWidth;
    public float ObstacleLength;
    public float ObstacleHeight;
    public float ObstacleTopWidth;
    public float ObstacleTopLength;

    public bool ShowObstacleRayCast;

    public void OnDrawGizmos()
    {
        if (Size == 0 || UnitPerUnit == 0) return;

        // The second argument is Size halved with integer division, so a Size of 9 passes 4.
        UniformSpace space = UniformSpace.Create(Size, Size / 2, UnitPerUnit);

        if (ShowPolyRasterIterator && PolyA && PolyB && PolyC && PolyD) polyRasterIterator(space);
        if (ShowObstacleRayCast && Obstacle && RayPosition && Camera && CameraLookAt) obstacleRayCast(space);
    }

    void polyRasterIterator(UniformSpace space)
    {
        float3 polyA = PolyA.position;
        float3 polyB = PolyB.position;
        float3 polyC = PolyC.position;
        float3 polyD = PolyD.position;
        // Only the XZ components form the polygon, so the transforms' heights have no effect on
        // which cells are hit.
        float2x4 poly = new float2x4(polyA.xz, polyB.xz, polyC.xz, polyD.xz);

        UniformPolyRasterIterator iterator = UniformPolyRasterIterator.Create(space, poly);

        List<int2> inlineCenter = new List<int2>();
        List<int2> outlineCenter = new List<int2>();

        // Next returns false once the iterator is exhausted, and each hit yields a cell plus a
        // four-component test.
        while (iterator.Next(out int2 center, out bool4 test))
        {
            // A cell whose test is true on all four components goes green, and one with some but
            // not all true goes yellow. A cell with none true is not drawn.
            if (math.all(test)) inlineCenter.Add(center);
            else if (math.any(test)) outlineCenter.Add(center);
        }


        Gizmos.color = Color.yellow;
        foreach (int2 i in outlineCenter)
        {
            // The bound's xy and zw act as opposite corners of the cell, which is drawn as a
            // rectangle at height zero.
            int4 bound = space.LocalToWorldBound(i);
            Gizmos.DrawLine(new float3(bound.x, 0, bound.y), new float3(bound.x, 0, bound.w));
            Gizmos.DrawLine(new float3(bound.z, 0, bound.y), new float3(bound.z, 0, bound.w));
            Gizmos.DrawLine(new float3(bound.x, 0, bound.y), new float3(bound.z, 0, bound.y));
            Gizmos.DrawLine(new float3(bound.x, 0, bound.w), new float3(bound.z, 0, bound.w));
        }

        Gizmos.color = Color.green;
        foreach (int2 i in inlineCenter)
        {
            int4 bound = space.LocalToWorldBound(i);
            Gizmos.DrawLine(new float3(bound.x, 0, bound.y), new float3(bound.x, 0, bound.w));
            Gizmos.DrawLine(new float3(bound.z, 0, bound.y), new float3(bound.z, 0, bound.w));
            Gizmos.DrawLine(new float3(bound.x, 0, bound.y), new float3(bound.z, 0, bound.y));
            Gizmos.DrawLine(new float3(bound.x, 0, bound.w), new float3(bound.z, 0, bound.w));
        }

        // The polygon is drawn last, at the transforms' own heights, while the cell outlines lie
        // at zero.
        Gizmos.color = Color.red;
        Gizmos.DrawLine(polyA, polyB);
        Gizmos.DrawLine(polyB, polyC);
        Gizmos.DrawLine(polyC, polyD);
        Gizmos.DrawLine(polyD, polyA);
    }

    void obstacleRayCast(UniformSpace space)
    {
        #region Test
        // Turns the actual camera toward CameraLookAt on every gizmo pass, before the projection
        // helper is built from it, so the projected points follow the current aim.
        Camera.transform.LookAt(CameraLookAt);
        Utility.WorldToScreen worldToScreen = Utility.WorldToScreen.Create(Camera, 100);

        // This is only a translation, so Obstacle's rotation and scale do not move the corners.
        float4x4 t = float4x4.Translate(Obstacle.position);
        float2 v, w, x, y, z, v2, w2, x2, y2, p;
        float4 place;
        {
            // The bottom corners are v(+W,+L), w(+W,-L), x(-W,-L) and y(-W,+L). The top corners v2
            // to y2 repeat this order, so matching letters form the slanted side edges.
            place = math.mul(t, new float4(ObstacleWidth, 0, ObstacleLength, 1));
            v = place.xyz.ConvertWorldToScreenCoordinates(worldToScreen);
            place = math.mul(t, new float4(ObstacleWidth, 0, -ObstacleLength, 1));
            w = place.xyz.ConvertWorldToScreenCoordinates(worldToScreen);
            place = math.mul(t, new float4(-ObstacleWidth, 0, -ObstacleLength, 1));
            x = place.xyz.ConvertWorldToScreenCoordinates(worldToScreen);
            place = math.mul(t, new float4(-ObstacleWidth, 0, ObstacleLength, 1));
            y = place.xyz.ConvertWorldToScreenCoordinates(worldToScreen);

            place = math.mul(t, new float4(ObstacleTopWidth, ObstacleHeight, ObstacleTopLength, 1));
            v2 = place.xyz.ConvertWorldToScreenCoordinates(worldToScreen);
            place = math.mul(t, new float4(ObstacleTopWidth, ObstacleHeight, -ObstacleTopLength, 1));
            w2 = place.xyz.ConvertWorldToScreenCoordinates(worldToScreen);
            place = math.mul(t, new float4(-ObstacleTopWidth, ObstacleHeight, -ObstacleTopLength, 1));
            x2 = place.xyz.ConvertWorldToScreenCoordinates(worldToScreen);
            place = math.mul(t, new float4(-ObstacleTopWidth, ObstacleHeight, ObstacleTopLength, 1));
            y2 = place.xyz.ConvertWorldToScreenCoordinates(worldToScreen);

            // The ray position is projected with the same helper but without the translation.
            p = ((float3)RayPosition.position).ConvertWorldToScreenCoordinates(worldToScreen);
        }

        Gizmos.color = Color.yellow;
        // The world-space view shows the sight line from the camera to the ray position, then the
        // bottom rectangle, the top rectangle and the four connecting edges.
        Gizmos.DrawLine(Camera.transform.position, RayPosition.position);
        Vector3 Midpoint = Obstacle.position;

        Gizmos.DrawLine(Midpoint + new Vector3(ObstacleWidth, 0, ObstacleLength), Midpoint + new Vector3(ObstacleWidth, 0, -ObstacleLength));
        Gizmos.DrawLine(Midpoint + new Vector3(ObstacleWidth, 0, ObstacleLength), Midpoint + new Vector3(-ObstacleWidth, 0, ObstacleLength));
        Gizmos.DrawLine(Midpoint + new Vector3(-ObstacleWidth, 0, -ObstacleLength), Midpoint + new Vector3(ObstacleWidth, 0, -ObstacleLength));
        Gizmos.DrawLine(Midpoint + new Vector3(-ObstacleWidth, 0, -ObstacleLength), Midpoint + new Vector3(-ObstacleWidth, 0, ObstacleLength));

        Gizmos.DrawLine(Midpoint + new Vector3(ObstacleTopWidth, ObstacleHeight, ObstacleTopLength), Midpoint + new Vector3(ObstacleTopWidth, ObstacleHeight, -ObstacleTopLength));
        Gizmos.DrawLine(Midpoint + new Vector3(ObstacleTopWidth, ObstacleHeight, ObstacleTopLength), Midpoint + new Vector3(-ObstacleTopWidth, ObstacleHeight, ObstacleTopLength));
        Gizmos.DrawLine(Midpoint + new Vector3(-ObstacleTopWidth, ObstacleHeight, -ObstacleTopLength), Midpoint + new Vector3(ObstacleTopWidth, ObstacleHeight, -ObstacleTopLength));
        Gizmos.DrawLine(Midpoint + new Vector3(-ObstacleTopWidth, ObstacleHeight, -ObstacleTopLength), Midpoint + new Vector3(-ObstacleTopWidth, ObstacleHeight, ObstacleTopLength));

        Gizmos.DrawLine(Midpoint + new Vector3(ObstacleWidth, 0, ObstacleLength), Midpoint + new Vector3(ObstacleTopWidth, ObstacleHeight, ObstacleTopLength));
        Gizmos.DrawLine(Midpoint + new Vector3(ObstacleWidth, 0, -ObstacleLength), Midpoint + new Vector3(ObstacleTopWidth, ObstacleHeight, -ObstacleTopLength));
        Gizmos.DrawLine(Midpoint + new Vector3(-ObstacleWidth, 0, ObstacleLength), Midpoint + new Vector3(-ObstacleTopWidth, ObstacleHeight, ObstacleTopLength));
        Gizmos.DrawLine(Midpoint + new Vector3(-ObstacleWidth, 0, -ObstacleLength), Midpoint + new Vector3(-ObstacleTopWidth, ObstacleHeight, -ObstacleTopLength));
        #endregion

        #region Points calculate
        Gizmos.color = Color.blue;
        // Projected 2D coordinates are plotted as X and Z at height zero, so the screen-space
        // shape appears flat on the ground plane.
        Gizmos.DrawSphere(new Vector3(v.x, 0, v.y), 0.25f);
        Gizmos.DrawSphere(new Vector3(w.x, 0, w.y), 0.25f);
        Gizmos.DrawSphere(new Vector3(x.x, 0, x.y), 0.25f);
        Gizmos.DrawSphere(new Vector3(y.x, 0, y.y), 0.25f);

        Gizmos.DrawSphere(new Vector3(v2.x, 0, v2.y), 0.25f);
        Gizmos.DrawSphere(new Vector3(w2.x, 0, w2.y), 0.25f);
        Gizmos.DrawSphere(new Vector3(x2.x, 0, x2.y), 0.25f);
        Gizmos.DrawSphere(new Vector3(y2.x, 0, y2.y), 0.25f);

        // The edges mirror the world-space box: v-w, v-y, x-w and x-y close each face, and then
        // matching letters are joined.
        Gizmos.DrawLine(new Vector3(v.x, 0, v.y), new Vector3(w.x, 0, w.y));
        Gizmos.DrawLine(new Vector3(v.x, 0, v.y), new Vector3(y.x, 0, y.y));
        Gizmos.DrawLine(new Vector3(x.x, 0, x.y), new Vector3(w.x, 0, w.y));
        Gizmos.DrawLine(new Vector3(x.x, 0, x.y), new Vector3(y.x, 0, y.y));

        Gizmos.DrawLine(new Vector3(v2.x, 0, v2.y), new Vector3(w2.x, 0, w2.y));
        Gizmos.DrawLine(new Vector3(v2.x, 0, v2.y), new Vector3(y2.x, 0, y2.y));
        Gizmos.DrawLine(new Vector3(x2.x, 0, x2.y), new Vector3(w2.x, 0, w2.y));
        Gizmos.DrawLine(new Vector3(x2.x, 0, x2.y), new Vector3(y2.x, 0, y2.y));

        Gizmos.DrawLine(new Vector3(v.x, 0, v.y), new Vector3(v2.x, 0, v2.y));
        Gizmos.DrawLine(new Vector3(w.x, 0, w.y), new Vector3(w2.x, 0, w2.y));
        Gizmos.DrawLine(new Vector3(x.x, 0, x.y), new Vector3(x2.x, 0, x2.y));
        Gizmos.DrawLine(new Vector3(y.x, 0, y.y), new Vector3(y2.x, 0, y2.y));


        Gizmos.color = Color.cyan;
        // The projected ray point is drawn in cyan so it can be compared with the blue projected
        // outline.
        Gizmos.DrawSphere(new Vector3(p.x, 0, p.y), 0.25f);
        #endregion
    }
}
