using UnityEngine;

/// <summary>
/// Whether the controls overlay shows; a key toggles it.
/// </summary>
public class Controls : MonoBehaviour
{
    public static bool showControls = true;

    void Update()
    {
        if (Input.GetKeyDown("h"))
            showControls = !showControls;
    }
}
