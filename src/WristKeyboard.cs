/*
 * Shows a textured key grid beside a live window and types into the game's existing TextMeshPro
 * input field by feeding it synthesized key events. Open builds the board once, records the target
 * field with its owning model, child index and name, and focuses the field. Position runs every
 * frame: it follows the window, finds the field again if the UI rebuilt it, and hides when focus
 * or selection moves away. Hit and Point turn a pointer position into hover, press and release,
 * and a release on the pressed key calls Type. The text and selection are mirrored in fields so
 * each keystroke can reapply them before its event.
 */
using System;
using System.IO;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppTMPro;
using UIFramework.Adapters;
using UIFramework.Models;
using UnityEngine;
using UnityEngine.EventSystems;

namespace WristUiF;

// A wrist keyboard that edits the live IL2CPP TextMeshPro field in place.
internal sealed class WristKeyboard : IDisposable
{
    /// <summary>
    /// Four corners per key in board pixels, kept so UVs can be recomputed from them.
    /// </summary>
    private readonly Vector3[] vertices = new Vector3[KeyboardLayout.Keys.Length * 4];
    private readonly Vector2[] uvs = new Vector2[KeyboardLayout.Keys.Length * 4];
    private Mesh mesh;
    private Texture2D atlas;
    private RectTransform board;
    private TMP_InputField field;
    private IModelable entry;
    /// <summary>
    /// -1 means no key pressed or hovered, and for fieldIndex that the field wasn't found under its
    /// adapter.
    /// </summary>
    private int fieldIndex, selectionStart, selectionEnd, pressed = -1, hovered = -1;
    private string fieldName, initialText, editText;
    /// <summary>
    /// missingSince is -1 while the field is present.
    /// </summary>
    private float missingSince, openedAt;
    /// <summary>
    /// Until this frame passes, an unfocused field with nothing selected doesn't hide the board.
    /// </summary>
    private int focusGraceFrame;
    private bool shift, hasTyped;

    internal bool Visible => board && board.gameObject.activeSelf;
    internal TMP_InputField EditingField => Visible ? field : null;
    internal RectTransform Board => board;

    internal void Open(TMP_InputField input, Projector projector)
    {
        if (!board)
            Build(projector);
        field = input;
        shift = hasTyped = false;
        pressed = hovered = -1;
        // The model and child index let Position find an equivalent field after this one is
        // destroyed or deactivated.
        SubModelAdapter adapter = input.GetComponentInParent<SubModelAdapter>();
        entry = adapter ? adapter.Model : null;
        fieldIndex = -1;
        if (adapter)
        {
            Il2CppArrayBase<TMP_InputField> fields = adapter.GetComponentsInChildren<TMP_InputField>(true);
            for (int i = 0; i < fields.Length; i++)
                if (fields[i] == input)
                {
                    fieldIndex = i;
                    break;
                }
        }
        fieldName = input.name;
        initialText = editText = input.text;
        selectionStart = input.selectionStringAnchorPosition;
        selectionEnd = input.selectionStringFocusPosition;
        missingSince = -1f;
        openedAt = Time.unscaledTime;
        LiveWindow.Select(input.gameObject, null);
        input.ActivateInputField();
        // Focus may not register at once after activation, so the next two frames tolerate an
        // unfocused field.
        focusGraceFrame = Time.frameCount + 2;
        board.gameObject.SetActive(true);
        UpdateKeyUvs();
    }

    private void Build(Projector projector)
    {
        // The stream length is cast with checked arithmetic, so an oversized resource throws
        // instead of being truncated.
        using (Stream stream = typeof(WristKeyboard).Assembly.GetManifestResourceStream("WristUiF.KeyboardAtlas.png"))
        using (BinaryReader reader = new(stream ?? throw new InvalidOperationException("Missing keyboard atlas.")))
        {
            // 2x2 is a placeholder; LoadImage resizes the texture to the image, and the final true
            // marks it non-readable.
            atlas = new Texture2D(2, 2, TextureFormat.RGBA32, true)
            {
                name = "Wrist UiF key faces",
            };
            if (!ImageConversion.LoadImage(atlas, reader.ReadBytes(checked((int)stream.Length)), true))
                throw new InvalidOperationException("Could not load the wrist keyboard atlas.");
        }
        atlas.wrapMode = TextureWrapMode.Clamp;
        atlas.filterMode = FilterMode.Trilinear;
        GameObject go = new("Wrist UiF keyboard", Il2CppType.Of<RectTransform>())
        {
            layer = projector.RenderLayer,
        };
        // Stays inactive until Open shows it.
        go.SetActive(false);
        board = go.GetComponent<RectTransform>();
        board.SetParent(projector.Plane, false);
        // A bottom-left pivot lets key coordinates from 0 to 540 and 0 to 182 map directly into
        // local space.
        board.pivot = Vector2.zero;
        board.sizeDelta = new Vector2(KeyboardLayout.Width, KeyboardLayout.Height);
        mesh = new Mesh { name = "Wrist UiF keyboard surface" };
        // Marked dynamic because UVs are rewritten on every hover or shift change.
        mesh.MarkDynamic();
        int[] triangles = new int[KeyboardLayout.Keys.Length * 6];
        for (int i = 0; i < KeyboardLayout.Keys.Length; i++)
        {
            KeyboardLayout.Key key = KeyboardLayout.Keys[i];
            int vertex = i * 4, index = i * 6;
            vertices[vertex] = new(key.Left, key.Bottom);
            vertices[vertex + 1] = new(key.Right, key.Bottom);
            vertices[vertex + 2] = new(key.Right, key.Top);
            vertices[vertex + 3] = new(key.Left, key.Top);
            // Two triangles per key quad, with corners in the order 0-2-1 and 0-3-2.
            triangles[index] = vertex;
            triangles[index + 1] = vertex + 2;
            triangles[index + 2] = vertex + 1;
            triangles[index + 3] = vertex;
            triangles[index + 4] = vertex + 3;
            triangles[index + 5] = vertex + 2;
        }
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        mesh.RecalculateBounds();
        projector.AddKeyboardSurface(board, mesh, atlas);
    }

