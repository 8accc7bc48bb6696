// Stand-in for the MenuLib menu library: popup pages whose scroller holds labels and buttons. There is
// no screen here, so an opened page is printed: its title, then each label's and button's text.
using System;
using System.Collections.Generic;
using MenuLib.MonoBehaviors;
using TMPro;
using UnityEngine;

namespace MenuLib.MonoBehaviors
{
    public class REPOScrollBox : MonoBehaviour
    {
        public Transform scroller;
    }

    public class REPOPopupPage : MonoBehaviour
    {
        public enum PresetSide { Left, Right }

        public static readonly List<REPOPopupPage> OpenPages = new List<REPOPopupPage>();

        public string title;
        public REPOScrollBox menuScrollBox;

        /// <summary>
        /// openOnTop is ignored, and so is closePagesAddedOnTop in ClosePage; in MenuLib they
        /// decide whether the page opens over the current one and whether pages opened above it
        /// close with it.
        /// </summary>
        public void OpenPage(bool openOnTop)
        {
            OpenPages.Add(this);
            Console.WriteLine($"==== {title} ====");
            foreach (var text in menuScrollBox.scroller.GetComponentsInChildren<TextMeshProUGUI>())
            {
                Console.WriteLine(text.GetComponent<REPOButton>() ? $"  [{text.text}]" : "  " + text.text);
            }
        }

        public void ClosePage(bool closePagesAddedOnTop) => OpenPages.Remove(this);
    }

    public class REPOButton : MonoBehaviour
    {
        public TextMeshProUGUI labelTMP;
        public Action onClick;
    }

    public class REPOLabel : MonoBehaviour { }
}

namespace MenuLib
{
    public static class MenuAPI
    {
        public static REPOPopupPage CreateREPOPopupPage(string title, REPOPopupPage.PresetSide side)
        {
            var page = new GameObject(title).AddComponent<REPOPopupPage>();
            page.title = title;
            page.menuScrollBox = new GameObject("ScrollBox").AddComponent<REPOScrollBox>();
            page.menuScrollBox.transform.SetParent(page.transform);
            page.menuScrollBox.scroller = new GameObject("Scroller").transform;
            page.menuScrollBox.scroller.SetParent(page.menuScrollBox.transform);
            return page;
        }

        public static REPOButton CreateREPOButton(string text, Action onClick, Transform parent)
        {
            var go = new GameObject(text);
            go.transform.SetParent(parent);
            var button = go.AddComponent<REPOButton>();
            button.labelTMP = go.AddComponent<TextMeshProUGUI>();
            button.labelTMP.text = text;
            button.onClick = onClick;
            return button;
        }
    }
}
