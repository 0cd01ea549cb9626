// Stand-in for TextMesh Pro's TMP_InputField: a selectable that keeps its text, caret and focus. Selected (the EventSystem's
// selection: a click) it raises onSelect and takes the focus on its next update; deselected it loses the focus (onEndEdit)
// and raises onDeselect. While it has the focus it takes the characters typed (Input.inputString; the first replaces the
// whole text, selected on focus as Unity selects it), raising onValueChanged for each; Return submits the text (onSubmit,
// the scene's UI event) and ends the edit (onEndEdit).
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TMPro
{
    public class TMP_InputField : Selectable, IPointerClickHandler, ISelectHandler, IDeselectHandler
    {
        [Serializable] public class SelectionEvent : UnityEvent<string> { }
        [Serializable] public class SubmitEvent : UnityEvent<string> { }
        [Serializable] public class OnChangeEvent : UnityEvent<string> { }

        public string text = "";
        public int caretPosition;
        public SelectionEvent onSelect = new SelectionEvent();
        public SelectionEvent onDeselect = new SelectionEvent();
        public SubmitEvent onSubmit = new SubmitEvent();
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public bool isFocused { get; private set; }
        bool activateNextUpdate, allSelected;

        public void ActivateInputField() => activateNextUpdate = true;
        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            onEndEdit.Invoke(text);
        }

        public void OnPointerClick(PointerEventData eventData) { }
        public void OnSelect(BaseEventData eventData) { onSelect.Invoke(text); ActivateInputField(); }
        public void OnDeselect(BaseEventData eventData) { DeactivateInputField(); onDeselect.Invoke(text); }

        void LateUpdate()
        {
            if (activateNextUpdate && !isFocused) { isFocused = allSelected = true; caretPosition = text.Length; }
            activateNextUpdate = false;
            if (!isFocused) return;
            foreach (var c in Input.inputString)
            {
                if (c == '\n' || c == '\r') continue;   // Return, read as a key below
                if (allSelected) { text = ""; caretPosition = 0; allSelected = false; }
                caretPosition = Mathf.Clamp(caretPosition, 0, text.Length);
                if (c == '\b') { if (caretPosition > 0) text = text.Remove(--caretPosition, 1); }
                else text = text.Insert(caretPosition++, c.ToString());
                onValueChanged.Invoke(text);
            }
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter))
            {
                onSubmit.Invoke(text);
                DeactivateInputField();
            }
        }
    }
}