    // Spatial UI has no mouse. Keyboard selection is the only supported bridge
    // for arbitrary existing TMP fields created by the game UI.
    internal void Position(Projector projector, LiveWindow view)
    {
        if (!Visible)
            return;
        var system = EventSystem.current;
        GameObject selected = system ? system.currentSelectedGameObject : null;
        // Selection moving outside the window ends editing.
        if (selected && !view.Owns(selected.transform)) { Hide(); return; }
        bool interacting = hovered >= 0 || pressed >= 0;
        // The editor commits its previous field after opening a new one, while
        // this keyboard is still on its first drawn frame. Preserve that grace;
        // after the animation only field replacement, submit, or deactivation hide.
        bool opening = Time.unscaledTime - openedAt < 0.35f;
        // The field is gone or inactive, so it is looked up again under the adapter whose model
        // matches the recorded entry.
        if (!field || !field.gameObject.activeInHierarchy)
        {
            if (entry == null || fieldIndex < 0) { Hide(); return; }
            field = null;
            foreach (var adapter in view.CanvasTransform.GetComponentsInChildren<SubModelAdapter>(false))
            {
                if (adapter.Model != entry)
                    continue;
                Il2CppArrayBase<TMP_InputField> fields = adapter.GetComponentsInChildren<TMP_InputField>(true);
                // The name check keeps a stale index from picking a different field.
                if (fieldIndex < fields.Length && fields[fieldIndex].name == fieldName)
                    field = fields[fieldIndex];
                break;
            }
            if (!field)
            {
                // The field may be missing for up to 0.25 seconds, allowing a rebuild, before the
                // board hides.
                if (missingSince < 0f) missingSince = Time.unscaledTime;
                if (Time.unscaledTime - missingSince > 0.25f) Hide();
                return;
            }
            missingSince = -1f;
            if (!selected && system)
            {
                // Text matching neither the original nor the keyboard's own edit was changed
                // elsewhere, so the edit is dropped rather than overwritten.
                if (hasTyped && field.text != initialText && field.text != editText)
                {
                    Hide();
                    return;
                }
                LiveWindow.Select(field.gameObject, null);
                field.ActivateInputField();
                if (hasTyped)
                    field.SetTextWithoutNotify(editText);
                focusGraceFrame = Time.frameCount + 2;
            }
        }
        // Hides on a disabled or read-only field, on another object selected, or when nothing is
        // selected or focused once the grace period is over and no key is in use.
        if (!field.IsInteractable() || field.readOnly || selected && selected != field.gameObject ||
            (!interacting && !opening && Time.frameCount > focusGraceFrame && !field.isFocused && !selected))
        { Hide(); return; }
        // Until the first keystroke, the mirror follows changes made directly in the field.
        if (field.isFocused && !interacting && !hasTyped)
        {
            editText = field.text;
            selectionStart = field.selectionStringAnchorPosition;
            selectionEnd = field.selectionStringFocusPosition;
        }
        board.localScale = Vector3.one * (projector.MetersPerPixel * 1.18f);
        // The board's left edge sits 0.027 right of the window's right bound; subtracting half the
        // scaled 182-pixel height centres it vertically on the window.
        board.localPosition = projector.Local(new(view.Bounds.xMax, view.WindowRect.center.y), view) +
            Vector3.right * 0.027f - Vector3.up * (KeyboardLayout.Height * board.localScale.y * 0.5f);
    }

    internal bool Hit(Vector3 point, out int key)
    {
        key = -1;
        if (!Visible) return false;
        Vector2 local = board.InverseTransformPoint(point);
        // A point between keys still returns true with key -1, so the board absorbs the ray.
        if (!board.rect.Contains(local)) return false;
        for (int i = 0; i < KeyboardLayout.Keys.Length; i++)
            if (KeyboardLayout.Keys[i].Contains(local.x, local.y))
            {
                key = i;
                break;
            }
        return true;
    }

