using System;
using Components;
using Components.BossFlow;
using AOT;
using AudioManagment;
using Unity.Burst;
using Components.Commands;
using Components.Helpers;
using static Components.Navigation;
using Components.Production;
using Components.RawComponents;
using Components.RawComponents.FightComponents;
using Components.SingletonComponents;
using Components.Tutorial;
using Data;
using Data.Constants;
using Data.Shared;
using Extensions;
using GroupAttack;
using Managers;
using Messages;
using Models;
using Newtonsoft.Json.Linq;
using Systems.Animation.Empty;
using Systems.EventsSystems;
using Systems.MonoBehaviours;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Entities;
using Unity.Entities.UniversalDelegates;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Rendering;
using Unity.Transforms;
using UnityEngine;
using Utilities;
using Random = UnityEngine.Random;

namespace Systems
{
    [UpdateInGroup(typeof(InitializationSystemGroup), OrderLast = true)]
    [UpdateAfter(typeof(EndInitializationEntityCommandBufferSystem))]
    public partial class SaveLoadSystem : SystemBase
    {
    }
}
