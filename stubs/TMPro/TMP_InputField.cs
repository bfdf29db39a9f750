/*
 * Plain stand-in for TextMesh Pro's input field (Unity.TextMeshPro, as Il2CppTMPro), written from
 * the mod's calls: focus that activates on the next update, a string selection, key editing
 * (characters replace the selection; Backspace, Delete and the arrows; Return finishes, Escape
 * finishes as cancelled), onEndEdit and onSubmit. Members that TMP keeps private are public, as
 * Il2CppInterop makes them. No text is laid out or drawn.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Il2CppTMPro
{
    public class TMP_InputField : Selectable, IEventHandler<IPointerClickHandler>, IEventHandler<ISelectHandler>,
        IEventHandler<IDeselectHandler>
    {
        public enum EditState { Continue, Finish }

        public sealed class SubmitEvent
        {
            private Action<string> listeners;
            public void AddListener(Action<string> call) => listeners += call;
            public void Invoke(string value) => listeners?.Invoke(value);
        }

        private string value = "";
        private int anchor, focus;

        public string text { get => value; set => SetTextWithoutNotify(value); }
        public bool readOnly { get; set; }
        public bool isFocused { get; private set; }
        public bool wasCanceled { get; private set; }
        public bool m_ShouldActivateNextUpdate;
        public SubmitEvent onEndEdit { get; } = new();
        public SubmitEvent onSubmit { get; } = new();
        public int selectionStringAnchorPosition { get => anchor; set => anchor = Math.Clamp(value, 0, this.value.Length); }
        public int selectionStringFocusPosition { get => focus; set => focus = Math.Clamp(value, 0, this.value.Length); }

        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            selectionStringAnchorPosition = anchor;
            selectionStringFocusPosition = focus;
        }

        /// <summary>The field takes focus on its next update.</summary>
        public void ActivateInputField()
        {
            if (isActiveAndEnabled && IsInteractable()) m_ShouldActivateNextUpdate = true;
        }

        /// <summary>Selects the field in the current event system, focuses it and selects all its text.</summary>
        public void ActivateInputFieldInternal()
        {
            var system = EventSystem.current;
            if (!system) return;
            if (system.currentSelectedGameObject != gameObject) system.SetSelectedGameObject(gameObject);
            isFocused = true;
            wasCanceled = false;
            anchor = 0;
            focus = value.Length;
        }

        public void DeactivateInputField()
        {
            if (!isFocused) return;
            isFocused = false;
            m_ShouldActivateNextUpdate = false;
            onEndEdit.Invoke(value);
        }

        /// <summary>Nothing is drawn, so there is no label to update.</summary>
        public void ForceLabelUpdate() { }
        public void SendOnSubmit() => onSubmit.Invoke(value);

        public EditState KeyPressed(Event evt)
        {
            int start = Math.Min(anchor, focus), end = Math.Max(anchor, focus);
            switch (evt.keyCode)
            {
            case KeyCode.Return: return EditState.Finish;
            case KeyCode.Escape: wasCanceled = true; return EditState.Finish;
            case KeyCode.LeftArrow: Caret(start == end ? start - 1 : start); return EditState.Continue;
            case KeyCode.RightArrow: Caret(start == end ? end + 1 : end); return EditState.Continue;
            case KeyCode.Backspace: Replace(start == end ? Math.Max(0, start - 1) : start, end, ""); return EditState.Continue;
            case KeyCode.Delete: Replace(start, start == end ? Math.Min(value.Length, end + 1) : end, ""); return EditState.Continue;
            }
            if (evt.character != '\0' && !readOnly) Replace(start, end, evt.character.ToString());
            return EditState.Continue;
        }

        private void Replace(int start, int end, string insert)
        {
            value = value.Substring(0, start) + insert + value.Substring(end);
            Caret(start + insert.Length);
        }

        private void Caret(int position) => selectionStringAnchorPosition = selectionStringFocusPosition = position;

        internal override void Update()
        {
            if (!m_ShouldActivateNextUpdate) return;
            m_ShouldActivateNextUpdate = false;
            if (!isFocused) ActivateInputFieldInternal();
        }

        void IEventHandler<IPointerClickHandler>.Handle(BaseEventData data) => ActivateInputField();
        void IEventHandler<ISelectHandler>.Handle(BaseEventData data) => ActivateInputField();
        void IEventHandler<IDeselectHandler>.Handle(BaseEventData data) => DeactivateInputField();
    }
}