    internal void Point(int key, bool press, bool release = false)
    {
        if (!Visible)
            return;
        if (hovered != key)
        {
            hovered = key;
            UpdateKeyUvs();
        }
        if (press)
            pressed = key;
        if (!release)
            return;
        // A key types only when it is released over the same key that was pressed.
        if (key >= 0 && key == pressed && field)
            Type(KeyboardLayout.Keys[key]);
        pressed = -1;
    }

    private void UpdateKeyUvs()
    {
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 vertex = vertices[i];
            // The atlas is split into four quadrants: x picks normal or hovered and y picks
            // shifted or plain. For example, a hovered key's right edge at x 540 maps to (1 + 1) ×
            // 0.5 = 1.
            int state = i / 4 == hovered ? 1 : 0;
            int row = shift ? 0 : 1;
            uvs[i] = new((vertex.x / KeyboardLayout.Width + state) * 0.5f,
                (vertex.y / KeyboardLayout.Height + row) * 0.5f);
        }
        mesh.uv = uvs;
    }

    private void Type(KeyboardLayout.Key key)
    {
        Event keyEvent = new()
        {
            type = EventType.KeyDown,
        };
        switch (key.Plain)
        {
        // Shift only toggles the key faces and sends nothing to the field.
        case "Shift": shift = !shift; UpdateKeyUvs(); return;
        case "◀": keyEvent.keyCode = KeyCode.LeftArrow; break;
        case "▶": keyEvent.keyCode = KeyCode.RightArrow; break;
        case "Back": keyEvent.keyCode = KeyCode.Backspace; break;
        case "Del": keyEvent.keyCode = KeyCode.Delete; break;
        case "Cancel": keyEvent.keyCode = KeyCode.Escape; break;
        case "Enter": keyEvent.keyCode = KeyCode.Return; keyEvent.character = '\n'; break;
        case "Space": keyEvent.character = ' '; break;
        // Other keys type the first character of their label, or of the shifted label while shift
        // is on; shift stays on after typing.
        default: keyEvent.character = (shift ? key.Shifted : key.Plain)[0]; break;
        }
        TMP_InputField input = field;
        // Focus is restored only when nothing else holds the selection; otherwise the edit is
        // abandoned.
        if (!input.isFocused)
        {
            var focus = EventSystem.current;
            if (!focus || focus.currentSelectedGameObject && focus.currentSelectedGameObject != input.gameObject)
            {
                Hide();
                return;
            }
            LiveWindow.Select(input.gameObject, null);
            input.ActivateInputField();
        }
        // Reapplying the mirrored text and selection keeps the event editing the state this
        // keyboard last saw.
        if (input.text != editText)
        {
            input.SetTextWithoutNotify(editText);
            input.ForceLabelUpdate();
        }
        input.selectionStringAnchorPosition = selectionStart;
        input.selectionStringFocusPosition = selectionEnd;
        // Finish comes from Enter or Cancel: submit runs unless the edit was cancelled, and the
        // field is then deactivated and the board hidden.
        if (input.KeyPressed(keyEvent) == TMP_InputField.EditState.Finish)
        {
            if (!input.wasCanceled)
                input.SendOnSubmit();
            input.DeactivateInputField();
            // TMP keeps a cancelled candidate in its backing text, so the old
            // value is restored explicitly.
            if (key.Plain == "Cancel" && input.text != initialText)
            {
                input.text = initialText;
                input.onEndEdit.Invoke(initialText);
            }
            // Clears the selection only if the field still holds it.
            if (EventSystem.current?.currentSelectedGameObject == input.gameObject)
                LiveWindow.Select(null, null);
            Hide();
            return;
        }
        // From now on, Position keeps and restores editText instead of copying the field.
        hasTyped = true;
        input.ForceLabelUpdate();
        editText = input.text;
        selectionStart = input.selectionStringAnchorPosition;
        selectionEnd = input.selectionStringFocusPosition;
    }

    internal void Hide()
    {
        if (board)
            board.gameObject.SetActive(false);
        field = null;
        entry = null;
        fieldName = initialText = editText = null;
        pressed = hovered = -1;
    }

    // Ends the current edit: the keyboard hides and the field loses selection and focus.
    internal void EndEditing()
    {
        // Captured first because Hide clears field.
        TMP_InputField input = field;
        Hide();
        if (!input)
            return;
        if (EventSystem.current && EventSystem.current.currentSelectedGameObject == input.gameObject)
            LiveWindow.Select(null, null);
        // Checked again, since the object can be destroyed during the deselect.
        if (input && input.isFocused)
            input.DeactivateInputField();
    }

    /// <summary>
    /// Hides first, then destroys the board object, mesh and atlas and drops the references, so a
    /// later Open builds them again.
    /// </summary>
    public void Dispose()
    {
        Hide();
        if (board)
            UnityEngine.Object.Destroy(board.gameObject);
        if (mesh)
            UnityEngine.Object.Destroy(mesh);
        if (atlas)
            UnityEngine.Object.Destroy(atlas);
        board = null;
        mesh = null;
        atlas = null;
    }
}
