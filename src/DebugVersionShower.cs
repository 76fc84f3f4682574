/*
 * Writes the application version into the referenced UI Text on start.
 */
using UnityEngine;
using UnityEngine.UI;

public class DebugVersionShower : MonoBehaviour
{
    public Text textRef;
    
    private void Start()
    {
        textRef.text = Application.version;
    }
}
