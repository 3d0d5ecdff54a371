/*
 * Fades this object's sprite alpha toward 1 while Controls.showControls is set and toward 0
 * otherwise, snapping straight there on enable.
 */
using UnityEngine;

public class ControlsChecker : MonoBehaviour
{
    private SpriteRenderer sr;

    void Awake()
    {
        sr = GetComponent<SpriteRenderer>();
    }

    void OnEnable()
    {
        if (sr != null)
            sr.color = sr.color.seta(Controls.showControls ? 1f : 0f);
    }

    void Update()
    {
        if (sr == null) return;

        float target = Controls.showControls ? 1f : 0f;
        // Each frame closes min(1, 20·deltaTime) of the gap, e.g. a third at 60 fps; the cap stops
        // long frames overshooting.
        sr.color = sr.color.seta(sr.color.a + Mathf.Min(1,20*Time.deltaTime)*(target - sr.color.a));
    }
}
