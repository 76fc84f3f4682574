/*
 * Rebuilds one mesh of flat quads, one per LinkLine entity, and assigns it to the mesh filter held
 * by UIViewManager. The system only updates while the game-running and current-settings singletons
 * exist. Each update scans the chunks matched by the stored query for entity-order or LinkLine
 * changes since the system last ran, and rebuilds the mesh only then. When no entity matches, it
 * clears the mesh if it still has vertices.
 */
using System;
using System.Runtime.CompilerServices;
using Components;
using Components.SingletonComponents;
using Systems.GameStateSystems;
using UI.New;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.UI;
using Utility;
using Mesh = UnityEngine.Mesh;
using Random = Unity.Mathematics.Random;

namespace Systems.DrawSystems
{
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public class LinkLineDrawSystem : SystemBaseSimulation
    {
        /// <summary>
        /// Query of the ForEach in DrawLine, stored through WithStoreEntityQueryInField, so the
        /// update can test for changes without running that lambda.
        /// </summary>
        EntityQuery _query;

        [Attributes.ExcludeFromDocs]
        protected override void OnCreateSimulation()
        {
            RequireSingletonForUpdate<GameRunningSingleton>();
            RequireSingletonForUpdate<CurrentSettingsSingleton>();

        }

        [Attributes.ExcludeFromDocs]
        protected override void OnUpdateSimulation()
        {
            if (!_query.IsEmpty)
            {
                var chunks = _query.CreateArchetypeChunkArray(Allocator.TempJob);
                var typeHandle = GetComponentTypeHandle<LinkLine>(true);
                var hasChanged = false;
                var lastSystemVersion = LastSystemVersion;
                // The job runs on the main thread and writes the captured hasChanged local; the
                // return ends the scan at the first changed chunk.
                Job.WithCode(() =>
                {
                    for (int i = 0; i < chunks.Length; i++)
                    {
                        // DidOrderChange covers entities added to or removed from the chunk;
                        // DidChange covers write access to LinkLine since lastSystemVersion.
                        if (chunks[i].DidOrderChange(lastSystemVersion) || chunks[i].DidChange(typeHandle, lastSystemVersion))
                        {
                            hasChanged = true;
                            return;
                        }
                    }
                }).Run();
                chunks.Dispose();
                // On unchanged frames the previous mesh stays as it is.
                if (hasChanged)
                {
                    DrawLine();
                }
            }
            else if (UIViewManager.LinkLineMeshFilter.mesh.vertexCount > 0)
            {
                UIViewManager.LinkLineMeshFilter.mesh.Clear();
            }
        }

        private void DrawLine()
        {
            var verticles = new NativeList<Vector3>(Allocator.TempJob);
            var normals = new NativeList<Vector3>(Allocator.TempJob);
            var tris = new NativeList<int>(Allocator.TempJob);
            var colors = new NativeList<Color>(Allocator.TempJob);
            var uv = new NativeList<Vector2>(Allocator.TempJob);
            var unitTrainerFlagLineWidth = GameState.Settings.globalSettings.data.uiSettings.assemblyFlagLineWidth;
            Entities.ForEach((Entity e, in LinkLine lineData) =>
            {
                var lineVector = lineData.To.ToF3() - lineData.From.ToF3();
                var lineVectorLength = math.length(lineVector);
                var lineVectorLengthRounded = math.ceil(math.length(lineVector));
                // Lines shorter than one unit add no quad, which also keeps the normalize below
                // away from a zero vector.
                if (lineVectorLength<1)
                {
                    return;
                }
                var lineVectorNomalized = math.normalize(lineVector);
                // Rotating the direction a quarter turn about Y gives a horizontal perpendicular
                // scaled by the width setting; offsetting both sides by it makes the quad twice
                // that width.
                var flagDir = math.rotate(quaternion.RotateY(math.PI / 2), lineVectorNomalized) * unitTrainerFlagLineWidth;

                // Indices are offset by the vertex count before this quad's four vertices are
                // added, forming triangles (0,2,1) and (2,3,1) over From-minus, From-plus,
                // To-minus, To-plus.
                tris.Add(verticles.Length);
                tris.Add(2 + verticles.Length);
                tris.Add(1 + verticles.Length);
                tris.Add(2 + verticles.Length);
                tris.Add(3 + verticles.Length);
                tris.Add(1 + verticles.Length);

                verticles.Add(lineData.From.ToF3()-flagDir);
                verticles.Add(lineData.From.ToF3()+flagDir);
                verticles.Add(lineData.To.ToF3()-flagDir);
                verticles.Add(lineData.To.ToF3()+flagDir);

                normals.Add(Vector3.up);
                normals.Add(Vector3.up);
                normals.Add(Vector3.up);
                normals.Add(Vector3.up);

                colors.Add(new Color(0, 0, 0, 1));
                colors.Add(new Color(0, 1, 0, 1));
                // Red holds the length rounded up at the To end and 0 at From, e.g. length 3.2
                // gives 0 to 4; green marks the side as 0 or 1.
                colors.Add(new Color(lineVectorLengthRounded, 0, 0, 1));
                colors.Add(new Color(lineVectorLengthRounded, 1, 0, 1));

                uv.Add(new Vector2(0, 0));
                uv.Add(new Vector2(1, 0));
                uv.Add(new Vector2(0, 1));
                uv.Add(new Vector2(1, 1));


            }).WithStoreEntityQueryInField(ref _query).Run();
            
            // If every line was skipped as too short, the mesh keeps its old contents.
            if (verticles.Length>0)
            {
                var mesh = UIViewManager.LinkLineMeshFilter.mesh;
                // Clearing first keeps the existing triangles from indexing past a shorter new
                // vertex array.
                mesh.Clear();

                mesh.vertices = verticles.ToArray();
                mesh.normals = normals.ToArray();
                mesh.triangles = tris.ToArray();
                mesh.colors = colors.ToArray();
                mesh.uv = uv.ToArray();
            }
            
            // All five TempJob lists are disposed on every path.
            verticles.Dispose();
            normals.Dispose();
            tris.Dispose();
            colors.Dispose();
            uv.Dispose();

        }
    }


}
