/*
 * Colours a voxel's renderer: a highlight turns it red and then fades halfway back toward its
 * stored colour each frame, while a disabled box stays cyan.
 */
using System;
using UnityEngine;

public class VoxelBox : MonoBehaviour {

    public int Index;
    public bool Disabled { get; private set; }

    private Color original;
    private bool skipAFrame;

    void Awake()
    {
        original = HSV.MutateV(renderer.material.color, 0.03f);
    }

	public void ShowHighlight () 
    {
        // Lets the red survive one Update before fading starts.
        skipAFrame = true;
        renderer.material.color = Color.red.seta(original.a);
    }

    public void Disable()
    {
        Disabled = true;
        renderer.material.color = Color.cyan.seta(original.a).setv(0.5f);
    }

    void Update()
    {
        if (skipAFrame)
        {
            skipAFrame = false;
            return;
        }

        if(!Disabled)
            renderer.material.color = 0.5f*renderer.material.color + 0.5f*original;
    }
}
