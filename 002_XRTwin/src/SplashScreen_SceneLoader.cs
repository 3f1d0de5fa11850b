using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Video;

public class SplashScreen_SceneLoader : MonoBehaviour
{
    [SerializeField] private VideoPlayer m_videoPlayerLogo = default;
    [SerializeField] private VideoPlayer m_videoPlayerBG = default;
    [SerializeField] private RawImageFader m_imageFaderStart = default;
    [SerializeField] private RawImageFader m_imageFaderEnd = default;
    AsyncOperation m_asyncLoad;

    [Range(0.2f, 2f)]
    [SerializeField] float m_startBlackScreenDelay = default;
    [SerializeField] float m_startLogoDelay = default;

    private void Awake()
    {
        // A zero delay from the inspector falls back to one second.
        if (m_startBlackScreenDelay == 0) m_startBlackScreenDelay = 1;
        m_videoPlayerBG.targetTexture.Release();
        m_videoPlayerLogo.targetTexture.Release();
    }

    // Start is called before the first frame update
    IEnumerator Start()
    {
        //Prepare videos to play
        m_videoPlayerBG.Prepare();
        m_videoPlayerLogo.Prepare();
        while (!m_videoPlayerBG.isPrepared && !m_videoPlayerLogo.isPrepared) yield return null;


        //Start playing bg
        m_videoPlayerBG.Play();

        //Wait a bit and start fully transparent
        yield return new WaitForSeconds(m_startBlackScreenDelay);

        //Start fading out background
        m_imageFaderStart.StartSwitchColor();

        //Wait a bit and start video
        yield return new WaitForSeconds(m_startLogoDelay);

        //Link end of video event
        m_videoPlayerLogo.loopPointReached += OnEndVideo;

        // The end handler is linked before Play, so the end of the logo video cannot be missed.
        m_videoPlayerLogo.Play();

        //Load other scene in background
        m_asyncLoad = SceneManager.LoadSceneAsync("MainScene", LoadSceneMode.Additive);
        // The main scene loads additively but stays inactive until the logo video ends.
        m_asyncLoad.allowSceneActivation = false;
    }

    private void OnEndVideo(VideoPlayer p_player)
    {
        StartCoroutine(iOnEndVideo());
    }

    private IEnumerator iOnEndVideo()
    {
        //Start loading background the main scene while still fading to black.
        m_asyncLoad.allowSceneActivation = true;

        // The background keeps playing until the main scene is fully in.
        while (!m_asyncLoad.isDone)
            yield return null;

        //Stop playing video as new scene is loaded
        m_videoPlayerBG.Stop();

        FadeToBlack();
    }

    private void FadeToBlack()
    {
        //fade to full back then load menu
        m_imageFaderEnd.EndSwitchAction += FadeToMenu;
        m_imageFaderEnd.StartSwitchColor();
    }

    /// <summary>
    /// Second fade step: every sibling of the end fader is destroyed, the fader switches back, and
    /// its end unloads the active scene.
    /// </summary>
    private void FadeToMenu()
    {
        // Unsubscribing first keeps this step from running again when the next switch ends.
        m_imageFaderEnd.EndSwitchAction -= FadeToMenu;

        //change to background
        foreach (Transform child in m_imageFaderEnd.transform.parent)
            if (child != m_imageFaderEnd.transform) Destroy(child.gameObject);
        m_imageFaderEnd.EndSwitchAction += UnloadScene;
        m_imageFaderEnd.StartSwitchColor();        
    }

    private void UnloadScene()
    {
        m_imageFaderEnd.EndSwitchAction -= UnloadScene;
        // Only the active scene is unloaded; the main scene loaded additively remains.
        SceneManager.UnloadSceneAsync(SceneManager.GetActiveScene());
    }
}
