// Stand-in for TextMesh Pro's TMP_InputField: a selectable that keeps its text, caret and focus; onSelect/onDeselect carry the text;
// Enter pressed while it has the focus submits the text (onSubmit, the scene's UI event).
using System;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable
    {
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }

        public string text = "";
        public int caretPosition;
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public bool isFocused { get; private set; }

        public void ActivateInputField() => isFocused = true;
        public void DeactivateInputField() => isFocused = false;

        void LateUpdate()
        {
            if (isFocused && (UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.Return) || UnityEngine.Input.GetKeyDown(UnityEngine.KeyCode.KeypadEnter))) onSubmit.Invoke(text);
        }
    }
}
