/*
 * Eases this object's light intensity toward 0 during EDIT state, otherwise toward 1.
 */
using UnityEngine;

public class ModeChecker : MonoBehaviour
{
    private Light l;
    void Start()
    {
        l = GetComponent<Light>();
    }

    void Update()
    {
        if (InterfaceManager.instance.state == InterfaceManager.INTERFACE_STATE.EDIT)
        {
            // Closes min(1, 2·deltaTime) of the gap per frame.
            l.intensity += -l.intensity * Mathf.Min(1, 2 * Time.deltaTime);
        }
        else
        {
            l.intensity += (1-l.intensity) * Mathf.Min(1, 2 * Time.deltaTime);
        }
    }
}
