/*
 * Keeps at most one window from a list open: opening one closes the others and every menu popup,
 * and a left click outside the open window closes them all.
 */
using System.Collections.Generic;
using UnityEngine;
using RalmeTor.Studio.UI;

public class WindowMenu : MonoBehaviour
{
	public List<GameObject> window;

	/// <summary>
	/// -1 means no window is open, so Update skips the click check.
	/// </summary>
	private int actual_active = -1;

	private bool isUsed;

	public List<Menu> menus;

	// Start is called before the first frame update
	void Start()
	{

	}

	// Update is called once per frame
	void Update()
	{
		if (actual_active >= 0)
			if (Input.GetMouseButtonDown(0))
			{
				// Only the open window's rectangle is tested; a click inside it keeps the window
				// open.
				if (!RectTransformUtility.RectangleContainsScreenPoint(window[actual_active].GetComponent<RectTransform>(), Input.mousePosition))
				{
					CloseAllWindow();
					actual_active = -1;
				}
			}
	}

	public void CloseAllWindow()
	{
		foreach (GameObject go in window)
		{
			go.SetActive(false);
		}
	}

	public void ClossAllPoppup()
	{
		foreach (Menu go in menus)
		{
			go.CloseAllPopups();
		}
	}

	public void OpenPoppup(int nb)
	{

		CloseAllWindow();
		ClossAllPoppup();
		window[nb].SetActive(true);
		actual_active = nb;
	}
}
