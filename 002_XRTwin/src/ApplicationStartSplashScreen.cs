/*
 * Plays the attached video on start and loads the start scene through ApplicationManager once
 * playback has stopped, with the check held off for the first second.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Video;
using RalmeTor.Studio;

public class ApplicationStartSplashScreen : MonoBehaviour
{

	private VideoPlayer video;
	private bool started;

	void Awake()
	{
		video = GetComponent<VideoPlayer>();
		video.Play();
		StartCoroutine(WaitAndStart());
	}

	private IEnumerator WaitAndStart()
	{
		// Until this flag is set, Update ignores isPlaying, so a video that has not yet begun
		// playing is not taken as finished.
		yield return new WaitForSeconds(1f);
		started = true;
	}

	// Update is called once per frame
	void Update()
	{
		if (started && !video.isPlaying)
		{
			ApplicationManager.LoadStartScene();
		}
	}
}
