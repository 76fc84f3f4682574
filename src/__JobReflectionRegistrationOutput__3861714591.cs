[Unity.Jobs.DOTSCompilerGeneratedAttribute]
partial class __JobReflectionRegistrationOutput__3861714591
{
    /// <summary>
    /// Prepares scheduling reflection data for a fixed list of job struct types. For each one it
    /// calls the EarlyJobInit method of the Unity extension class that matches the struct's job
    /// interface. Each registration has its own try/catch, so an exception is passed to
    /// EarlyInitHelpers.JobReflectionDataCreationFailed together with the exact type that failed,
    /// and execution moves on to the next entry. One broken job type therefore does not stop the
    /// rest from being prepared. Nothing is returned and no field of this class is touched;
    /// whatever gets cached lives inside the job producers of the Unity packages.
    /// </summary>
    public static void CreateJobReflectionData()
    {
        // Every entry has the same shape: a try around one EarlyJobInit call, then a catch that
        // reports a failure for that same type. No entry reads anything an earlier one produced,
        // so the order of entries carries no meaning and new entries can go anywhere in the list.
        try {
            // JobEntityBatchExtensions.EarlyJobInit is constrained to structs that implement
            // IJobEntityBatch, so GatherStoragesData must implement that interface for this line
            // to compile. If the job is switched to another job interface, this call must move to
            // the extension class for that interface.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Utility.ResourceUtility.GatherStoragesData>();
        } catch (System.Exception ex) {
            // The type given here is the one passed to EarlyJobInit just above, so the report
            // names the job that actually failed. Keep the two in step whenever an entry is edited
            // or copied.
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.ResourceUtility.GatherStoragesData));
        }
        try {
            // UpdateResourceStorages sits in the same outer type as the previous job but is
            // prepared on its own. Reflection data is kept per job struct type, so sharing an
            // outer type does not let one call cover both.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Utility.ResourceUtility.UpdateResourceStorages>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.ResourceUtility.UpdateResourceStorages));
        }
        try {
            // IJobParallelForDeferExtensions takes structs that implement IJobParallelForDefer,
            // the parallel-for variant whose iteration count comes from a list read when the job
            // runs rather than when it is scheduled. PopulateSpatialMapDeferredPointJob is
            // prepared through that path.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Utility.SpatialMapExtensions.PopulateSpatialMapDeferredPointJob>();
        } catch (System.Exception ex) {
            // A failure here is reported under this job's type and does not stop the entries that
            // follow.
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.SpatialMapExtensions.PopulateSpatialMapDeferredPointJob));
        }
        try {
            // FillObstaclesMapJobAsync is nested inside GlobalMap within Utility.NativeContainers,
            // and the full nested path must match the declaration. Moving or renaming the struct
            // or any type that contains it means editing both this call and the typeof in the
            // catch below.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Utility.NativeContainers.GlobalMap.FillObstaclesMapJobAsync>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.NativeContainers.GlobalMap.FillObstaclesMapJobAsync));
        }
        try {
            // ClearObstaclesMapJobAsync uses the same deferred parallel-for extension as the fill
            // job above. The two are registered independently, so a failure in one leaves the
            // other's entry unaffected.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Utility.NativeContainers.GlobalMap.ClearObstaclesMapJobAsync>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.NativeContainers.GlobalMap.ClearObstaclesMapJobAsync));
        }
        try {
            // ProcessUnitPositionJob is another IJobParallelForDefer struct, here nested in
            // NativeFormationUtility. The generic constraint on this extension method turns any
            // mismatch between the struct's interface and this call into a build error, not a
            // runtime one.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Utility.NativeContainers.NativeFormationUtility.ProcessUnitPositionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.NativeContainers.NativeFormationUtility.ProcessUnitPositionJob));
        }
        try {
            // ShowFormationCursorJob lives in the same NativeFormationUtility type but is an
            // IJobEntityBatch job, so it goes through JobEntityBatchExtensions. Jobs in one
            // container type may use different interfaces, and each entry has to follow its own
            // struct.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Utility.NativeContainers.NativeFormationUtility.ShowFormationCursorJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.NativeContainers.NativeFormationUtility.ShowFormationCursorJob));
        }
        try {
            // IJobParallelForBatchExtensions serves structs that implement IJobParallelForBatch,
            // which are handed ranges of indices in batches rather than one index at a time.
            // PlaybackRequestsJob in UnsafeMarkupPoolManager is prepared through it.
            Unity.Jobs.IJobParallelForBatchExtensions.EarlyJobInit<Utility.NativeContainers.UnsafeMarkupPoolManager.PlaybackRequestsJob>();
        } catch (System.Exception ex) {
            // If the batch parallel-for preparation throws for PlaybackRequestsJob, only this
            // entry is reported and PlaybackReleaseJob below is still attempted.
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.NativeContainers.UnsafeMarkupPoolManager.PlaybackRequestsJob));
        }
        try {
            // PlaybackReleaseJob shares the batch parallel-for interface with PlaybackRequestsJob.
            // It still needs its own call, because the reflection data is built per concrete
            // struct.
            Unity.Jobs.IJobParallelForBatchExtensions.EarlyJobInit<Utility.NativeContainers.UnsafeMarkupPoolManager.PlaybackReleaseJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Utility.NativeContainers.UnsafeMarkupPoolManager.PlaybackReleaseJob));
        }
        try {
            // ProcessTrainersJob of ArmyTrainingSystem is prepared as an IJobEntityBatch job. A
            // struct with the same simple name exists under ArmyUndeadTrainingSystem further down;
            // the two are different types with separate entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ArmyTrainingSystem.ProcessTrainersJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyTrainingSystem.ProcessTrainersJob));
        }
        try {
            // JobEntityBatchIndexExtensions takes structs that implement IJobEntityBatchWithIndex,
            // whose Execute also receives the index of the batch's first entity within the query.
            // Clear_train_processes_job_Job goes through it, so the call must not be switched to
            // JobEntityBatchExtensions while the struct keeps that interface.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ArmyTrainingSystem.Clear_train_processes_job_Job>();
        } catch (System.Exception ex) {
            // The catch mirrors the extension call's type argument exactly; a report for an
            // index-aware job looks the same as one for any other job kind.
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyTrainingSystem.Clear_train_processes_job_Job));
        }
        try {
            // AryTrainer_Handle_Trainer_Destroy_Job is registered under its name exactly as
            // declared. The typeof in its catch uses the same spelling, and both must change
            // together if the struct is renamed.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ArmyTrainingSystem.AryTrainer_Handle_Trainer_Destroy_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyTrainingSystem.AryTrainer_Handle_Trainer_Destroy_Job));
        }
        try {
            // ArmyTrainer_HandleUnitsDisband_job_Job is an IJobEntityBatchWithIndex job like the
            // two entries before it, so it uses the index-aware extension class.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ArmyTrainingSystem.ArmyTrainer_HandleUnitsDisband_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyTrainingSystem.ArmyTrainer_HandleUnitsDisband_job_Job));
        }
        try {
            // ArmyTrainer_HandleTrainCancelCommandJob_Job sits in the same system as the
            // index-aware jobs above but implements IJobEntityBatch, so it uses the plain batch
            // extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ArmyTrainingSystem.ArmyTrainer_HandleTrainCancelCommandJob_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyTrainingSystem.ArmyTrainer_HandleTrainCancelCommandJob_Job));
        }
        try {
            // HandleTrainerDestroyAndCancelJob opens the group of four ArmyUndeadTrainingSystem
            // jobs, all of which go through JobEntityBatchExtensions in this method.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ArmyUndeadTrainingSystem.HandleTrainerDestroyAndCancelJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyUndeadTrainingSystem.HandleTrainerDestroyAndCancelJob));
        }
        try {
            // HandleUnitsDisbandJob is prepared as an IJobEntityBatch job; an exception from its
            // preparation stays inside this try block.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ArmyUndeadTrainingSystem.HandleUnitsDisbandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyUndeadTrainingSystem.HandleUnitsDisbandJob));
        }
        try {
            // This ProcessTrainersJob belongs to ArmyUndeadTrainingSystem. Only the full
            // qualification keeps it apart from the ArmyTrainingSystem job of the same simple
            // name, so the call and the typeof must both keep the complete path.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ArmyUndeadTrainingSystem.ProcessTrainersJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyUndeadTrainingSystem.ProcessTrainersJob));
        }
        try {
            // ClearTrainProcessJob completes the undead training group. Each of the four entries
            // has its own try/catch, so up to four failures can be reported from this group in one
            // run of the method.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ArmyUndeadTrainingSystem.ClearTrainProcessJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ArmyUndeadTrainingSystem.ClearTrainProcessJob));
        }
        try {
            // AddAffectedBufferJob of BuildingModifiersSystem is an IJobParallelForDefer struct.
            // It is prepared through the deferred parallel-for extension, while the rest of that
            // system's jobs below use the index-aware batch extension.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.BuildingModifiersSystem.AddAffectedBufferJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingModifiersSystem.AddAffectedBufferJob));
        }
        try {
            // Building_Affectors_Clear_Job_Job starts a run of five BuildingModifiersSystem jobs
            // that are all IJobEntityBatchWithIndex structs and all use
            // JobEntityBatchIndexExtensions.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.BuildingModifiersSystem.Building_Affectors_Clear_Job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingModifiersSystem.Building_Affectors_Clear_Job_Job));
        }
        try {
            // Building_Modifiers_Houses_Clear_Job_Job is the second of the five index-aware
            // entries; its catch reports this exact type if preparation throws.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.BuildingModifiersSystem.Building_Modifiers_Houses_Clear_Job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingModifiersSystem.Building_Modifiers_Houses_Clear_Job_Job));
        }
        try {
            // Building_MaxHousematesModifiers_Houses_Clear_Job_Job is the third of the five and
            // must keep the IJobEntityBatchWithIndex interface that this extension class demands.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.BuildingModifiersSystem.Building_MaxHousematesModifiers_Houses_Clear_Job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingModifiersSystem.Building_MaxHousematesModifiers_Houses_Clear_Job_Job));
        }
        try {
            // Building_Modifiers_Clear_Job_Job is the fourth index-aware entry of the system.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.BuildingModifiersSystem.Building_Modifiers_Clear_Job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingModifiersSystem.Building_Modifiers_Clear_Job_Job));
        }
        try {
            // Calculate_modifiers_job_Job closes the BuildingModifiersSystem group. A further job
            // added to that system would need its own entry here, with the extension class chosen
            // by the interface the new struct implements.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.BuildingModifiersSystem.Calculate_modifiers_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingModifiersSystem.Calculate_modifiers_job_Job));
        }
        try {
            // ReorderWorkersJob is the only entry for BuildingPlacementSystem and uses the
            // deferred parallel-for extension, so it must implement IJobParallelForDefer.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.BuildingPlacementSystem.ReorderWorkersJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingPlacementSystem.ReorderWorkersJob));
        }
        try {
            // SelectedCursedSpreadersJob is an IJobEntityBatch struct of
            // BuildingsCurseStateCheckSystem.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.BuildingsCurseStateCheckSystem.SelectedCursedSpreadersJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingsCurseStateCheckSystem.SelectedCursedSpreadersJob));
        }
        try {
            // BuildingsCurseGroundCheckJob shares its system and extension class with the entry
            // above and is prepared independently of it.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.BuildingsCurseStateCheckSystem.BuildingsCurseGroundCheckJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingsCurseStateCheckSystem.BuildingsCurseGroundCheckJob));
        }
        try {
            // BuildingDestroyJob, nested in BuildingsDestroyer, goes through the plain batch
            // extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.BuildingsDestroyer.BuildingDestroyJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.BuildingsDestroyer.BuildingDestroyJob));
        }
        try {
            // CaravanSimulationJob is prepared as an IJobEntityBatch job. If preparation throws,
            // the failure is reported under this type and the following entries still run.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.CaravanSystem.CaravanSimulationJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.CaravanSystem.CaravanSimulationJob));
        }
        try {
            // UnemployedCitizensFearJob of CitizensFearSystem is another IJobEntityBatch
            // registration.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.CitizensFearSystem.UnemployedCitizensFearJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.CitizensFearSystem.UnemployedCitizensFearJob));
        }
        try {
            // MainThread_RefreshParticles_Job is prepared through the index-aware batch extension;
            // its name is used exactly as declared in CompanionObjectsRefreshSystem.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.CompanionObjectsRefreshSystem.MainThread_RefreshParticles_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.CompanionObjectsRefreshSystem.MainThread_RefreshParticles_Job));
        }
        try {
            // CompanionObjectsRefreshSystem_LambdaJob_1_Job uses JobEntityBatchIndexExtensions,
            // while the _2_ job that follows uses JobEntityBatchExtensions. The numbered names do
            // not decide the extension; the interface each struct implements does.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.CompanionObjectsRefreshSystem.CompanionObjectsRefreshSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.CompanionObjectsRefreshSystem.CompanionObjectsRefreshSystem_LambdaJob_1_Job));
        }
        try {
            // CompanionObjectsRefreshSystem_LambdaJob_2_Job implements IJobEntityBatch, hence the
            // plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.CompanionObjectsRefreshSystem.CompanionObjectsRefreshSystem_LambdaJob_2_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.CompanionObjectsRefreshSystem.CompanionObjectsRefreshSystem_LambdaJob_2_Job));
        }
        try {
            // MainThread_LayerSwitch_Job is an IJobEntityBatch struct of the same system as the
            // entries above.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.CompanionObjectsRefreshSystem.MainThread_LayerSwitch_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.CompanionObjectsRefreshSystem.MainThread_LayerSwitch_Job));
        }
        try {
            // MainThread_DestructShaderHandler_Job ends the CompanionObjectsRefreshSystem group of
            // five registrations.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.CompanionObjectsRefreshSystem.MainThread_DestructShaderHandler_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.CompanionObjectsRefreshSystem.MainThread_DestructShaderHandler_Job));
        }
        try {
            // ConstructionHelpersTrackSystem_LambdaJob_0_Job opens three entries for that system,
            // each using the index-aware batch extension.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionHelpersTrackSystem.ConstructionHelpersTrackSystem_LambdaJob_0_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionHelpersTrackSystem.ConstructionHelpersTrackSystem_LambdaJob_0_Job));
        }
        try {
            // ConstructionHelpersTrackSystem_LambdaJob_1_Job is the second of the three. Its catch
            // names this struct, so a report can be traced to the right one among three
            // near-identical names.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionHelpersTrackSystem.ConstructionHelpersTrackSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionHelpersTrackSystem.ConstructionHelpersTrackSystem_LambdaJob_1_Job));
        }
        try {
            // ConstructionHelpersTrackSystem_LambdaJob_2_Job is the last of the three index-aware
            // entries.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionHelpersTrackSystem.ConstructionHelpersTrackSystem_LambdaJob_2_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionHelpersTrackSystem.ConstructionHelpersTrackSystem_LambdaJob_2_Job));
        }
        try {
            // ProcessDeadMan of DeadProcessor is an IJobEntityBatch job.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.DeadProcessor.ProcessDeadMan>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DeadProcessor.ProcessDeadMan));
        }
        try {
            // ProcessColdCitizens of DeadlyColdSystem is an IJobEntityBatch job.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.DeadlyColdSystem.ProcessColdCitizens>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DeadlyColdSystem.ProcessColdCitizens));
        }
        try {
            // HospitalGatherInfoJob starts the DiseaseTrackingSystem group of seven entries, which
            // mixes the two batch extensions; this one is index-aware.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.DiseaseTrackingSystem.HospitalGatherInfoJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DiseaseTrackingSystem.HospitalGatherInfoJob));
        }
        try {
            // DiseaseCitizensToHealJob is also an IJobEntityBatchWithIndex struct.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.DiseaseTrackingSystem.DiseaseCitizensToHealJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DiseaseTrackingSystem.DiseaseCitizensToHealJob));
        }
        try {
            // Disease_Fill_Hosts_Map_Job is the only plain IJobEntityBatch struct among the seven
            // disease entries, so it alone uses JobEntityBatchExtensions.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.DiseaseTrackingSystem.Disease_Fill_Hosts_Map_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DiseaseTrackingSystem.Disease_Fill_Hosts_Map_Job));
        }
        try {
            // Disease_Check_Healthy_To_Disease_Job goes back to the index-aware extension, as do
            // the three entries after it.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.DiseaseTrackingSystem.Disease_Check_Healthy_To_Disease_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DiseaseTrackingSystem.Disease_Check_Healthy_To_Disease_Job));
        }
        try {
            // Disease_Check_Host_To_Dead_Job is prepared through JobEntityBatchIndexExtensions.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.DiseaseTrackingSystem.Disease_Check_Host_To_Dead_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DiseaseTrackingSystem.Disease_Check_Host_To_Dead_Job));
        }
        try {
            // Disease_Corpse_To_Host_Job is prepared the same way; a failure here does not affect
            // the disease entries on either side.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.DiseaseTrackingSystem.Disease_Corpse_To_Host_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DiseaseTrackingSystem.Disease_Corpse_To_Host_Job));
        }
        try {
            // Disease_Check_Immunity_End_Job closes the DiseaseTrackingSystem group.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.DiseaseTrackingSystem.Disease_Check_Immunity_End_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DiseaseTrackingSystem.Disease_Check_Immunity_End_Job));
        }
        try {
            // EnemySpawnerJob of EnemiesSpawnerSystem implements IJobEntityBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.EnemiesSpawnerSystem.EnemySpawnerJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.EnemiesSpawnerSystem.EnemySpawnerJob));
        }
        try {
            // EnemyTriggerSpawnerJob, the second EnemiesSpawnerSystem struct, also implements
            // IJobEntityBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.EnemiesSpawnerSystem.EnemyTriggerSpawnerJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.EnemiesSpawnerSystem.EnemyTriggerSpawnerJob));
        }
        try {
            // SpawnEnemyCitizensJob starts five EnemyCitizenSimulationSystem entries, all using
            // the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.EnemyCitizenSimulationSystem.SpawnEnemyCitizensJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.EnemyCitizenSimulationSystem.SpawnEnemyCitizensJob));
        }
        try {
            // PreparePointsOfInterestsJob and the BuildPointsOfInterestsJob below are separate
            // structs. Each is prepared by its own call, whatever order the system schedules them
            // in.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.EnemyCitizenSimulationSystem.PreparePointsOfInterestsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.EnemyCitizenSimulationSystem.PreparePointsOfInterestsJob));
        }
        try {
            // BuildPointsOfInterestsJob is the third entry of the group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.EnemyCitizenSimulationSystem.BuildPointsOfInterestsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.EnemyCitizenSimulationSystem.BuildPointsOfInterestsJob));
        }
        try {
            // EnemyCitizensTargetingJob is the fourth entry of the group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.EnemyCitizenSimulationSystem.EnemyCitizensTargetingJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.EnemyCitizenSimulationSystem.EnemyCitizensTargetingJob));
        }
        try {
            // EnemyCitizensFearJob is a different type from
            // CitizensFearSystem.UnemployedCitizensFearJob above. Structs under different systems
            // never share an entry, even when their names are alike.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.EnemyCitizenSimulationSystem.EnemyCitizensFearJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.EnemyCitizenSimulationSystem.EnemyCitizensFearJob));
        }
        try {
            // CopyMaps of FogOfWarCalculationSystem is an IJobParallelForBatch struct, one of the
            // few entries here that use IJobParallelForBatchExtensions.
            Unity.Jobs.IJobParallelForBatchExtensions.EarlyJobInit<Systems.FogOfWarCalculationSystem.CopyMaps>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FogOfWarCalculationSystem.CopyMaps));
        }
        try {
            // UpdateAffectFogJob of FogOfWarModifySystem uses the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FogOfWarModifySystem.UpdateAffectFogJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FogOfWarModifySystem.UpdateAffectFogJob));
        }
        try {
            // CalculateRequiredFoodJob is the IJobEntityBatch job of FoodConsumingSystem; the two
            // entries that follow are index-aware.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FoodConsumingSystem.CalculateRequiredFoodJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FoodConsumingSystem.CalculateRequiredFoodJob));
        }
        try {
            // ProcessCitizensToHungryJob implements IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.FoodConsumingSystem.ProcessCitizensToHungryJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FoodConsumingSystem.ProcessCitizensToHungryJob));
        }
        try {
            // ProcessHungryCitizensJob implements IJobEntityBatchWithIndex as well.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.FoodConsumingSystem.ProcessHungryCitizensJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FoodConsumingSystem.ProcessHungryCitizensJob));
        }
        try {
            // Gates_HandleEnemyGates_Job opens six GateSystem entries that all go through
            // JobEntityBatchIndexExtensions.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.GateSystem.Gates_HandleEnemyGates_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GateSystem.Gates_HandleEnemyGates_Job));
        }
        try {
            // Gates_OpenCloseProcess_Job is the second gate entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.GateSystem.Gates_OpenCloseProcess_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GateSystem.Gates_OpenCloseProcess_Job));
        }
        try {
            // Gates_ImmediateProcess_Job is the third gate entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.GateSystem.Gates_ImmediateProcess_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GateSystem.Gates_ImmediateProcess_Job));
        }
        try {
            // Gates_HandleGateToggleCommand_Job is the fourth gate entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.GateSystem.Gates_HandleGateToggleCommand_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GateSystem.Gates_HandleGateToggleCommand_Job));
        }
        try {
            // Gates_CheckAllCommands_Job is the fifth gate entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.GateSystem.Gates_CheckAllCommands_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GateSystem.Gates_CheckAllCommands_Job));
        }
        try {
            // Gates_HandleAllGateOpenCloseCommand_Job is the last of the six gate entries.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.GateSystem.Gates_HandleAllGateOpenCloseCommand_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GateSystem.Gates_HandleAllGateOpenCloseCommand_Job));
        }
        try {
            // ProcessChangeToObject of HealthTrackSystem is an IJobParallelForDefer struct.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.HealthTrackSystem.ProcessChangeToObject>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.HealthTrackSystem.ProcessChangeToObject));
        }
        try {
            // UndeadLoiteringJob of LoiteringSystem uses the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.LoiteringSystem.UndeadLoiteringJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.LoiteringSystem.UndeadLoiteringJob));
        }
        try {
            // CheckEnoughFreeSpaceInStoragesJob is the IJobEntityBatch struct of MarketSystem; the
            // four Airship entries after it are index-aware.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MarketSystem.CheckEnoughFreeSpaceInStoragesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MarketSystem.CheckEnoughFreeSpaceInStoragesJob));
        }
        try {
            // Airship_deal_start_Job implements IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.MarketSystem.Airship_deal_start_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MarketSystem.Airship_deal_start_Job));
        }
        try {
            // Airship_flight_Job is the second index-aware MarketSystem entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.MarketSystem.Airship_flight_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MarketSystem.Airship_flight_Job));
        }
        try {
            // Airship_market_destroy_Job is the third index-aware MarketSystem entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.MarketSystem.Airship_market_destroy_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MarketSystem.Airship_market_destroy_Job));
        }
        try {
            // Airship_fall_Job is the fourth and last entry of the MarketSystem group.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.MarketSystem.Airship_fall_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MarketSystem.Airship_fall_Job));
        }
        try {
            // MinimapSystem_LambdaJob_0_Job is the sole MinimapSystem entry and uses
            // JobEntityBatchExtensions.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MinimapSystem.MinimapSystem_LambdaJob_0_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MinimapSystem.MinimapSystem_LambdaJob_0_Job));
        }
        try {
            // MoveJob of MoveSystem is an IJobEntityBatch struct.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MoveSystem.MoveJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MoveSystem.MoveJob));
        }
        try {
            // CleanupSelectionJob begins nine ObjectSelectionSystem entries that all use the plain
            // batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.CleanupSelectionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.CleanupSelectionJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.RemoveAllSelectionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.RemoveAllSelectionJob));
        }
        try {
            // PreSelectionResolveJob is the third of the nine selection entries; each keeps its
            // own try/catch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.PreSelectionResolveJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.PreSelectionResolveJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.SquadSelectionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.SquadSelectionJob));
        }
        try {
            // TotalUnitSelectionJob is prepared separately from SquadSelectionJob above, because
            // each struct gets its own reflection data.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.TotalUnitSelectionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.TotalUnitSelectionJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.SearchNextBuildingJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.SearchNextBuildingJob));
        }
        try {
            // DeselectOneTypeJob and DeselectTypeJob below are two distinct structs, and each
            // needs its own entry.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.DeselectOneTypeJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.DeselectOneTypeJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.DeselectTypeJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.DeselectTypeJob));
        }
        try {
            // SelectionJob closes the ObjectSelectionSystem group of nine.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ObjectSelectionSystem.SelectionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ObjectSelectionSystem.SelectionJob));
        }
        try {
            // FindTopLevelAStarJob starts three PathFindingSystem entries that all implement
            // IJobParallelForDefer.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.PathFindingSystem.FindTopLevelAStarJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PathFindingSystem.FindTopLevelAStarJob));
        }
        try {
            // GenerateCostField is the second deferred parallel-for entry of PathFindingSystem.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.PathFindingSystem.GenerateCostField>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PathFindingSystem.GenerateCostField));
        }
        try {
            // GenerateFlowField is the third, and its failure would be reported under its own
            // type.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.PathFindingSystem.GenerateFlowField>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PathFindingSystem.GenerateFlowField));
        }
        try {
            // HandleEvictedCitizensJob starts the PeoplePopulationSystem entries; the first three
            // use the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.PeoplePopulationSystem.HandleEvictedCitizensJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PeoplePopulationSystem.HandleEvictedCitizensJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.PeoplePopulationSystem.PeopleAveragePopulationJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PeoplePopulationSystem.PeopleAveragePopulationJob));
        }
        try {
            // PeopleFinalizePopulationJob is the last plain batch entry before four index-aware
            // ones.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.PeoplePopulationSystem.PeopleFinalizePopulationJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PeoplePopulationSystem.PeopleFinalizePopulationJob));
        }
        try {
            // Population_Handle_House_Destroy_Job implements IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.PeoplePopulationSystem.Population_Handle_House_Destroy_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PeoplePopulationSystem.Population_Handle_House_Destroy_Job));
        }
        try {
            // Population_Homeless_Citizens_Check_Job is the second index-aware population entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.PeoplePopulationSystem.Population_Homeless_Citizens_Check_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PeoplePopulationSystem.Population_Homeless_Citizens_Check_Job));
        }
        try {
            // Population_Homeless_Populate_Job is the third index-aware population entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.PeoplePopulationSystem.Population_Homeless_Populate_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PeoplePopulationSystem.Population_Homeless_Populate_Job));
        }
        try {
            // Population_Remove_Overflow_Job is the fourth and last index-aware population entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.PeoplePopulationSystem.Population_Remove_Overflow_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PeoplePopulationSystem.Population_Remove_Overflow_Job));
        }
        try {
            // PeoplePopulationSystem_LambdaJob_4_Job goes back to the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.PeoplePopulationSystem.PeoplePopulationSystem_LambdaJob_4_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PeoplePopulationSystem.PeoplePopulationSystem_LambdaJob_4_Job));
        }
        try {
            // PickupResourceJob and PickableSpawnJob of PickableResourceSystem both implement
            // IJobEntityBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.PickableResourceSystem.PickupResourceJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PickableResourceSystem.PickupResourceJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.PickableResourceSystem.PickableSpawnJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.PickableResourceSystem.PickableSpawnJob));
        }
        try {
            // UpdateObjectAffectsJob and ResearchSystem_LambdaJob_1_Job of ResearchSystem both use
            // the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ResearchSystem.UpdateObjectAffectsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResearchSystem.UpdateObjectAffectsJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ResearchSystem.ResearchSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResearchSystem.ResearchSystem_LambdaJob_1_Job));
        }
        try {
            // PopulateResourcesMapDeferredJob of ResourceStacksSystem is an IJobParallelForDefer
            // struct, unlike the three index-aware ResourceStacksSystem entries that follow.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.ResourceStacksSystem.PopulateResourcesMapDeferredJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceStacksSystem.PopulateResourcesMapDeferredJob));
        }
        try {
            // GranaryProcessor implements IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ResourceStacksSystem.GranaryProcessor>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceStacksSystem.GranaryProcessor));
        }
        try {
            // StorageProcessor is the second index-aware ResourceStacksSystem entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ResourceStacksSystem.StorageProcessor>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceStacksSystem.StorageProcessor));
        }
        try {
            // BonesStorageProcessor is the third index-aware ResourceStacksSystem entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ResourceStacksSystem.BonesStorageProcessor>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceStacksSystem.BonesStorageProcessor));
        }
        try {
            // Save_simple_animals_Job opens twelve SaveLoadSystem entries, all IJobEntityBatch
            // structs. Each is isolated, so one that fails preparation does not stop the rest of
            // the group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_simple_animals_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_simple_animals_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_enemy_citizens_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_enemy_citizens_Job));
        }
        try {
            // Save_buildings_Job is the third entry of the SaveLoadSystem group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_buildings_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_buildings_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_wall_merge_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_wall_merge_Job));
        }
        try {
            // Save_farm_fields_Job is the fifth entry of the group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_farm_fields_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_farm_fields_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_wave_data_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_wave_data_Job));
        }
        try {
            // Save_units_Job is the seventh entry of the group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_units_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_units_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_citizens_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_citizens_Job));
        }
        try {
            // Save_corpses_Job is the ninth entry of the group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_corpses_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_corpses_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_resource_sources_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_resource_sources_Job));
        }
        try {
            // Save_army_training_Job is the eleventh entry of the group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_army_training_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_army_training_Job));
        }
        try {
            // Save_enemy_interest_points_not_on_building_Job closes the twelve SaveLoadSystem
            // entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SaveLoadSystem.Save_enemy_interest_points_not_on_building_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SaveLoadSystem.Save_enemy_interest_points_not_on_building_Job));
        }
        try {
            // BuildMergeMapJob and ResolveMergeMapJob of SectionMergeCheckSystem both use the
            // plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SectionMergeCheckSystem.BuildMergeMapJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SectionMergeCheckSystem.BuildMergeMapJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SectionMergeCheckSystem.ResolveMergeMapJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SectionMergeCheckSystem.ResolveMergeMapJob));
        }
        try {
            // PrepareSectionMergeJob belongs to SectionMergeSystem, a different type from
            // SectionMergeCheckSystem above.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SectionMergeSystem.PrepareSectionMergeJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SectionMergeSystem.PrepareSectionMergeJob));
        }
        try {
            // SectionSkinningSystem_LambdaJob_0_Job and the _1_ job below both implement
            // IJobEntityBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SectionSkinningSystem.SectionSkinningSystem_LambdaJob_0_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SectionSkinningSystem.SectionSkinningSystem_LambdaJob_0_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SectionSkinningSystem.SectionSkinningSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SectionSkinningSystem.SectionSkinningSystem_LambdaJob_1_Job));
        }
        try {
            // ProcessUnitJob of SpaceCacheSystem is an IJobEntityBatch struct, while
            // ProcessUnitUniformJob below implements IJobParallelForBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SpaceCacheSystem.ProcessUnitJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SpaceCacheSystem.ProcessUnitJob));
        }
        try {
            // ProcessUnitUniformJob uses the batch parallel-for extension, so it must keep
            // implementing IJobParallelForBatch.
            Unity.Jobs.IJobParallelForBatchExtensions.EarlyJobInit<Systems.SpaceCacheSystem.ProcessUnitUniformJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SpaceCacheSystem.ProcessUnitUniformJob));
        }
        try {
            // CacheNavObstaclesJob, ProcessRayCacheJob and ProcessBuildingCacheJob complete the
            // SpaceCacheSystem entries, all as plain batch jobs.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SpaceCacheSystem.CacheNavObstaclesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SpaceCacheSystem.CacheNavObstaclesJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SpaceCacheSystem.ProcessRayCacheJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SpaceCacheSystem.ProcessRayCacheJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SpaceCacheSystem.ProcessBuildingCacheJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SpaceCacheSystem.ProcessBuildingCacheJob));
        }
        try {
            // SquadCleanupJob and CreateSquadJob of SquadsSystem are prepared as IJobEntityBatch
            // jobs.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SquadsSystem.SquadCleanupJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SquadsSystem.SquadCleanupJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.SquadsSystem.CreateSquadJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.SquadsSystem.CreateSquadJob));
        }
        try {
            // TomStonesJob is registered under its name exactly as declared in TombstonesSystem.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.TombstonesSystem.TomStonesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.TombstonesSystem.TomStonesJob));
        }
        try {
            // tower_switch_place_command_Job keeps its lower-case spelling in both the call and
            // the typeof; the two must match the declaration.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.TowerSwapSystem.tower_switch_place_command_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.TowerSwapSystem.tower_switch_place_command_Job));
        }
        try {
            // UnitTowerCollisionJob and BadTowerUnitsCleanupJob of TowerUnitSystem both use the
            // plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.TowerUnitSystem.UnitTowerCollisionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.TowerUnitSystem.UnitTowerCollisionJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.TowerUnitSystem.BadTowerUnitsCleanupJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.TowerUnitSystem.BadTowerUnitsCleanupJob));
        }
        try {
            // CleanFromCleanerJob of TreeCleanupSystem is an IJobParallelForDefer struct.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.TreeCleanupSystem.CleanFromCleanerJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.TreeCleanupSystem.CleanFromCleanerJob));
        }
        try {
            // JobChunkExtensions takes structs that implement IJobChunk, which are run once per
            // archetype chunk. MassDisbandJob of TwitchIntegrationSystem is one of the three
            // IJobChunk entries in this method.
            Unity.Entities.JobChunkExtensions.EarlyJobInit<Systems.TwitchIntegrationSystem.MassDisbandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.TwitchIntegrationSystem.MassDisbandJob));
        }
        try {
            // ProcessUndeadDisableJob and ProcessCurseSpreaderState of UndeadDisableTrackSystem
            // both implement IJobEntityBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.UndeadDisableTrackSystem.ProcessUndeadDisableJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.UndeadDisableTrackSystem.ProcessUndeadDisableJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.UndeadDisableTrackSystem.ProcessCurseSpreaderState>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.UndeadDisableTrackSystem.ProcessCurseSpreaderState));
        }
        try {
            // HandleBurialGroundsAutoConvertJob of UndeadPopulationSystem uses the plain batch
            // extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.UndeadPopulationSystem.HandleBurialGroundsAutoConvertJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.UndeadPopulationSystem.HandleBurialGroundsAutoConvertJob));
        }
        try {
            // CollisionJob of UnitCollisionSystem is the second IJobChunk entry and must keep that
            // interface for this call to compile.
            Unity.Entities.JobChunkExtensions.EarlyJobInit<Systems.UnitCollisionSystem.CollisionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.UnitCollisionSystem.CollisionJob));
        }
        try {
            // RemapNewWaveHoldersToWave belongs to WavesSpawnSystem, while the four entries after
            // it belong to WavesTrackSystem.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WavesSpawnSystem.RemapNewWaveHoldersToWave>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WavesSpawnSystem.RemapNewWaveHoldersToWave));
        }
        try {
            // FinalWaveTriggerHandleJob and WaveUnitsOutsideMapHandleJob are plain batch jobs of
            // WavesTrackSystem.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WavesTrackSystem.FinalWaveTriggerHandleJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WavesTrackSystem.FinalWaveTriggerHandleJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WavesTrackSystem.WaveUnitsOutsideMapHandleJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WavesTrackSystem.WaveUnitsOutsideMapHandleJob));
        }
        try {
            // CalculateCentersOfMass is the WavesTrackSystem job that implements
            // IJobParallelForDefer, so it uses the deferred extension.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.WavesTrackSystem.CalculateCentersOfMass>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WavesTrackSystem.CalculateCentersOfMass));
        }
        try {
            // ProcessWaveHolderStateJob returns to the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WavesTrackSystem.ProcessWaveHolderStateJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WavesTrackSystem.ProcessWaveHolderStateJob));
        }
        try {
            // ClearHighlightOnBuildingJob, HighlightWorkersJob and TrackHighlightMarkersStateJob
            // of WorkersHighlightSystem are all IJobEntityBatch structs.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersHighlightSystem.ClearHighlightOnBuildingJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersHighlightSystem.ClearHighlightOnBuildingJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersHighlightSystem.HighlightWorkersJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersHighlightSystem.HighlightWorkersJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersHighlightSystem.TrackHighlightMarkersStateJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersHighlightSystem.TrackHighlightMarkersStateJob));
        }
        try {
            // WorkLinkTrackSystem_LambdaJob_0_Job starts three index-aware entries for
            // WorkLinkTrackSystem.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.WorkLinkTrackSystem.WorkLinkTrackSystem_LambdaJob_0_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkLinkTrackSystem.WorkLinkTrackSystem_LambdaJob_0_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.WorkLinkTrackSystem.WorkLinkTrackSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkLinkTrackSystem.WorkLinkTrackSystem_LambdaJob_1_Job));
        }
        try {
            // WorkLinkTrackSystem_LambdaJob_2_Job is the last of the three WorkLinkTrackSystem
            // entries.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.WorkLinkTrackSystem.WorkLinkTrackSystem_LambdaJob_2_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkLinkTrackSystem.WorkLinkTrackSystem_LambdaJob_2_Job));
        }
        try {
            // ZombieSystem_HandleCemeteryDestroy_Job and the two ZombieSystem lambda jobs after it
            // all use JobEntityBatchIndexExtensions.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ZombieSystem.ZombieSystem_HandleCemeteryDestroy_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ZombieSystem.ZombieSystem_HandleCemeteryDestroy_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ZombieSystem.ZombieSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ZombieSystem.ZombieSystem_LambdaJob_1_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ZombieSystem.ZombieSystem_LambdaJob_2_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ZombieSystem.ZombieSystem_LambdaJob_2_Job));
        }
        try {
            // WorkersCleanupJob sits directly in the Systems.WorkersDistribution namespace, not
            // inside WorkersDistributionSystem like the two entries that follow.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersCleanupJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersCleanupJob));
        }
        try {
            // WorkerDistribution_HandleEmploymentChangeCommand_Job is nested in
            // WorkersDistributionSystem and implements IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionSystem.WorkerDistribution_HandleEmploymentChangeCommand_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionSystem.WorkerDistribution_HandleEmploymentChangeCommand_Job));
        }
        try {
            // WorkerDistribution_HandleWorkerPlaceDestroy_Job is the second index-aware
            // WorkersDistributionSystem entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionSystem.WorkerDistribution_HandleWorkerPlaceDestroy_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionSystem.WorkerDistribution_HandleWorkerPlaceDestroy_Job));
        }
        try {
            // WorkerDeliverySearchJob and WorkerDeliveryProcessJob sit in the
            // Systems.WorkersDeliverySystems namespace and use the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDeliverySystems.WorkerDeliverySearchJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDeliverySystems.WorkerDeliverySearchJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDeliverySystems.WorkerDeliveryProcessJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDeliverySystems.WorkerDeliveryProcessJob));
        }
        try {
            // WorkerDelivery_HandleRadiusChangeCommand_Job is nested in WorkersDeliverySystem and
            // is index-aware, as is the storage restriction job below.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.WorkersDeliverySystems.WorkersDeliverySystem.WorkerDelivery_HandleRadiusChangeCommand_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDeliverySystems.WorkersDeliverySystem.WorkerDelivery_HandleRadiusChangeCommand_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.WorkersDeliverySystems.WorkersDeliverySystem.WorkerDelivery_HandleStorageRestrictionCommand_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDeliverySystems.WorkersDeliverySystem.WorkerDelivery_HandleStorageRestrictionCommand_Job));
        }
        try {
            // BushRegrowJob sits directly in Systems.ResourceSystems and is an IJobEntityBatch
            // struct.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ResourceSystems.BushRegrowJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceSystems.BushRegrowJob));
        }
        try {
            // ResourceProduceJob of ResourceProduceSystem uses the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ResourceSystems.ResourceProduceSystem.ResourceProduceJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceSystems.ResourceProduceSystem.ResourceProduceJob));
        }
        try {
            // SelfProducerPauseJob and SelfResourceProduceJob of SelfResourceProduceSystem both
            // implement IJobEntityBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ResourceSystems.SelfResourceProduceSystem.SelfProducerPauseJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceSystems.SelfResourceProduceSystem.SelfProducerPauseJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ResourceSystems.SelfResourceProduceSystem.SelfResourceProduceJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceSystems.SelfResourceProduceSystem.SelfResourceProduceJob));
        }
        try {
            // MassUndeadSendCommandJob is the first of three UndeadCitizensConvertSystem entries;
            // only the middle one is index-aware.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ResourceSystems.UndeadCitizensConvertSystem.MassUndeadSendCommandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceSystems.UndeadCitizensConvertSystem.MassUndeadSendCommandJob));
        }
        try {
            // UndeadCitizenCancelConvertJob implements IJobEntityBatchWithIndex, unlike its
            // neighbours in the same system.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ResourceSystems.UndeadCitizensConvertSystem.UndeadCitizenCancelConvertJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceSystems.UndeadCitizensConvertSystem.UndeadCitizenCancelConvertJob));
        }
        try {
            // UndeadCitizenConvertJob uses the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ResourceSystems.UndeadCitizensConvertSystem.UndeadCitizenConvertJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ResourceSystems.UndeadCitizensConvertSystem.UndeadCitizenConvertJob));
        }
        try {
            // InnerMissionEventSystem_LambdaJob_11_Job is the only index-aware entry of
            // InnerMissionEventSystem; the eighteen lambda jobs numbered 12 to 29 that follow all
            // use JobEntityBatchExtensions.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_11_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_11_Job));
        }
        try {
            // InnerMissionEventSystem_LambdaJob_12_Job is the first plain batch entry of the
            // mission event run.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_12_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_12_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_13_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_13_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_14_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_14_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_15_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_15_Job));
        }
        try {
            // InnerMissionEventSystem_LambdaJob_16_Job keeps its own try/catch like the rest of
            // the run, so a failure anywhere among the numbered lambda jobs is confined to its
            // entry.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_16_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_16_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_17_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_17_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_18_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_18_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_19_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_19_Job));
        }
        try {
            // InnerMissionEventSystem_LambdaJob_20_Job continues the run of plain batch
            // registrations.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_20_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_20_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_21_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_21_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_22_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_22_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_23_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_23_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_24_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_24_Job));
        }
        try {
            // InnerMissionEventSystem_LambdaJob_25_Job is one of the numbered jobs prepared one by
            // one. Adding or removing a numbered job in that system requires adding or removing
            // its entry here.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_25_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_25_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_26_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_26_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_27_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_27_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_28_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_28_Job));
        }
        try {
            // InnerMissionEventSystem_LambdaJob_29_Job ends the run of numbered mission event
            // jobs.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_29_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.InnerMissionEventSystem.InnerMissionEventSystem_LambdaJob_29_Job));
        }
        try {
            // JobForID is nested in ObjectEventTriggerSystem under
            // Systems.MissionEventsSystems.Base and is an IJobEntityBatch struct.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.MissionEventsSystems.Base.ObjectEventTriggerSystem.JobForID>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.MissionEventsSystems.Base.ObjectEventTriggerSystem.JobForID));
        }
        try {
            // ProcessIndicatorRequestsJob sits directly in Systems.IndicatorsSystems and
            // implements IJobParallelForDefer.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.IndicatorsSystems.ProcessIndicatorRequestsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.ProcessIndicatorRequestsJob));
        }
        try {
            // Indicator_Cleanup_On_WinLose_Job opens four index-aware IndicatorsSystem entries.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.IndicatorsSystems.IndicatorsSystem.Indicator_Cleanup_On_WinLose_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.IndicatorsSystem.Indicator_Cleanup_On_WinLose_Job));
        }
        try {
            // Indicator_reference_Cleanup_On_WinLose_Job is a separate struct from the cleanup job
            // above and has its own entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.IndicatorsSystems.IndicatorsSystem.Indicator_reference_Cleanup_On_WinLose_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.IndicatorsSystem.Indicator_reference_Cleanup_On_WinLose_Job));
        }
        try {
            // Indicator_Request_Pre_Process_Job is the third IndicatorsSystem entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.IndicatorsSystems.IndicatorsSystem.Indicator_Request_Pre_Process_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.IndicatorsSystem.Indicator_Request_Pre_Process_Job));
        }
        try {
            // Indicator_Update_Position_Job is the fourth and last IndicatorsSystem entry.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.IndicatorsSystems.IndicatorsSystem.Indicator_Update_Position_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.IndicatorsSystem.Indicator_Update_Position_Job));
        }
        try {
            // CheckBuildersInRadius of RadiusIndicatorsHandlerSystem uses the plain batch
            // extension, while the next entry of the same system is index-aware.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.IndicatorsSystems.RadiusIndicatorsHandlerSystem.CheckBuildersInRadius>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.RadiusIndicatorsHandlerSystem.CheckBuildersInRadius));
        }
        try {
            // Indicator_PopulateBuildersAreasHashSet_Job implements IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.IndicatorsSystems.RadiusIndicatorsHandlerSystem.Indicator_PopulateBuildersAreasHashSet_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.RadiusIndicatorsHandlerSystem.Indicator_PopulateBuildersAreasHashSet_Job));
        }
        try {
            // handle_UI_indicators_left_commands_Job is plain batch while its right-hand
            // counterpart below is index-aware, so the two cannot share an extension class.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.IndicatorsSystems.UIIndicatorsSystem.handle_UI_indicators_left_commands_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.UIIndicatorsSystem.handle_UI_indicators_left_commands_Job));
        }
        try {
            // handle_UI_indicators_right_commands_Job uses JobEntityBatchIndexExtensions.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.IndicatorsSystems.UIIndicatorsSystem.handle_UI_indicators_right_commands_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.UIIndicatorsSystem.handle_UI_indicators_right_commands_Job));
        }
        try {
            // focus_info_property_worker_Job implements IJobEntityBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.IndicatorsSystems.UIIndicatorsSystem.focus_info_property_worker_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.UIIndicatorsSystem.focus_info_property_worker_Job));
        }
        try {
            // UI_Indicator_Request_Pre_Process_Job of UIIndicatorsSystem is a different type from
            // Indicator_Request_Pre_Process_Job of IndicatorsSystem and is index-aware.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.IndicatorsSystems.UIIndicatorsSystem.UI_Indicator_Request_Pre_Process_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.IndicatorsSystems.UIIndicatorsSystem.UI_Indicator_Request_Pre_Process_Job));
        }
        try {
            // GetBuildingMaxLevelJob opens thirty-six GameStateSystems entries, all using
            // JobEntityBatchExtensions, so every struct in this run must implement
            // IJobEntityBatch.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.GetBuildingMaxLevelJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.GetBuildingMaxLevelJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateBuildingLimitsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateBuildingLimitsJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateGatesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateGatesJob));
        }
        try {
            // UpdateStoragesJob is a GameStateSystems struct distinct from
            // ResourceUtility.UpdateResourceStorages near the top.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateStoragesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateStoragesJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdatePopulationJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdatePopulationJob));
        }
        try {
            // UpdateZombiePopulationJob is prepared independently of UpdatePopulationJob above.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateZombiePopulationJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateZombiePopulationJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateGlobalRepairStateJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateGlobalRepairStateJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateChunkChangesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateChunkChangesJob));
        }
        try {
            // FillRadiusesJob continues the GameStateSystems run.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.FillRadiusesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.FillRadiusesJob));
        }
        try {
            // UpdateCommonSelectionJob begins a long stretch of UpdateSelected jobs, each of which
            // is a separate struct with its own entry.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateCommonSelectionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateCommonSelectionJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedProducersJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedProducersJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedResourceGatheringBuildingsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedResourceGatheringBuildingsJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedStoragesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedStoragesJob));
        }
        try {
            // UpdateUndeadMaxPopulationJob sits among the UpdateSelected entries and follows the
            // same plain batch pattern.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateUndeadMaxPopulationJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateUndeadMaxPopulationJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedBurialJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedBurialJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedStallJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedStallJob));
        }
        try {
            // UpdateSelectedHousesJob continues the run of GameStateSystems registrations.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedHousesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedHousesJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedGatesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedGatesJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedWorkerBuildingsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedWorkerBuildingsJob));
        }
        try {
            // UpdateSelectedBuildingPriceJob continues the run of GameStateSystems registrations.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedBuildingPriceJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedBuildingPriceJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedWithIndicatorsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedWithIndicatorsJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedTowersJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedTowersJob));
        }
        try {
            // UpdateSelectedTrainersJob continues the run of GameStateSystems registrations.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedTrainersJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedTrainersJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedNextLevelJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedNextLevelJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedWorkRadiusJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedWorkRadiusJob));
        }
        try {
            // UpdateSelectedAffectorsJob continues the run of GameStateSystems registrations.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedAffectorsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedAffectorsJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedSpawnerJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedSpawnerJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedUnitsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedUnitsJob));
        }
        try {
            // UpdateSelectedOtherJob is the last of the UpdateSelected jobs in this run.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedOtherJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedOtherJob));
        }
        try {
            // StartCompleteBuildingsJob continues the plain batch run.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.StartCompleteBuildingsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.StartCompleteBuildingsJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSquadStateJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSquadStateJob));
        }
        try {
            // UpdateSelectedUnitRayStateJob and UpdateSelectedTowerRayStateJob are separate
            // structs prepared one after the other.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedUnitRayStateJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedUnitRayStateJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSelectedTowerRayStateJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSelectedTowerRayStateJob));
        }
        try {
            // UpdateSpreaderDataJob continues the plain batch run.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateSpreaderDataJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateSpreaderDataJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateAllowanceDataJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateAllowanceDataJob));
        }
        try {
            // UpdateZombieToBonesConvertRate is the thirty-sixth and last GameStateSystems entry.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.GameStateSystems.UpdateZombieToBonesConvertRate>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.GameStateSystems.UpdateZombieToBonesConvertRate));
        }
        try {
            // AttackPointCommandHandleJob opens eight FightSystems entries, from
            // AttackPointTrackSystem to ExplodedSystem, all as plain batch jobs.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.AttackPointTrackSystem.AttackPointCommandHandleJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.AttackPointTrackSystem.AttackPointCommandHandleJob));
        }
        try {
            // AttackSearchJob is the first of four AttackSearchSystem entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.AttackSearchSystem.AttackSearchJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.AttackSearchSystem.AttackSearchJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.AttackSearchSystem.AttackSearch_PopulateBuildingsMap_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.AttackSearchSystem.AttackSearch_PopulateBuildingsMap_Job));
        }
        try {
            // AttackSearch_PopulateUnitsMap_Job is a separate struct from the buildings map job
            // above.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.AttackSearchSystem.AttackSearch_PopulateUnitsMap_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.AttackSearchSystem.AttackSearch_PopulateUnitsMap_Job));
        }
        try {
            // Attack_Search_InconsistentStateCleanup_Job is registered under its name exactly as
            // declared.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.AttackSearchSystem.Attack_Search_InconsistentStateCleanup_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.AttackSearchSystem.Attack_Search_InconsistentStateCleanup_Job));
        }
        try {
            // DealMeleeDamageJob and DealRangeAttackJob sit in different systems and are prepared
            // independently.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.DealMeleeDamageSystem.DealMeleeDamageJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.DealMeleeDamageSystem.DealMeleeDamageJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.DealRangeAttackSystem.DealRangeAttackJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.DealRangeAttackSystem.DealRangeAttackJob));
        }
        try {
            // ExplodedTrackJob of ExplodedSystem closes the first FightSystems run.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.ExplodedSystem.ExplodedTrackJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.ExplodedSystem.ExplodedTrackJob));
        }
        try {
            // ProcessTriggered of ProjectileTrackSystem implements IJobParallelForDefer, as does
            // ProcessExploded below.
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.FightSystems.ProjectileTrackSystem.ProcessTriggered>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.ProjectileTrackSystem.ProcessTriggered));
        }
        try {
            Unity.Jobs.IJobParallelForDeferExtensions.EarlyJobInit<Systems.FightSystems.ProjectileTrackSystem.ProcessExploded>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.ProjectileTrackSystem.ProcessExploded));
        }
        try {
            // ProjectileFlyTrackJob uses the plain batch extension although it shares its system
            // with the deferred jobs above.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.ProjectileTrackSystem.ProjectileFlyTrackJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.ProjectileTrackSystem.ProjectileFlyTrackJob));
        }
        try {
            // Process_stuck_projectiles_Job is the index-aware entry of ProjectileTrackSystem.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.FightSystems.ProjectileTrackSystem.Process_stuck_projectiles_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.ProjectileTrackSystem.Process_stuck_projectiles_Job));
        }
        try {
            // projectile_build_single_map_Job and projectile_build_united_map_Job are both plain
            // batch jobs and keep their lower-case names.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.ProjectileTrackSystem.projectile_build_single_map_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.ProjectileTrackSystem.projectile_build_single_map_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.ProjectileTrackSystem.projectile_build_united_map_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.ProjectileTrackSystem.projectile_build_united_map_Job));
        }
        try {
            // Process_Stop_Hold_Job and StopHoldSystem_LambdaJob_1_Job of StopHoldSystem both
            // implement IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.FightSystems.StopHoldSystem.Process_Stop_Hold_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.StopHoldSystem.Process_Stop_Hold_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.FightSystems.StopHoldSystem.StopHoldSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.StopHoldSystem.StopHoldSystem_LambdaJob_1_Job));
        }
        try {
            // ProcessOilTrapVisualJob opens six TrapsSystem entries, all plain batch jobs.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.TrapsSystem.ProcessOilTrapVisualJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.TrapsSystem.ProcessOilTrapVisualJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.TrapsSystem.OilTrapProcessJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.TrapsSystem.OilTrapProcessJob));
        }
        try {
            // MineTrapProcessJob is the third TrapsSystem entry.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.TrapsSystem.MineTrapProcessJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.TrapsSystem.MineTrapProcessJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.TrapsSystem.SpikeTrapProcessJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.TrapsSystem.SpikeTrapProcessJob));
        }
        try {
            // Traps_construct_enemies_map_Job and Traps_construct_friendly_map_Job are separate
            // structs with separate entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.TrapsSystem.Traps_construct_enemies_map_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.TrapsSystem.Traps_construct_enemies_map_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.TrapsSystem.Traps_construct_friendly_map_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.TrapsSystem.Traps_construct_friendly_map_Job));
        }
        try {
            // PrepareFormationJob opens six UnitCommandSystem entries, all using
            // JobEntityBatchExtensions.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.UnitCommandSystem.PrepareFormationJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitCommandSystem.PrepareFormationJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.UnitCommandSystem.PrepareTowerFormationOutJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitCommandSystem.PrepareTowerFormationOutJob));
        }
        try {
            // TowerFormationOutJob is a different struct from PrepareTowerFormationOutJob above
            // and is prepared separately.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.UnitCommandSystem.TowerFormationOutJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitCommandSystem.TowerFormationOutJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.UnitCommandSystem.TowerCastHealJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitCommandSystem.TowerCastHealJob));
        }
        try {
            // TowerAttackTargetJob continues the UnitCommandSystem group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.UnitCommandSystem.TowerAttackTargetJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitCommandSystem.TowerAttackTargetJob));
        }
        try {
            // QueueCommandJob closes the UnitCommandSystem group.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.UnitCommandSystem.QueueCommandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitCommandSystem.QueueCommandJob));
        }
        try {
            // UnitDefendSwitchSystem_LambdaJob_0_Job and _1_Job both implement
            // IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.FightSystems.UnitDefendSwitchSystem.UnitDefendSwitchSystem_LambdaJob_0_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitDefendSwitchSystem.UnitDefendSwitchSystem_LambdaJob_0_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.FightSystems.UnitDefendSwitchSystem.UnitDefendSwitchSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitDefendSwitchSystem.UnitDefendSwitchSystem_LambdaJob_1_Job));
        }
        try {
            // ProcessFightStateChangeJob of UnitsFightStateSwitchSystem uses the plain batch
            // extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.UnitsFightStateSwitchSystem.ProcessFightStateChangeJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.UnitsFightStateSwitchSystem.ProcessFightStateChangeJob));
        }
        try {
            // BranderExplosionCheckJob opens sixteen entries under FightSystems.SkillSystems,
            // spread over several skill systems, all as plain batch jobs.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.BranderSkillSystem.BranderExplosionCheckJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.BranderSkillSystem.BranderExplosionCheckJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.CocoonSkillSystem.CocoonSkillJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.CocoonSkillSystem.CocoonSkillJob));
        }
        try {
            // EnemyResurrectionSkillJob is registered independently of the player resurrection
            // jobs further down.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.EnemyResurrectionSkillSystem.EnemyResurrectionSkillJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.EnemyResurrectionSkillSystem.EnemyResurrectionSkillJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.LastStandSkillSystem.FinalStandCheckJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.LastStandSkillSystem.FinalStandCheckJob));
        }
        try {
            // MassHealCommandJob and MassHealSkillJob are two structs of MassHealSkillSystem, each
            // with its own entry.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.MassHealSkillSystem.MassHealCommandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.MassHealSkillSystem.MassHealCommandJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.MassHealSkillSystem.MassHealSkillJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.MassHealSkillSystem.MassHealSkillJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.MeteorCastSkillSystem.MeteorCastSkillJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.MeteorCastSkillSystem.MeteorCastSkillJob));
        }
        try {
            // PlayerResurrectionAutoConvertCommandJob is the first of three
            // PlayerResurrectionSkillSystem entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.PlayerResurrectionSkillSystem.PlayerResurrectionAutoConvertCommandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.PlayerResurrectionSkillSystem.PlayerResurrectionAutoConvertCommandJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.PlayerResurrectionSkillSystem.PlayerResurrectionCommandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.PlayerResurrectionSkillSystem.PlayerResurrectionCommandJob));
        }
        try {
            // PlayerResurrectionSkillJob closes the PlayerResurrectionSkillSystem entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.PlayerResurrectionSkillSystem.PlayerResurrectionSkillJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.PlayerResurrectionSkillSystem.PlayerResurrectionSkillJob));
        }
        try {
            // ProcessAutoCastCommandJob starts three non-generic SkillsCooldownTracker entries;
            // the generic cooldown jobs of that type are registered at the end of the method.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.ProcessAutoCastCommandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.ProcessAutoCastCommandJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.ProcessRageCommandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.ProcessRageCommandJob));
        }
        try {
            // GeneralSkillsCooldownJob is the last non-generic SkillsCooldownTracker entry.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.GeneralSkillsCooldownJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.GeneralSkillsCooldownJob));
        }
        try {
            // PlayerSummonCommandJob and SummonSkillJob are the two SummonSkillSystem entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SummonSkillSystem.PlayerSummonCommandJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SummonSkillSystem.PlayerSummonCommandJob));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SummonSkillSystem.SummonSkillJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SummonSkillSystem.SummonSkillJob));
        }
        try {
            // UnblockSkillWithHealthJob of UnblockSkillsPerUnit ends the skill system run.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.UnblockSkillsPerUnit.UnblockSkillWithHealthJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.UnblockSkillsPerUnit.UnblockSkillWithHealthJob));
        }
        try {
            // TrackHideInFogBarsJob of BarDrawSystem under Systems.DrawSystems uses the plain
            // batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.DrawSystems.BarDrawSystem.TrackHideInFogBarsJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DrawSystems.BarDrawSystem.TrackHideInFogBarsJob));
        }
        try {
            // Gather_Projectiles_Data_Job of TrailsDrawSystem implements IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.DrawSystems.TrailsDrawSystem.Gather_Projectiles_Data_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.DrawSystems.TrailsDrawSystem.Gather_Projectiles_Data_Job));
        }
        try {
            // Construction_BuildingQueueUpCommand_job_Job is the plain batch entry of
            // BuildingConstructionCommandsTrackSystem; the six Construction_Handle jobs after it
            // are index-aware.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_BuildingQueueUpCommand_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_BuildingQueueUpCommand_job_Job));
        }
        try {
            // Construction_HandleCancelUpgradeCommand_job_Job uses JobEntityBatchIndexExtensions.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleCancelUpgradeCommand_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleCancelUpgradeCommand_job_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleDestroyCommand_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleDestroyCommand_job_Job));
        }
        try {
            // Construction_HandleAutoRepairCommand_job_Job and the Global variant further down are
            // distinct structs with separate entries.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleAutoRepairCommand_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleAutoRepairCommand_job_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleRepairCommand_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleRepairCommand_job_Job));
        }
        try {
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleConstructionPauseCommand_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleConstructionPauseCommand_job_Job));
        }
        try {
            // Construction_HandleGlobalAutoRepairCommand_job_Job closes the six index-aware
            // construction command entries.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleGlobalAutoRepairCommand_job_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.BuildingConstructionCommandsTrackSystem.Construction_HandleGlobalAutoRepairCommand_job_Job));
        }
        try {
            // BuildDrawTrapJob is nested two levels deep, inside ConstructionDrawTrapsMode within
            // ConstructionSystem, and the whole chain must match in both the call and the typeof.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ConstructionSystems.ConstructionSystem.ConstructionDrawTrapsMode.BuildDrawTrapJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.ConstructionSystem.ConstructionDrawTrapsMode.BuildDrawTrapJob));
        }
        try {
            // ConstructionSystem_LambdaJob_0_Job to _2_Job are three plain batch entries of
            // ConstructionSystem.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ConstructionSystems.ConstructionSystem.ConstructionSystem_LambdaJob_0_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.ConstructionSystem.ConstructionSystem_LambdaJob_0_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ConstructionSystems.ConstructionSystem.ConstructionSystem_LambdaJob_1_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.ConstructionSystem.ConstructionSystem_LambdaJob_1_Job));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ConstructionSystems.ConstructionSystem.ConstructionSystem_LambdaJob_2_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.ConstructionSystem.ConstructionSystem_LambdaJob_2_Job));
        }
        try {
            // ProcessConstructionChangesJob sits directly in Systems.ConstructionSystems, not
            // inside any system type.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ConstructionSystems.ProcessConstructionChangesJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.ProcessConstructionChangesJob));
        }
        try {
            // UnitToTowerRemapJob of ConstructionProcessTrackSystem implements
            // IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.ConstructionSystems.ConstructionProcessTrackSystem.UnitToTowerRemapJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.ConstructionProcessTrackSystem.UnitToTowerRemapJob));
        }
        try {
            // SelfConstructionJob of SelfConstructionSystem uses the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.ConstructionSystems.SelfConstructionSystem.SelfConstructionJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.ConstructionSystems.SelfConstructionSystem.SelfConstructionJob));
        }
        try {
            // AnimalsBoidSimulationJob is the third IJobChunk entry and goes through
            // JobChunkExtensions.
            Unity.Entities.JobChunkExtensions.EarlyJobInit<Systems.AnimalsSystems.AnimalsBoidsSimulationSystem.AnimalsBoidSimulationJob>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.AnimalsSystems.AnimalsBoidsSimulationSystem.AnimalsBoidSimulationJob));
        }
        try {
            // Animals_Boid_Build_Fear_Affectors_Map_Job is plain batch, while
            // Animals_Boid_Build_Map_Collect_Fear_Affectors_Job below is index-aware.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.AnimalsSystems.AnimalsBoidsSimulationSystem.Animals_Boid_Build_Fear_Affectors_Map_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.AnimalsSystems.AnimalsBoidsSimulationSystem.Animals_Boid_Build_Fear_Affectors_Map_Job));
        }
        try {
            // Animals_Boid_Build_Map_Collect_Fear_Affectors_Job uses
            // JobEntityBatchIndexExtensions.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.AnimalsSystems.AnimalsBoidsSimulationSystem.Animals_Boid_Build_Map_Collect_Fear_Affectors_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.AnimalsSystems.AnimalsBoidsSimulationSystem.Animals_Boid_Build_Map_Collect_Fear_Affectors_Job));
        }
        try {
            // Fly_Animals_Simulation_Job of AnimalsSimpleSimulationSystem implements
            // IJobEntityBatchWithIndex.
            Unity.Entities.JobEntityBatchIndexExtensions.EarlyJobInit<Systems.AnimalsSystems.AnimalsSimpleSimulationSystem.Fly_Animals_Simulation_Job>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.AnimalsSystems.AnimalsSimpleSimulationSystem.Fly_Animals_Simulation_Job));
        }
        try {
            // WorkersDistributionJob is generic, and reflection data belongs to each closed type.
            // Each type argument therefore gets its own entry, starting with Components.Forester.
            // An instantiation with a type argument not listed in this method is not prepared
            // here.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Forester>>();
        } catch (System.Exception ex) {
            // The catch names the closed generic type, so a report shows which type argument
            // failed.
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Forester>));
        }
        try {
            // WorkersDistributionJob closed over Components.Builder is a separate type from the
            // Forester one and is prepared by its own call.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Builder>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Builder>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Gravedigger>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Gravedigger>));
        }
        try {
            // WorkersDistributionJob closed over Components.Woodcutter continues the per-argument
            // entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Woodcutter>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Woodcutter>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.BerryPicker>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.BerryPicker>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Steelmaker>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Steelmaker>));
        }
        try {
            // WorkersDistributionJob closed over Components.SoulBlacksmith continues the
            // per-argument entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.SoulBlacksmith>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.SoulBlacksmith>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Farmer>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Farmer>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Fisher>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Fisher>));
        }
        try {
            // WorkersDistributionJob closed over Components.InnKeeper continues the per-argument
            // entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.InnKeeper>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.InnKeeper>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.WorkShopWorker>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.WorkShopWorker>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.StoneCutter>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.StoneCutter>));
        }
        try {
            // WorkersDistributionJob closed over Components.Doctor continues the per-argument
            // entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Doctor>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Doctor>));
        }
        try {
            // WorkersDistributionJob closed over Components.Researcher is the fourteenth and last
            // instantiation listed.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.WorkersDistribution.WorkersDistributionJob<Components.Researcher>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.WorkersDistribution.WorkersDistributionJob<Components.Researcher>));
        }
        try {
            // SkillsCooldownTracker has two generic job structs, TrackCooldownActiveSkill and
            // TrackCooldownSkill. Each closed pairing needs its own entry; this one is
            // TrackCooldownActiveSkill over BerserkSkillData.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.BerserkSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.BerserkSkillData>));
        }
        try {
            // TrackCooldownSkill over HealSkillData is a different generic struct from
            // TrackCooldownActiveSkill, though both use the plain batch extension.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.HealSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.HealSkillData>));
        }
        try {
            // TrackCooldownSkill over MassHealSkillData is its own closed type.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.MassHealSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.MassHealSkillData>));
        }
        try {
            // TrackCooldownSkill over BranderExplodeSkillData continues the cooldown entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.BranderExplodeSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.BranderExplodeSkillData>));
        }
        try {
            // TrackCooldownActiveSkill over RageSkillData is the second active-skill pairing.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.RageSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.RageSkillData>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.LastStandSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.LastStandSkillData>));
        }
        try {
            // TrackCooldownSkill over SummonSkillData continues the cooldown entries.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.SummonSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.SummonSkillData>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.EnemyResurrectionSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.EnemyResurrectionSkillData>));
        }
        try {
            // TrackCooldownSkill over PlayerResurrectionSkillData is separate from the
            // EnemyResurrectionSkillData pairing above.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.PlayerResurrectionSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.PlayerResurrectionSkillData>));
        }
        try {
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.MeteorCastSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.MeteorCastSkillData>));
        }
        try {
            // TrackCooldownSkill over CocoonSkillData is the ninth and last TrackCooldownSkill
            // pairing.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.CocoonSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownSkill<Components.Skills.CocoonSkillData>));
        }
        try {
            // TrackCooldownActiveSkill over SpeedsSkillData continues the active-skill pairings.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.SpeedsSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.SpeedsSkillData>));
        }
        try {
            // TrackCooldownActiveSkill over HorseDoseSkillData continues the active-skill
            // pairings.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.HorseDoseSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.HorseDoseSkillData>));
        }
        try {
            // TrackCooldownActiveSkill over ExplosiveArrowsSkillData is the final entry; after its
            // catch the method returns, whether or not any entry failed.
            Unity.Entities.JobEntityBatchExtensions.EarlyJobInit<Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.ExplosiveArrowsSkillData>>();
        } catch (System.Exception ex) {
            Unity.Jobs.EarlyInitHelpers.JobReflectionDataCreationFailed(ex, typeof(Systems.FightSystems.SkillSystems.SkillsCooldownTracker.TrackCooldownActiveSkill<Components.Skills.ExplosiveArrowsSkillData>));
        }
    }
}
