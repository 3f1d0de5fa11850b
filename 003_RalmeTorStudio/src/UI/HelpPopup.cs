/*
 * Builds a help legend for a popup. It collects every Button under the configured menus, then
 * places one entry per button in a two-column grid under the container, pairing a caption with a
 * copy of the button's image, text or sprite. CleanupHelp must run before GenerateHelp so old
 * entries are removed. CreateHelpButtonList must also run before it, because GenerateHelp reads
 * only the buttons list. After laying out the entries, it resizes the popup, its container and its
 * BoxCollider2D to fit the number of rows.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace RalmeTor.Studio.UI
{
    public class HelpPopup : Popup
    {
        /// <summary>
        /// Any entry may be null; CreateHelpButtonList skips it.
        /// </summary>
        [Tooltip("Transform containing the buttons for the research")]
        public Transform[] menus;

        [Tooltip("Root transform that will contain all the legends")]
        public Transform container;

        [Tooltip("Font used for the captions")]
        public Font font;

        /// <summary>
        /// Local position of the first entry; later entries are offset from it by widthSpan and
        /// heightSpan.
        /// </summary>
        [Tooltip("Initial position wrt to container position")]
        public Vector3 position;

        /// <summary>
        /// May be negative so that rows stack downwards; the size calculation in GenerateHelp uses
        /// its absolute value.
        /// </summary>
        [Tooltip ("vertical span between two labels")]
        public int heightSpan;
        [Tooltip ("horizontal span between two labels")]
        public int widthSpan;

        /// <summary>
        /// When true, OpenPopup rebuilds the whole legend every time the popup opens.
        /// </summary>
        public bool generateWhenOpening;

        /// <summary>
        /// Pairs each button's Image with its GameObject name, which becomes the entry's object
        /// name and the fallback caption.
        /// </summary>
        [SerializeField]
        List<Tuple<Image, string>> buttons = new List<Tuple<Image, string>>(); 

        // Open the popup
        public override void OpenPopup ()
        {
            if (generateWhenOpening)
            {
                CleanupHelp();
                CreateHelpButtonList();
                GenerateHelp();
            }

            base.OpenPopup();
        }
        
        public void CreateHelpButtonList() {
            // Cleared first so repeated calls do not add the same buttons twice.
            buttons.Clear();

            foreach(Transform menu in menus) {
                // Buttons are gathered from the menu and all its children in hierarchy order, and
                // that order sets the order of the grid.
                Button[] menuButtons = menu?.GetComponentsInChildren<Button>();
                if (menuButtons != null) {
                    foreach (var button in menuButtons) {
                        buttons.Add(Tuple.Create(button.GetComponent<Image>(), button.name));
                    }
                }
            }
        }

        public void CleanupHelp()
        {
            // Always removes child 0, stopping once the container is empty or after 100 removals.
            // DestroyImmediate lowers childCount at once; a deferred Destroy would leave the same
            // child at index 0 on every pass.
            for (int i = 100; container.transform.childCount > 0 && i > 0; --i)
            {
                DestroyImmediate(container.transform.GetChild(0).gameObject);
            }
        }

        public void GenerateHelp()
        {
            // resize popup to button list size
            Vector2 size = GetComponent<RectTransform>().sizeDelta;
            // Height is the number of rows times the row span plus a margin. For example, 5
            // buttons with heightSpan -90 and position.y -100 give 3 rows, so 270 + 160 + 55 =
            // 485; the container below gets 270 + 20 + 55 = 345.
            GetComponent<RectTransform>().sizeDelta = new Vector2 (size.x, Mathf.Ceil(buttons.Count / 2f) * Mathf.Abs(heightSpan) + 160 - (45+position.y));
            
            size = container.GetComponent<RectTransform>().sizeDelta;
            container.GetComponent<RectTransform>().sizeDelta = new Vector2 (size.x, Mathf.Ceil(buttons.Count / 2f) * Mathf.Abs(heightSpan) + 20 - (45+position.y));


            int labelNumber = 0;
            foreach(var button in buttons) {
                ButtonLabel buttonLabel = button.Item1.GetComponent<ButtonLabel>();
                // container
                GameObject newLabelObj = new GameObject(button.Item2, typeof(RectTransform));
                newLabelObj.layer=5; //UI layer
                newLabelObj.transform.SetParent(container);
                newLabelObj.GetComponent<RectTransform>().anchorMin = new Vector2(0, 1);
                newLabelObj.GetComponent<RectTransform>().anchorMax = new Vector2(0, 1);
                // Even indices go to the first column and odd indices to the second; index 3 lands
                // at position + (widthSpan, heightSpan).
                newLabelObj.transform.localPosition = position + new Vector3((labelNumber%2)*widthSpan, (labelNumber/2)*heightSpan,0);
                newLabelObj.transform.localScale = new Vector3(1,1,1);

                //label
                GameObject label = new GameObject("Text", typeof(RectTransform)){
                    layer = 5
                };
                label.transform.SetParent (newLabelObj.transform);
                label.GetComponent<RectTransform>().anchorMin = new Vector2(0,1);
                label.GetComponent<RectTransform>().anchorMax = new Vector2(0,1);
                label.GetComponent<RectTransform>().pivot = new Vector2(0,1);
                label.GetComponent<RectTransform>().sizeDelta = new Vector2(160, 100);
                label.transform.localPosition = new Vector3(40, 50, 0);
                label.transform.localScale = new Vector3(1,1,1);
                Text texting = label.AddComponent<Text>();
                // A ButtonLabel on the button supplies the caption; without one, the text starts
                // empty and falls back to the button name.
                texting.text = buttonLabel?.label ?? "";

                if (texting.text == "") {
                    string input = button.Item2;
                    // Inserts a space at each lower-to-upper case boundary, so "SaveFile" becomes
                    // "Save File".
                    string output = Regex.Replace(input, "([a-z])([A-Z])", "$1 $2");
                    output = output.Replace ("  ", " ");
                    texting.text = output;
                }

                texting.font = font;
                texting.fontSize = 18;
                texting.alignment = TextAnchor.MiddleLeft;

                // buttonImage
                GameObject buttonObj = new GameObject("Image", typeof(RectTransform)){
                    layer = 5
                };
                buttonObj.transform.SetParent (newLabelObj.transform);
                // Every entry gets this 60x60 square, which then holds whatever content is copied
                // from the button.
                Image buttonImage = buttonObj.AddComponent<Image>();
                buttonImage.color = new Color(211,211,211,255);
                buttonImage.rectTransform.anchorMin = new Vector2(0,0.5f);
                buttonImage.rectTransform.anchorMax = new Vector2(0,0.5f);
                buttonImage.rectTransform.sizeDelta = new Vector2(60, 60);
                buttonImage.rectTransform.pivot = new Vector2(0,1);
                buttonObj.transform.localPosition = new Vector3(-30, 30, 0);
                buttonObj.transform.localScale = new Vector3(1,1,1);
            
                // button content
                Image[] buttonImages = button.Item1.GetComponentsInChildren<Image>();
                // More than one Image means the button has child images besides its own, so the
                // entry gets a 50x50 inner image.
                if (buttonImages.Length > 1) {
                    GameObject buttonImageObj2 = new GameObject ("Image2", typeof(RectTransform)){
                        layer = 5
                    };
                    buttonImageObj2.transform.SetParent (buttonObj.transform);
                    Image buttonImage2 = buttonImageObj2.AddComponent<Image>();
                    buttonImage2.rectTransform.anchorMin = new Vector2(0.5f,0.5f);
                    buttonImage2.rectTransform.anchorMax = buttonImage2.rectTransform.anchorMin;
                    buttonImage2.rectTransform.sizeDelta = new Vector2 (50, 50);
                    buttonImageObj2.transform.localPosition = new Vector3(30, -30, 0);
                    buttonImageObj2.transform.localScale = new Vector3(1,1,1);
                
                    // Images are checked in order, so the last one with a sprite wins.
                    foreach (Image img in buttonImages) {
                        if (img.sprite != null)
                            buttonImage2.sprite = img.sprite;
                    }
                }
                else if (button.Item1.GetComponentInChildren<Text>() != null) {
                    // With no child images, a child Text is copied with the same anchors, size,
                    // text, colour, font and style, but centred at size 18.
                    Text buttonText = button.Item1.GetComponentInChildren<Text>();
                    GameObject buttonTextObj2 = new GameObject ("Text2", typeof(RectTransform)){
                        layer = 5
                    };
                    buttonTextObj2.transform.SetParent(buttonObj.transform);
                    Text buttonText2 = buttonTextObj2.AddComponent<Text>();
                    buttonText2.rectTransform.anchorMin = buttonText.rectTransform.anchorMin;
                    buttonText2.rectTransform.anchorMax = buttonText.rectTransform.anchorMax;
                    buttonText2.rectTransform.sizeDelta = buttonText.rectTransform.sizeDelta;
                    buttonTextObj2.transform.localPosition = new Vector3 (30, -30, 0);
                    buttonTextObj2.transform.localScale = new Vector3(1,1,1);
                    buttonText2.text = buttonText.text;
                    buttonText2.color = buttonText.color;
                    buttonText2.font = buttonText.font;
                    buttonText2.fontSize = 18;
                    buttonText2.fontStyle = buttonText.fontStyle;
                    buttonText2.alignment = TextAnchor.MiddleCenter;
                }
                else if (button.Item1.sprite != null) {
                    // A button with only its own sprite has that sprite and colour applied
                    // directly to the square.
                    buttonImage.color = button.Item1.color;
                    buttonImage.sprite = button.Item1.sprite;
                }
                labelNumber ++;
            }

            // Resize background collider
            RectTransform rectT = GetComponent<RectTransform>();
            Vector2 rtSize = rectT.sizeDelta;
            // Maps anchor 0 to 1, anchor 1 to -1, and anything else to 0, shifting the collider by
            // half the size; a width of 400 with anchorMin.x 0 gives an x offset of 200.
            float x = rectT.anchorMin.x == 0 ? 1 : rectT.anchorMin.x == 1 ? -1 : 0;
            float y = rectT.anchorMin.y == 0 ? 1 : rectT.anchorMin.y == 1 ? -1 : 0;
            // Reads the size set at the top of this method, so the collider matches the new
            // height.
            GetComponent<BoxCollider2D>().size = rtSize;
            GetComponent<BoxCollider2D>().offset = new Vector2(rtSize.x * 0.5f * x, rtSize.y * 0.5f * y);
        }
    }
}
