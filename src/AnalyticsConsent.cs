using Unity.Services.Analytics;
using UnityEngine;

/// <summary>
/// Компонент для окна согласия на сбор аналитики
/// </summary>
public class AnalyticsConsent : MonoBehaviour
{
    private Canvas _canvas;

    private void Awake()
    {
    }

    /// <summary>
    /// Согласиться со сбором аналитики
    /// </summary>
    public void GiveConsent()
    {
        // The stored value marks the choice: 1 for consent, 2 for refusal.
        PlayerPrefs.SetInt("analytics_consent_taken", 1);
        AnalyticsService.Instance.StartDataCollection();
        gameObject.SetActive(false);
    }

    /// <summary>
    /// Отказаться от сбора аналитики
    /// </summary>
    public void RevokeConsent()
    {
        PlayerPrefs.SetInt("analytics_consent_taken", 2);
        gameObject.SetActive(false);
    }
}
