// Stand-in for TextMesh Pro's TMP_InputField: a selectable that keeps its text, caret and focus; onSelect/onDeselect carry the text.
using System;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [Serializable] public class SelectionEvent : UnityEvent<string> { }

        public string text = "";
        public int caretPosition;
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;
    }
}
