/*
 * Watches incoming chat text for teleport requests in an English or a Russian pattern and keeps a
 * queue of pending requests, one per player, each with an expiry time. It shows them in a
 * draggable, pinnable window on the given canvas, where each row has Accept and Deny buttons that
 * send ".stp tpa" or ".stp tpd" with the player's name. Initialize must run first with a canvas;
 * it builds the hidden window and starts one per-frame coroutine that tracks hover, dragging and
 * countdowns while the window is shown. SuppressesInput reports when the pointer is on the window,
 * when it is being dragged, or just after a drag or button press. Position and pin state are read
 * from and saved to the plugin's settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using HarmonyLib;
using ProjectM.UI;
using ScarletTeleportGUI.Utilities;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace ScarletTeleportGUI.Services;

internal static class TeleportRequestPopup
{
    /// <summary>
    /// Sizes are in canvas units. The full window height is HEADER_H + rows * (ROW_H + ROW_GAP) + 2
    /// * PAD + QUEUE_H, so three rows give 26 + 99 + 12 + 14 = 151.
    /// </summary>
    private const float WINDOW_W = 320f;
    private const float HEADER_H = 26f;
    private const float ROW_H = 30f;
    private const float ROW_GAP = 3f;
    private const float PAD = 6f;
    private const float QUEUE_H = 14f;
    /// <summary>
    /// Hard cap on shown rows. The config value can lower it but never raise it (see
    /// MaxVisibleRows).
    /// </summary>
    private const int MAX_VISIBLE_ROWS = 6;

    private static readonly Color WindowBg = new(0.05f, 0.04f, 0.07f, 0.94f);
    private static readonly Color HeaderBg = new(0.16f, 0.10f, 0.06f, 0.95f);
    private static readonly Color RowBg = new(0.08f, 0.07f, 0.10f, 0.85f);
    private static readonly Color AcceptBg = new(0.13f, 0.30f, 0.13f, 0.95f);
    private static readonly Color DenyBg = new(0.32f, 0.11f, 0.11f, 0.95f);
    private static readonly Color PinOnBg = new(0.30f, 0.24f, 0.10f, 0.95f);
    private static readonly Color PinOffBg = new(0.14f, 0.12f, 0.16f, 0.90f);
    private static readonly Color CloseBg = new(0.35f, 0.11f, 0.11f, 0.95f);
    private static readonly Color CloseText = new(1f, 0.55f, 0.55f, 1f);
    private static readonly Color TextPrimary = new(0.95f, 0.92f, 0.86f, 1f);
    private static readonly Color TextSecondary = new(0.88f, 0.84f, 0.76f, 0.95f);
    private static readonly Color TextMuted = new(0.78f, 0.72f, 0.66f, 0.55f);

    private static Canvas? _canvas;
    private static int _layer;
    private static bool _built;

    private static bool _visible;
    private static bool _pinned;
    private static bool _dragging;

    /// <summary>
    /// A deadline in Time.realtimeSinceStartup seconds. It is pushed forward after drags and button
    /// clicks so SuppressesInput stays true for a short while after them.
    /// </summary>
    private static float _suppressUntil;
    /// <summary>
    /// Hovering suppresses input only while _enteredHeld is false. A left button already held over
    /// the window does not count as hover, but dragging or a pending _suppressUntil still does.
    /// </summary>
    internal static bool SuppressesInput =>
        (_pointerOver && !_enteredHeld) || _dragging
        || Time.realtimeSinceStartup < _suppressUntil;
    private static bool _pointerOver;
    /// <summary>
    /// Set once the left button is seen held while the pointer is over the window. It is cleared
    /// when the pointer leaves, or by UpdateLoop when the button is released, even while hidden.
    /// </summary>
    private static bool _enteredHeld;

    private static GameObject? _window;
    private static RectTransform? _windowRect;
    private static RectTransform? _headerRect;
    private static GameObject? _dragHandle;
    private static RectTransform? _rowsRoot;
    private static TextMeshProUGUI? _queueLabel;
    private static TextMeshProUGUI? _pinLabel;
    private static Graphic? _pinGraphic;
    private static bool _loopStarted;

    /// <summary>
    /// Reads the GameObject's active flag rather than _visible, so it is false once the window is
    /// destroyed.
    /// </summary>
    internal static bool IsVisible => _window != null && _window.activeSelf;

    /// <summary>
    /// Sets the canvas and layer that Build uses, takes the pin state from config and builds the
    /// window once. _loopStarted is never cleared by ResetState or Reset, so a later Initialize
    /// reuses the coroutine already running.
    /// </summary>
    internal static void Initialize(Canvas canvas, int layer)
    {
        _canvas = canvas;
        _layer = layer;
        _pinned = Plugin.RequestPopupPinned;
        Build();

        if (!_loopStarted)
        {
            _loopStarted = true;
            Core.StartCoroutine(UpdateLoop());
        }
    }

    /// <summary>
    /// Destroys the window and clears the queue and the pin flag, so the next Initialize builds
    /// everything anew. Any drag held by DragService is cancelled before the RectTransform is
    /// destroyed.
    /// </summary>
    internal static void ResetState()
    {
        _visible = false;
        _dragging = false;
        _pointerOver = false;
        _enteredHeld = false;
        _pinned = false;

        if (_windowRect != null)
            DragService.Cancel(_windowRect);

        if (_window != null) Object.Destroy(_window);
        _window = null;
        _windowRect = null;
        _headerRect = null;
        _dragHandle = null;
        _rowsRoot = null;
        _queueLabel = null;
        _pinLabel = null;
        _pinGraphic = null;
        _built = false;
        _canvas = null;
        _pending.Clear();
    }

    /// <summary>
    /// Runs only once per canvas, because _built is reset only by ResetState or Reset.
    /// </summary>
    private static void Build()
    {
        if (_built || _canvas == null) return;
        _built = true;

        _window = new GameObject("STP_RequestPopup");
        _window.layer = _layer;
        Object.DontDestroyOnLoad(_window);
        _window.transform.SetParent(_canvas.transform, false);

        _windowRect = _window.AddComponent<RectTransform>();
        _windowRect.anchorMin = new Vector2(0.5f, 0.5f);
        _windowRect.anchorMax = new Vector2(0.5f, 0.5f);
        // Anchors are at the canvas center with the pivot at the top center. anchoredPosition is
        // therefore the top edge's offset from center, and growing sizeDelta.y extends the window
        // downward.
        _windowRect.pivot = new Vector2(0.5f, 1f);
        _windowRect.sizeDelta = new Vector2(WINDOW_W, HEADER_H + PAD * 2);
        _windowRect.anchoredPosition = LoadPosition();

        var bg = _window.AddComponent<Image>();
        bg.color = WindowBg;

        BuildHeader();
        BuildRowsRoot();

        // Built hidden; Show activates it when the first request arrives.
        _window.SetActive(false);
    }

    /// <summary>
    /// The header is pinned to the window's top edge at HEADER_H tall and spans the full width. It
    /// holds the drag area, the title, the pin toggle and the close button.
    /// </summary>
    private static void BuildHeader()
    {
        var header = MakeChild("Header", _window!.transform);
        var hdrBg = header.AddComponent<Image>();
        hdrBg.color = HeaderBg;
        Stretch(header, 0f, 0f, 0f, 0f);
        var hr = header.GetComponent<RectTransform>();
        hr.anchorMin = new Vector2(0f, 1f);
        hr.anchorMax = new Vector2(1f, 1f);
        hr.pivot = new Vector2(0.5f, 1f);
        hr.sizeDelta = new Vector2(0f, HEADER_H);
        hr.anchoredPosition = Vector2.zero;
        _headerRect = header.GetComponent<RectTransform>();

        _dragHandle = MakeChild("DragHandle", header.transform);
        var handleBg = _dragHandle.AddComponent<Image>();
        // A near-transparent image over the whole header. Its transform is the grab area that
        // UpdateDragState hands to DragService.
        handleBg.color = new Color(0, 0, 0, 0.01f);
        FillParent(_dragHandle);

        var titleGo = MakeChild("Title", header.transform);
        var title = titleGo.AddComponent<TextMeshProUGUI>();
        title.text = "Запрос телепорта";
        title.fontSize = 12f;
        title.alignment = TextAlignmentOptions.Left;
        title.enableWordWrapping = false;
        // Keeps the title from catching pointer hits meant for the drag handle beneath it.
        title.raycastTarget = false;
        title.color = TextPrimary;
        Frac(titleGo, 0.03f, 0.1f, 0.6f, 0.9f, pl: 2f, pr: 0f);

        // Created after the drag handle, so it sits later in sibling order and draws above it. The
        // same holds for the close button.
        var pinBtnGo = MakeChild("PinBtn", header.transform);
        _pinGraphic = pinBtnGo.AddComponent<Image>();
        Frac(pinBtnGo, 0.72f, 0.12f, 0.9f, 0.88f, pl: 2f, pr: 2f, pb: 2f, pt: 2f);

        var pinTxtGo = MakeChild("PinTxt", pinBtnGo.transform);
        _pinLabel = pinTxtGo.AddComponent<TextMeshProUGUI>();
        _pinLabel.fontSize = 9f;
        _pinLabel.alignment = TextAlignmentOptions.Center;
        _pinLabel.enableWordWrapping = false;
        FillParent(pinTxtGo);

        var pinButton = pinBtnGo.AddComponent<Button>();
        StyleButton(pinButton, _pinGraphic);
        // The Unity Button only supplies the hover and press tint; the click is routed through
        // ClickService under the given name.
        ClickService.Register(pinBtnGo.GetComponent<RectTransform>(), _pinGraphic,
            "PopupPin", OnPinClicked);

        var closeBtnGo = MakeChild("CloseBtn", header.transform);
        var closeImg = closeBtnGo.AddComponent<Image>();
        closeImg.color = CloseBg;
        Frac(closeBtnGo, 0.91f, 0.12f, 0.99f, 0.88f, pl: 2f, pr: 2f, pb: 2f, pt: 2f);

        var closeTxtGo = MakeChild("CloseTxt", closeBtnGo.transform);
        var closeTxt = closeTxtGo.AddComponent<TextMeshProUGUI>();
        closeTxt.text = "x";
        closeTxt.fontSize = 9f;
        closeTxt.alignment = TextAlignmentOptions.Center;
        closeTxt.color = CloseText;
        FillParent(closeTxtGo);

        var closeButton = closeBtnGo.AddComponent<Button>();
        StyleButton(closeButton, closeImg);
        ClickService.Register(closeBtnGo.GetComponent<RectTransform>(), closeImg,
            "PopupClose", OnCloseClicked);

        // Sets the pin label and color from the _pinned value loaded in Initialize.
        RefreshPinVisual();
    }

    /// <summary>
    /// The rows area stretches with the window. It is inset by PAD at the sides, by HEADER_H + PAD
    /// at the top and by PAD + QUEUE_H at the bottom, so ResizeWindow alone is enough to fit it.
    /// </summary>
    private static void BuildRowsRoot()
    {
        var rowsGo = MakeChild("Rows", _window!.transform);
        _rowsRoot = rowsGo.GetComponent<RectTransform>();
        _rowsRoot.anchorMin = new Vector2(0f, 0f);
        _rowsRoot.anchorMax = new Vector2(1f, 1f);
        _rowsRoot.offsetMin = new Vector2(PAD, PAD + QUEUE_H);
        _rowsRoot.offsetMax = new Vector2(-PAD, -(HEADER_H + PAD));

        // A QUEUE_H-tall strip along the window's bottom inner edge. It shows how many requests do
        // not fit.
        var queueGo = MakeChild("QueueTxt", _window.transform);
        _queueLabel = queueGo.AddComponent<TextMeshProUGUI>();
        _queueLabel.fontSize = 9f;
        _queueLabel.alignment = TextAlignmentOptions.Left;
        _queueLabel.enableWordWrapping = false;
        _queueLabel.raycastTarget = false;
        _queueLabel.color = TextMuted;
        var qr = queueGo.GetComponent<RectTransform>();
        qr.anchorMin = new Vector2(0f, 0f);
        qr.anchorMax = new Vector2(1f, 0f);
        qr.offsetMin = new Vector2(PAD, PAD);
        qr.offsetMax = new Vector2(-PAD, PAD + QUEUE_H);
    }

    /// <summary>
    /// Creates one request's row under _rowsRoot and stores the row and its labels on the request.
    /// Rows hang from the top of the rows area at -index * 33, so index 2 sits at y = -66.
    /// </summary>
    private static GameObject BuildRow(int index, PendingRequest req)
    {
        var rowGo = MakeChild("Row_" + req.PlayerName, _rowsRoot!);
        var bg = rowGo.AddComponent<Image>();
        bg.color = RowBg;
        float y = -index * (ROW_H + ROW_GAP);
        var rowRect = rowGo.GetComponent<RectTransform>();
        rowRect.anchorMin = new Vector2(0f, 1f);
        rowRect.anchorMax = new Vector2(1f, 1f);
        rowRect.pivot = new Vector2(0.5f, 1f);
        rowRect.sizeDelta = new Vector2(0f, ROW_H);
        rowRect.anchoredPosition = new Vector2(0f, y);

        var nameGo = MakeChild("Name", rowGo.transform);
        req.NameLabel = nameGo.AddComponent<TextMeshProUGUI>();
        req.NameLabel.fontSize = 11f;
        req.NameLabel.alignment = TextAlignmentOptions.Left;
        req.NameLabel.enableWordWrapping = false;
        req.NameLabel.color = TextPrimary;
        req.NameLabel.text = req.PlayerName;
        Frac(nameGo, 0.03f, 0.05f, 0.5f, 0.95f, pl: 2f, pr: 0f);

        var timerGo = MakeChild("Timer", rowGo.transform);
        req.TimerLabel = timerGo.AddComponent<TextMeshProUGUI>();
        req.TimerLabel.fontSize = 8f;
        req.TimerLabel.alignment = TextAlignmentOptions.BottomLeft;
        req.TimerLabel.enableWordWrapping = false;
        req.TimerLabel.color = TextMuted;
        Frac(timerGo, 0.03f, 0.02f, 0.5f, 0.45f);

        var acceptGo = MakeChild("Accept", rowGo.transform);
        var acceptImg = acceptGo.AddComponent<Image>();
        acceptImg.color = AcceptBg;
        Frac(acceptGo, 0.54f, 0.1f, 0.76f, 0.9f, pl: 2f, pr: 1f, pb: 2f, pt: 2f);

        var acceptLblGo = MakeChild("AcceptTxt", acceptGo.transform);
        var acceptLbl = acceptLblGo.AddComponent<TextMeshProUGUI>();
        acceptLbl.text = "Принять";
        acceptLbl.fontSize = 10f;
        acceptLbl.alignment = TextAlignmentOptions.Center;
        acceptLbl.color = TextPrimary;
        FillParent(acceptLblGo);

        // The button callbacks capture the player name, not the index. Indices shift as rows are
        // removed, and OnAccept and OnDeny look the request up by name.
        string capturedAccept = req.PlayerName;
        var acceptBtn = acceptGo.AddComponent<Button>();
        StyleButton(acceptBtn, acceptImg);
        ClickService.Register(acceptGo.GetComponent<RectTransform>(), acceptImg,
            "PopupAccept", () => OnAccept(capturedAccept));

        var denyGo = MakeChild("Deny", rowGo.transform);
        var denyImg = denyGo.AddComponent<Image>();
        denyImg.color = DenyBg;
        Frac(denyGo, 0.77f, 0.1f, 0.98f, 0.9f, pl: 1f, pr: 2f, pb: 2f, pt: 2f);

        var denyLblGo = MakeChild("DenyTxt", denyGo.transform);
        var denyLbl = denyLblGo.AddComponent<TextMeshProUGUI>();
        denyLbl.text = "Отклонить";
        denyLbl.fontSize = 10f;
        denyLbl.alignment = TextAlignmentOptions.Center;
        denyLbl.color = TextPrimary;
        FillParent(denyLblGo);

        string capturedDeny = req.PlayerName;
        var denyBtn = denyGo.AddComponent<Button>();
        StyleButton(denyBtn, denyImg);
        ClickService.Register(denyGo.GetComponent<RectTransform>(), denyImg,
            "PopupDeny", () => OnDeny(capturedDeny));

        // Kept on the request so RebuildRows and removal reuse or destroy this row instead of
        // building another.
        req.RowGo = rowGo;
        return rowGo;
    }

    /// <summary>
    /// Builds rows only for requests that lack one, moves every row to its current queue index and
    /// shows only the first MaxVisibleRows. With 8 pending and a cap of 6, rows 6 and 7 exist but
    /// stay inactive until earlier ones are removed.
    /// </summary>
    private static void RebuildRows()
    {
        int visible = Math.Min(_pending.Count, MaxVisibleRows());

        for (int i = 0; i < _pending.Count; i++)
        {
            var req = _pending[i];
            if (req.RowGo == null) BuildRow(i, req);
            req.RowGo!.GetComponent<RectTransform>().anchoredPosition =
                new Vector2(0f, -i * (ROW_H + ROW_GAP));
            req.RowGo.SetActive(i < visible);
        }

        ResizeWindow();
    }

    private static void ResizeWindow()
    {
        if (_windowRect == null) return;
        // The height counts only the shown rows. For example, 8 pending with a cap of 6 gives 6 *
        // 33 = 198, and 26 + 198 + 12 + 14 = 250 in total.
        float rowsH = Math.Min(_pending.Count, MaxVisibleRows()) * (ROW_H + ROW_GAP);
        _windowRect.sizeDelta = new Vector2(WINDOW_W, HEADER_H + rowsH + PAD * 2 + QUEUE_H);
    }

    /// <summary>
    /// Falls back to 6 when the config value is below 1 and caps it at 6: 0 gives 6, 3 gives 3 and
    /// 10 gives 6.
    /// </summary>
    private static int MaxVisibleRows()
    {
        int n = Plugin.RequestPopupMaxRows;
        if (n < 1) n = MAX_VISIBLE_ROWS;
        return Math.Min(n, MAX_VISIBLE_ROWS);
    }

    /// <summary>
    /// Runs once per frame for the rest of the process. The try/catch keeps one failing update from
    /// ending the coroutine, which an uncaught exception would do.
    /// </summary>
    private static IEnumerator UpdateLoop()
    {
        while (true)
        {
            if (_enteredHeld && !MouseLeftHeld())
                _enteredHeld = false;

            // Countdowns only advance while the window is shown. Hidden requests are not expired
            // until a later Show makes the window visible again.
            if (_visible && _window != null)
            {
                try
                {
                    UpdatePointerOver();
                    UpdateDragState();
                    UpdateCountdown();
                }
                catch (Exception ex)
                {
                    Core.Log.LogWarning($"[ScarletTeleportGUI] Popup update error: {ex.Message}");
                }
            }

            yield return null;
        }
    }

    private static void UpdatePointerOver()
    {
        if (_window == null)
        {
            _pointerOver = false;
            return;
        }

        // Hover is decided by DragService for the whole window transform, header and rows
        // included.
        bool over = DragService.PointerOver(_window.transform);
        _pointerOver = over;

        if (over)
        {
            if (!_enteredHeld && MouseLeftHeld())
                _enteredHeld = true;
        }
        else
        {
            _enteredHeld = false;
        }
    }

    private static void UpdateDragState()
    {
        // A pinned window cannot be dragged. DragService.Tick is fed the clamp, finish and start
        // callbacks each frame.
        if (_pinned || _dragHandle == null || _windowRect == null || _canvas == null) return;

        var canvasRect = _canvas.GetComponent<RectTransform>();
        if (canvasRect == null) return;

        DragService.Tick(_windowRect, _dragHandle.transform,
            pos => ClampToScreen(canvasRect, pos),
            OnDragFinished,
            canvasRect,
            OnDragStarted);
    }

    private static void OnDragStarted()
    {
        Core.Log.LogInfo("[ScarletTeleportGUI][UI] Popup drag started.");
        _dragging = true;
        // Starts input suppression immediately; _dragging then keeps it on for as long as the drag
        // lasts.
        _suppressUntil = Time.realtimeSinceStartup + 0.35f;

        if (_window != null)
            _window.transform.SetAsLastSibling();
    }

    private static void OnDragFinished()
    {
        Core.Log.LogInfo("[ScarletTeleportGUI][UI] Popup drag ended.");
        _dragging = false;
        // Keeps input suppressed for 0.25s after release, then stores the new position together
        // with the pin state.
        _suppressUntil = Time.realtimeSinceStartup + 0.25f;
        SavePosition();
    }

    /// <summary>
    /// Button tints multiply the graphic's own background color. White leaves it unchanged, 1.3
    /// brightens it on hover and 0.65 darkens it when pressed.
    /// </summary>
    private static void StyleButton(Button button, Graphic target)
    {
        button.targetGraphic = target;
        var c = button.colors;
        c.normalColor = Color.white;
        c.highlightedColor = new Color(1.3f, 1.3f, 1.3f, 1f);
        c.pressedColor = new Color(0.65f, 0.65f, 0.65f, 1f);
        c.selectedColor = Color.white;
        c.fadeDuration = 0.06f;
        button.colors = c;
    }

    /// <summary>
    /// Wraps an action so an exception is logged with the button name instead of escaping the click
    /// handler.
    /// </summary>
    private static UnityAction Safe(string name, Action action)
    {
        return new Action(() =>
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Core.Log.LogError($"[ScarletTeleportGUI][UI] Button '{name}' handler failed: {ex}");
            }
        });
    }

    private static bool MouseLeftHeld()
    {
        try
        {
            var mouse = UnityEngine.InputSystem.Mouse.current;
            return mouse != null && mouse.leftButton.isPressed;
        }
        catch (Exception)
        {
            // Reports "not held" when there is no mouse device or the Input System call throws.
            return false;
        }
    }

    private static void UpdateCountdown()
    {
        float now = Time.realtimeSinceStartup;
        bool changed = false;

        // Walks backward so RemoveAt does not shift the entries that are still to be checked.
        for (int i = _pending.Count - 1; i >= 0; i--)
        {
            if (now >= _pending[i].ExpiresAt)
            {
                var req = _pending[i];
                _pending.RemoveAt(i);
                if (req.RowGo != null) Object.Destroy(req.RowGo);
                changed = true;
            }
        }

        // An empty queue hides the window whether or not anything expired this frame.
        if (_pending.Count == 0)
        {
            Hide("all requests expired");
            return;
        }

        if (changed) RebuildRows();

        for (int i = 0; i < _pending.Count; i++)
        {
            var req = _pending[i];
            if (req.TimerLabel != null)
            {
                // Rounds the remaining time up and never goes below zero: 12.3s left shows 13.
                int left = Mathf.Max(0, Mathf.CeilToInt(req.ExpiresAt - now));
                req.TimerLabel.SetText("{0} с", left);
            }
        }

        if (_queueLabel != null)
        {
            // The number of requests beyond the visible cap. With 8 pending and a cap of 6 the
            // label reads "+2", and with 6 or fewer it is cleared.
            int extra = _pending.Count - MaxVisibleRows();
            _queueLabel.text = extra > 0 ? $"+{extra} ещё в очереди" : string.Empty;
        }
    }

    private static Vector2 ClampToScreen(RectTransform parent, Vector2 pos)
    {
        var rect = parent.rect;
        // pos is the top edge (the pivot), and the current height is used, so the allowed range
        // narrows as rows are added.
        float halfW = WINDOW_W * 0.5f;
        float height = _windowRect!.sizeDelta.y;
        // Keeps the full width inside the parent rect. For a 1920-wide rect spanning -960 to 960,
        // x is held within -800 to 800.
        pos.x = Mathf.Clamp(pos.x, rect.xMin + halfW, rect.xMax - halfW);
        pos.y = Mathf.Clamp(pos.y, rect.yMin + height, rect.yMax);
        return pos;
    }

    /// <summary>
    /// Captures the shortest name before the fixed phrase and the seconds digits, ignoring case.
    /// The Russian pattern below is case-sensitive and has the same two groups.
    /// </summary>
    private static readonly Regex _requestRx = new(
        @"^(.+?) has requested to teleport to you, you have (\d+) seconds? to respond",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex _requestRuRx = new(
        @"^Запрос на телепорт от (.+?): у вас (\d+) сек",
        RegexOptions.Compiled);

    /// <summary>
    /// Strips rich-text tags such as color markup before matching, so names and digits are not
    /// split by tags.
    /// </summary>
    private static readonly Regex _tagsRx = new(@"<.*?>", RegexOptions.Compiled);

    /// <summary>
    /// Holds one queued request. ExpiresAt is in Time.realtimeSinceStartup seconds, and RowGo stays
    /// null until RebuildRows builds its row.
    /// </summary>
    private sealed class PendingRequest
    {
        public string PlayerName;
        public float ExpiresAt;
        public GameObject RowGo;
        public TextMeshProUGUI NameLabel;
        public TextMeshProUGUI TimerLabel;
    }

    /// <summary>
    /// Arrival order is also the row order on screen; the first MaxVisibleRows entries are shown.
    /// </summary>
    private static readonly List<PendingRequest> _pending = new();

    /// <summary>
    /// Returns true only when the message matched and a request was queued or refreshed. It returns
    /// false when the feature is disabled, the text is blank, neither pattern matches, or the
    /// captured name is blank.
    /// </summary>
    internal static bool TryHandleMessage(string raw)
    {
        if (!Plugin.RequestPopupEnabled || string.IsNullOrWhiteSpace(raw)) return false;

        string clean = _tagsRx.Replace(raw, string.Empty).Trim();

        var m = _requestRx.Match(clean);
        if (!m.Success) m = _requestRuRx.Match(clean);
        if (!m.Success) return false;

        string playerName = m.Groups[1].Value.Trim();
        // Digits too large for an int, such as "99999999999", fail to parse and fall back to 30
        // seconds.
        if (!int.TryParse(m.Groups[2].Value, out int seconds)) seconds = 30;
        if (string.IsNullOrWhiteSpace(playerName)) return false;

        AddRequest(playerName, seconds);
        return true;
    }

    private static void AddRequest(string playerName, int seconds)
    {
        float now = Time.realtimeSinceStartup;
        // The time window is clamped to 5 to 600 seconds, so 2 gives 5 and 900 gives 600.
        float expiresAt = now + Mathf.Clamp(seconds, 5, 600);

        // Names match without regard to case, so a second request from the same player reuses the
        // existing entry instead of adding a row.
        var existing = _pending.Find(r => r.PlayerName.Equals(playerName, StringComparison.OrdinalIgnoreCase));
        if (existing != null)
        {
            // Expiry changes only if it differs by more than a second. For an entry expiring at
            // 100, a new value of 100.5 keeps 100 while 130 replaces it. The row itself is
            // untouched, and the timer label picks up the change on the next countdown.
            if (Mathf.Abs(existing.ExpiresAt - expiresAt) > 1f) existing.ExpiresAt = expiresAt;
            Show();
            return;
        }

        var req = new PendingRequest { PlayerName = playerName, ExpiresAt = expiresAt };
        _pending.Add(req);

        // Show runs before RebuildRows so the window and rows area exist by the time the row is
        // built.
        Show();
        RebuildRows();
        Core.Log.LogInfo($"[ScarletTeleportGUI][UI] Popup shown for '{playerName}' ({seconds}s).");
    }

    private static void Show()
    {
        // Builds the window lazily if it is missing, which works only while a canvas is set.
        // Without one Show does nothing.
        if (_window == null) Build();
        if (_window == null) return;

        _window.transform.SetAsLastSibling();
        _window.SetActive(true);
        _visible = true;
    }

    /// <summary>
    /// Hides the window without touching the queue, so pending requests reappear on the next Show
    /// unless they have expired by then.
    /// </summary>
    private static void Hide(string reason = "hidden")
    {
        if (_visible)
            Core.Log.LogInfo($"[ScarletTeleportGUI][UI] Popup hidden ({reason}).");

        _visible = false;
        _dragging = false;
        _pointerOver = false;
        _enteredHeld = false;
        if (_windowRect != null) DragService.Cancel(_windowRect);
        if (_window != null) _window.SetActive(false);
    }

    private static void OnAccept(string playerName)
    {
        Core.Log.LogInfo($"[ScarletTeleportGUI][UI] Popup Accept clicked: {playerName}.");

        // Acts only if the request is still queued; it may have expired or been removed since the
        // row was drawn.
        if (RemoveByName(playerName))
        {
            // Keeps input suppressed for 0.6s after the click, covering the frames after the row
            // is destroyed or the window hides.
            _suppressUntil = Time.realtimeSinceStartup + 0.6f;
            CommandSender.Send(".stp tpa " + playerName);
            Core.Log.LogInfo($"[ScarletTeleportGUI] Accepted teleport request from: {playerName}");
        }
    }

    private static void OnDeny(string playerName)
    {
        Core.Log.LogInfo($"[ScarletTeleportGUI][UI] Popup Deny clicked: {playerName}.");

        if (RemoveByName(playerName))
        {
            _suppressUntil = Time.realtimeSinceStartup + 0.6f;
            CommandSender.Send(".stp tpd " + playerName);
            Core.Log.LogInfo($"[ScarletTeleportGUI] Denied teleport request from: {playerName}");
        }
    }

    /// <summary>
    /// Removes the first entry whose name matches without regard to case and destroys its row. It
    /// then hides the window when the queue is empty, or re-lays out the remaining rows. It returns
    /// false when no entry matches.
    /// </summary>
    private static bool RemoveByName(string playerName)
    {
        int idx = _pending.FindIndex(r => r.PlayerName.Equals(playerName, StringComparison.OrdinalIgnoreCase));
        if (idx < 0) return false;

        var req = _pending[idx];
        _pending.RemoveAt(idx);
        if (req.RowGo != null) Object.Destroy(req.RowGo);

        if (_pending.Count == 0)
            Hide("queue empty");
        else
            RebuildRows();

        return true;
    }

    private static void OnPinClicked()
    {
        Core.Log.LogInfo($"[ScarletTeleportGUI][UI] Popup pin toggled: {!_pinned}.");
        // Toggling also ends any drag in progress, so pinning freezes the window where it is. The
        // new state is saved with the current position.
        _pinned = !_pinned;
        _dragging = false;
        if (_windowRect != null) DragService.Cancel(_windowRect);

        RefreshPinVisual();
        SavePosition();
    }

    private static void OnCloseClicked()
    {
        Hide("closed via X");
    }

    private static void RefreshPinVisual()
    {
        if (_pinLabel != null)
        {
            // The label and background both follow _pinned; this runs once at build time and again
            // on each toggle.
            _pinLabel.text = _pinned ? "Закреплено" : "Закрепить";
            _pinLabel.color = _pinned ? TextPrimary : TextMuted;
        }

        if (_pinGraphic != null)
        {
            _pinGraphic.color = _pinned ? PinOnBg : PinOffBg;
            ClickService.Rebase(_pinGraphic);
        }
    }

    private static Vector2 LoadPosition()
    {
        // The stored position is clamped with the empty-window height before use.
        var pos = new Vector2(Plugin.RequestPopupX, Plugin.RequestPopupY);
        return ClampToCanvas(pos);
    }

    /// <summary>
    /// Uses the empty-window height (38), because this runs when the window is built, before any
    /// rows exist; pos is the top edge (the pivot).
    /// </summary>
    private static Vector2 ClampToCanvas(Vector2 pos)
    {
        if (_canvas == null) return pos;
        var rect = ((RectTransform)_canvas.transform).rect;
        float halfW = WINDOW_W * 0.5f;
        float height = HEADER_H + PAD * 2;
        pos.x = Mathf.Clamp(pos.x, rect.xMin + halfW, rect.xMax - halfW);
        pos.y = Mathf.Clamp(pos.y, rect.yMin + height, rect.yMax);
        return pos;
    }

    private static void SavePosition()
    {
        // Without a window it saves the configured position back, so only the pin state changes.
        var pos = _windowRect != null ? _windowRect.anchoredPosition : LoadPosition();
        Plugin.SaveRequestPopupState(pos.x, pos.y, _pinned);
    }

    /// <summary>
    /// Tears down the window and clears the queue like ResetState. Unlike it, Reset keeps _pinned
    /// as it is and does not call DragService.Cancel.
    /// </summary>
    internal static void Reset()
    {
        _pending.Clear();
        _visible = false;
        _dragging = false;
        _pointerOver = false;
        _enteredHeld = false;
        _built = false;
        _canvas = null;
        if (_window != null) Object.Destroy(_window);

        _window = null;
        _windowRect = null;
        _headerRect = null;
        _dragHandle = null;
        _rowsRoot = null;
        _queueLabel = null;
        _pinLabel = null;
        _pinGraphic = null;
    }

    private static GameObject MakeChild(string name, Transform parent)
    {
        // Each child gets the popup's layer and a RectTransform before parenting. SetParent with
        // false keeps the local layout values that are set afterward.
        var go = new GameObject(name) { layer = _layer };
        go.AddComponent<RectTransform>();
        go.transform.SetParent(parent, false);
        return go;
    }

    /// <summary>
    /// The offsets are insets from each edge of the parent: left and bottom go into offsetMin,
    /// while right and top are negated into offsetMax.
    /// </summary>
    private static void Stretch(GameObject go, float left, float right, float bottom, float top)
    {
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = new Vector2(left, bottom);
        rect.offsetMax = new Vector2(-right, -top);
    }

    /// <summary>
    /// Anchors are fractions of the parent, with the padding as insets. In the 320-wide header the
    /// close button spans 291.2 to 316.8 before the 2-unit insets, which leaves about 21.6 units of
    /// width.
    /// </summary>
    private static void Frac(GameObject go, float x0, float y0, float x1, float y1,
        float pl = 0f, float pr = 0f, float pb = 0f, float pt = 0f)
    {
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = new Vector2(x0, y0);
        rect.anchorMax = new Vector2(x1, y1);
        rect.offsetMin = new Vector2(pl, pb);
        rect.offsetMax = new Vector2(-pr, -pt);
    }

    /// <summary>
    /// Anchors the object to all four edges with no offsets, so it takes the parent's exact size.
    /// </summary>
    private static void FillParent(GameObject go)
    {
        var rect = go.GetComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
    }
}
