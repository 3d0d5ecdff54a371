using UnityEngine;

/// <summary>
/// The interface's mode, EDIT while the brush is editing.
/// </summary>
public class InterfaceManager : MonoBehaviour
{
    public enum INTERFACE_STATE { VIEW, EDIT }

    public static InterfaceManager instance;

    public INTERFACE_STATE state;
    public VesselBrush brush;

    void Awake()
    {
        instance = this;
    }

    void Update()
    {
        state = brush.IsEditing ? INTERFACE_STATE.EDIT : INTERFACE_STATE.VIEW;
    }
}
