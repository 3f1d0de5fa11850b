/*
 * Shows a GUI box with DisplayText near the pointer after it has hovered over this UI element for
 * more than 1.5 seconds, and hides it when the pointer leaves.
 */
using UnityEngine;
using UnityEngine.EventSystems;

using UnityEngine.UI;

public class GUITooltip : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{

	Rect myrect;

	public string DisplayText;

	bool active = false;

	float deltaT;

	// Use this for initialization
	void Start()
	{
		myrect = new Rect(50, 50, 50, 20);

	}



	//ToolTipGUI
	void OnGUI()
	{

		deltaT += Time.deltaTime;

		if (active && deltaT > 1.5) GUI.Box(myrect, DisplayText);
	}

	public void OnPointerEnter(PointerEventData eventData)
	{
		deltaT = 0;
		myrect = new Rect();
		// GUI coordinates count y from the top, so the mouse y is flipped; the width allows 8
		// pixels per character, so 10 characters give 80.
		myrect.x = Input.mousePosition.x + 25;
		myrect.y = Screen.height - Input.mousePosition.y;
		myrect.width = DisplayText.Length * 8;
		myrect.height = 25;
		active = true;
	}

	public void OnPointerExit(PointerEventData eventData)
	{
		active = false;

	}
}
