/*
 * Provides public, parameterless methods that each ask AudioManager to play one notification
 * sound. Because they take no arguments, each one can be bound to a button or an event to trigger
 * that notification on demand.
 */
using Audio;
using UnityEngine;


public class soundTest : MonoBehaviour
{
    /// <summary>
    /// Each method only forwards its event type, and whether a sound actually plays is decided
    /// inside TryPlayNotification.
    /// </summary>
    public void PlayWave()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.WaveAttack);
    }
    public void PlayWaveAttackHuge()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.WaveAttackHuge);
    }
    public void PlayWaveAttackLast()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.WaveAttackLast);
    }
    public void PlayWaveAttackAllSide()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.WaveAttackAllSide);
    }
    public void PlayResearchComplete()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.ResearchComplete);
    }
    public void PlayTownhallDestroy()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.TownhallDestroy);
    }
    public void PlayCivilianBuildingUnderAttack()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.CivilianBuildingUnderAttack);
    }
    public void PlayCitizenUnderAttack()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.CitizenUnderAttack);
    }
    public void PlayUnitUnderAttack()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.UnitUnderAttack);
    }
    /// <summary>
    /// Plays the WallsBuildingUnderAttack type rather than a type named after military buildings.
    /// </summary>
    public void PlayMilitaryBuildingUnderAttack()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.WallsBuildingUnderAttack);
    }
    /// <summary>
    /// Hungry, Homeless and Disease follow the same single-call pattern as the attack notifications
    /// above.
    /// </summary>
    public void PlayHungry()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.Hungry);
    }
    public void PlayHomeless()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.Homeless);
    }
    public void PlayDisease()
    {
        AudioManager.TryPlayNotification(NotificationAudioEventType.Disease);
    }
}
