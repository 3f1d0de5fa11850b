/*
 * A Unity component that caches the scene's PlayerManager in Awake and exposes public entry points
 * for attaching, scanning and showing body parts.
 */
using System;
using Supercyan.FreeVoxelPeople;
using UnityEngine;
using PlayerSubject = RalmeTor.Core.PlayerSubject;
using xsm;
using cs;
using System.Threading.Tasks;

namespace RalmeTor.Studio
{
public class PlayerAttach : MonoBehaviour
{
    public bool calibrateBeforeAttach = true;
    PlayerManager playerManager;
    void Awake()
    {
        playerManager = FindObjectOfType<PlayerManager>();
    }
    /// <summary>
    /// Because this is async void, callers cannot await it.
    /// </summary>
    public async void AttachOrDetach()
    {
        // Task.FromResult gives an already finished task, so this await goes on without yielding.
        await Task.FromResult(0);
    }

    void Attach()
    {
    }

    void Detach()
    {
    }

    void Calibrate()
    {
    }

    public void ScanZedMorphology()
    {
    }

    public void ScanKinectMorphology()
    {
    }

    public void ShowFullBody(bool show)
    {
    }

    public void ShowUpperBody(bool show)
    {
    }

    public void ShowLowerBody(bool show)
    {
    }

}
}
