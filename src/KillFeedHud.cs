/*
 * Shows PvP kill notices as a stack of rows on the custom GUI front layer. Push cleans the two
 * names and queues the kill. Update spawns at most one queued kill per frame while the rows on
 * screen number fewer than MaxEntries. Each row runs its own coroutine that slides in, holds,
 * fades, and then removes and destroys itself; hold and fade are shortened while more kills are
 * waiting. After BindGui, each GUI rebuild tears down the rows and puts their kills back at the
 * front of the queue so they replay on the new root.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace SolvoNo.PvpKillFeed
{
    public class KillFeedHud : MonoBehaviour
    {
        /// <summary>
        /// The two catch-up values replace the configured hold and fade times whenever the queue is
        /// non-empty, so a burst of kills moves through the limited slots faster.
        /// </summary>
        private const float SlideInSeconds = 0.2f;
        private const float CatchUpHoldSeconds = 1.25f;
        private const float CatchUpFadeSeconds = 0.25f;

        /// <summary>
        /// Null until Configure is called; layout, spacing and draining methods return early while
        /// it is null.
        /// </summary>
        private KillFeedConfig _cfg;
        private RectTransform _root;
        private VerticalLayoutGroup _stack;
        private Sprite _barSprite;
        /// <summary>
        /// Keeps the GUI event handler from being subscribed twice or removed when it was never
        /// added.
        /// </summary>
        private bool _guiBound;
        /// <summary>
        /// Rows currently spawned, in spawn order. Its count is checked against MaxEntries, and
        /// DestroyVisuals reads it to requeue what was showing.
        /// </summary>
        private readonly List<EntryView> _entries = new List<EntryView>();
        /// <summary>
        /// Kills not yet spawned, waiting for a free slot; DrainOne takes them first-in first-out.
        /// </summary>
        private readonly Queue<PendingKill> _queued = new Queue<PendingKill>();

        public bool LocalHidden { get; private set; }

        public void Configure(KillFeedConfig cfg) { _cfg = cfg; }

        public void BindGui()
        {
            if (_guiBound) return;
            _guiBound = true;
            GUIManager.OnCustomGUIAvailable += RebuildRoot;
        }

        public void UnbindGui()
        {
            if (!_guiBound) return;
            _guiBound = false;
            GUIManager.OnCustomGUIAvailable -= RebuildRoot;
        }

        /// <summary>
        /// Hiding discards queued kills so they do not replay when shown again. Rows already
        /// spawned keep animating, because their coroutines run on this component and not on the
        /// root that gets deactivated.
        /// </summary>
        public void SetLocalHidden(bool hidden)
        {
            LocalHidden = hidden;
            if (hidden) _queued.Clear();
            ApplyVisibility();
        }

        /// <summary>
        /// On a dedicated server only the visuals are torn down. Otherwise a fresh root is built
        /// without requeueing old rows, so kills from an earlier session are dropped.
        /// </summary>
        public void ResetSession()
        {
            LocalHidden = false;
            _queued.Clear();
            if (Plugin.IsDedicatedServer())
            {
                DestroyVisuals(false);
                return;
            }
            CreateRoot(false);
            ApplyVisibility();
        }

        /// <summary>
        /// Unlike Release, keeps the bar sprite so the next root can reuse it.
        /// </summary>
        public void ReleaseWorldUi()
        {
            UnbindGui();
            _queued.Clear();
            LocalHidden = false;
            DestroyVisuals(false);
        }

        public void Release()
        {
            UnbindGui();
            _queued.Clear();
            DestroyVisuals(false);
            DestroyBarSprite();
        }

        /// <summary>Re-anchor after config change.</summary>
        public void RefreshLayout()
        {
            ApplyAnchor();
            ApplySpacing();
            if (_stack != null) _stack.childAlignment = ChildAlignmentForAnchor();
        }

        /// <summary>
        /// A kill is dropped if the HUD is hidden or if either name is empty after sanitizing.
        /// Nothing shows here; Update spawns it on a later frame.
        /// </summary>
        public void Push(PvpKillEvent ev)
        {
            if (LocalHidden) return;
            string killer = NameResolver.Sanitize(ev.Killer);
            string victim = NameResolver.Sanitize(ev.Victim);
            if (string.IsNullOrEmpty(killer) || string.IsNullOrEmpty(victim)) return;
            _queued.Enqueue(new PendingKill { Killer = killer, Victim = victim, KillerColor = ev.KillerColor, VictimColor = ev.VictimColor });
        }

        /// <summary>
        /// Handler for the GUI-available event. Passing true carries the visible rows over to the
        /// new root, and any exception is logged as a warning instead of being thrown.
        /// </summary>
        private void RebuildRoot()
        {
            try { CreateRoot(true); }
            catch (Exception e) { Plugin.Log.LogWarning("Kill feed GUI rebuild failed: " + e.Message); }
        }

        /// <summary>
        /// Destroys the old visuals first, so when this returns early on a server or without a GUI
        /// front, the feed is left with no root at all.
        /// </summary>
        private void CreateRoot(bool requeueVisible)
        {
            DestroyVisuals(requeueVisible);
            if (Plugin.IsDedicatedServer()) return;

            GameObject front = GUIManager.CustomGUIFront;
            if (front == null) return;
            EnsureBarSprite();

            GameObject rootObj = new GameObject("PvPKillFeed_Root", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            rootObj.layer = 5;
            rootObj.transform.SetParent(front.transform, false);
            _root = rootObj.GetComponent<RectTransform>();
            // ApplyAnchor and ApplySpacing do nothing until _root and _stack are set, so both must
            // run after those fields are assigned.
            ApplyAnchor();

            _stack = rootObj.GetComponent<VerticalLayoutGroup>();
            _stack.childAlignment = ChildAlignmentForAnchor();
            _stack.childControlWidth = true;
            _stack.childControlHeight = true;
            _stack.childForceExpandWidth = true;
            _stack.childForceExpandHeight = false;
            _stack.padding = new RectOffset(0, 0, 0, 0);
            ApplySpacing();

            // The root sizes itself to its rows, so the pivot set in ApplyAnchor decides which way
            // the stack grows from the anchored corner.
            ContentSizeFitter fit = rootObj.GetComponent<ContentSizeFitter>();
            fit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ApplyVisibility();
        }

        /// <summary>
        /// Anchor, pivot and position all use the same corner. Center anchors keep OffsetX as
        /// given, including negatives. Side anchors clamp it to zero or more and mirror it on the
        /// right, so it always moves inward. Example: TopRight with OffsetX 20 and OffsetY 10 gives
        /// anchor (1,1) and position (-20,-10). BottomCenter with OffsetX -30 and OffsetY 10 gives
        /// anchor (0.5,0) and position (-30,10).
        /// </summary>
        private void ApplyAnchor()
        {
            if (_root == null || _cfg == null) return;
            HudAnchor anchor = _cfg.Position.Value;
            bool center = IsCenter(anchor);
            bool right = IsRight(anchor);
            bool bottom = IsBottom(anchor);
            float ax = center ? 0.5f : right ? 1f : 0f;
            float ay = bottom ? 0f : 1f;
            _root.anchorMin = new Vector2(ax, ay);
            _root.anchorMax = new Vector2(ax, ay);
            _root.pivot = new Vector2(ax, ay);
            int offsetX = _cfg.OffsetX.Value;
            int offsetY = Math.Max(0, _cfg.OffsetY.Value);
            float px = center ? offsetX : right ? -Math.Max(0, offsetX) : Math.Max(0, offsetX);
            _root.anchoredPosition = new Vector2(px, bottom ? offsetY : -offsetY);
            _root.sizeDelta = Vector2.zero;
        }

        private void ApplySpacing()
        {
            if (_stack == null || _cfg == null) return;
            _stack.spacing = Mathf.Max(0, _cfg.EntrySpacing.Value);
        }

        /// <summary>
        /// TopRight and any value not listed fall to the default, UpperRight. A null config gives
        /// UpperCenter.
        /// </summary>
        private TextAnchor ChildAlignmentForAnchor()
        {
            if (_cfg == null) return TextAnchor.UpperCenter;
            switch (_cfg.Position.Value)
            {
                case HudAnchor.TopLeft: return TextAnchor.UpperLeft;
                case HudAnchor.TopCenter: return TextAnchor.UpperCenter;
                case HudAnchor.BottomLeft: return TextAnchor.LowerLeft;
                case HudAnchor.BottomCenter: return TextAnchor.LowerCenter;
                case HudAnchor.BottomRight: return TextAnchor.LowerRight;
                default: return TextAnchor.UpperRight;
            }
        }

        private static bool IsCenter(HudAnchor anchor) => anchor == HudAnchor.TopCenter || anchor == HudAnchor.BottomCenter;
        private static bool IsRight(HudAnchor anchor) => anchor == HudAnchor.TopRight || anchor == HudAnchor.BottomRight;
        private static bool IsBottom(HudAnchor anchor) => anchor == HudAnchor.BottomLeft || anchor == HudAnchor.BottomCenter || anchor == HudAnchor.BottomRight;

        /// <summary>
        /// Pins each row's content to the left edge, right edge or center of its row, matching the
        /// anchor's side, so rows of different widths line up along the screen edge.
        /// </summary>
        private Vector2 InnerPivot()
        {
            if (_cfg == null || IsCenter(_cfg.Position.Value)) return new Vector2(0.5f, 0.5f);
            return IsRight(_cfg.Position.Value) ? new Vector2(1f, 0.5f) : new Vector2(0f, 0.5f);
        }

        /// <summary>
        /// Start offset for the slide-in. Top-center rows drop from 18 units above and
        /// bottom-center rows rise from 18 below. Right and left rows come in from 24 units further
        /// out toward their own edge. Needs _cfg to be set.
        /// </summary>
        private Vector2 SlideOffset()
        {
            HudAnchor anchor = _cfg.Position.Value;
            if (IsCenter(anchor)) return new Vector2(0f, IsBottom(anchor) ? -18f : 18f);
            return IsRight(anchor) ? new Vector2(24f, 0f) : new Vector2(-24f, 0f);
        }

        /// <summary>
        /// Anchor and spacing are applied again on every spawn, so config edits take effect with
        /// the next kill even without RefreshLayout.
        /// </summary>
        private void Spawn(PendingKill pending)
        {
            if (_stack == null || _cfg == null || LocalHidden) return;
            ApplyAnchor();
            ApplySpacing();

            EntryView view = BuildRow(pending);
            if (view == null || view.Root == null) return;

            // New objects are added as the last child, so without NewestOnTop the newest row goes
            // to the bottom of the stack.
            if (_cfg.NewestOnTop.Value) view.Root.transform.SetAsFirstSibling();
            _entries.Add(view);

            // The forced rebuild places the row before the coroutine's first frame sets its slide
            // offset.
            LayoutRebuilder.ForceRebuildLayoutImmediate(_root);
            StartCoroutine(SafeRunEntry(view));
        }

        /// <summary>
        /// Builds KillLine (a layout element in the vertical stack) holding Content (background,
        /// fade group and horizontal layout), which holds the killer name, the sword icon and the
        /// victim name. KillLine has no layout group of its own, so the animation can move
        /// Content's anchoredPosition without the layout resetting it.
        /// </summary>
        private EntryView BuildRow(PendingKill pending)
        {
            // The icon is at least 8 units, and each padding value is clamped to 0–32.
            int iconSize = Math.Max(8, _cfg.IconSize.Value);
            int padX = Mathf.Clamp(_cfg.BackgroundPadX.Value, 0, 32);
            int padY = Mathf.Clamp(_cfg.BackgroundPadY.Value, 0, 32);

            // Outer fixed-height row: owns spacing slot & centering. Height = tallest child's measured height.
            GameObject rowObj = new GameObject("KillLine", typeof(RectTransform), typeof(LayoutElement));
            rowObj.layer = 5;
            rowObj.transform.SetParent(_stack.transform, false);
            LayoutElement rowElement = rowObj.GetComponent<LayoutElement>();
            rowElement.flexibleWidth = 1f;

            GameObject motionObj = new GameObject("Content", typeof(RectTransform), typeof(CanvasGroup), typeof(HorizontalLayoutGroup), typeof(ContentSizeFitter), typeof(Image));
            motionObj.layer = 5;
            motionObj.transform.SetParent(rowObj.transform, false);
            RectTransform motion = motionObj.GetComponent<RectTransform>();
            Vector2 pivot = InnerPivot();
            motion.anchorMin = pivot;
            motion.anchorMax = pivot;
            motion.pivot = pivot;
            motion.anchoredPosition = Vector2.zero;

            HorizontalLayoutGroup motionLayout = motionObj.GetComponent<HorizontalLayoutGroup>();
            motionLayout.childAlignment = TextAnchor.MiddleCenter;
            motionLayout.childControlWidth = true;
            motionLayout.childControlHeight = true;
            motionLayout.childForceExpandWidth = false;
            motionLayout.childForceExpandHeight = false;
            motionLayout.spacing = 8f;
            motionLayout.padding = new RectOffset(padX, padX, padY, padY);

            ContentSizeFitter motionFit = motionObj.GetComponent<ContentSizeFitter>();
            motionFit.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            motionFit.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            Image bg = motionObj.GetComponent<Image>();
            bg.sprite = _barSprite;
            bg.type = Image.Type.Simple;
            // The bar sprite is plain white, so this color makes it black, with the configured
            // alpha clamped to 0–1.
            bg.color = new Color(0, 0, 0, Mathf.Clamp01(_cfg.BackgroundAlpha.Value));
            bg.raycastTarget = false;

            TextMeshProUGUI killer = CreateName(motionObj.transform, pending.Killer, pending.KillerColor);
            CreateIcon(motionObj.transform, iconSize);
            TextMeshProUGUI victim = CreateName(motionObj.transform, pending.Victim, pending.VictimColor);

            // Height = taller of (icon, name) + vertical padding.
            float rowH = MeasureRowHeight(killer, victim, iconSize, padY);
            rowElement.minHeight = rowH;
            rowElement.preferredHeight = rowH;
            rowElement.flexibleHeight = 0f;

            // Safety net: if the row ended up taller than computed, grow once.
            LayoutRebuilder.ForceRebuildLayoutImmediate(motion);
            // The row height is only raised here, never lowered below the measured value.
            float effective = motion.rect.height;
            if (effective > rowH) { rowElement.minHeight = effective; rowElement.preferredHeight = effective; }

            CanvasGroup group = motionObj.GetComponent<CanvasGroup>();
            // The row starts fully transparent; AnimateEntry fades it in from the next frame.
            group.alpha = 0f;
            group.blocksRaycasts = false;
            group.interactable = false;

            // Keeping the pending kill lets DestroyVisuals requeue this row if the GUI is rebuilt
            // while it is on screen.
            return new EntryView { Root = rowObj, Motion = motion, Group = group, HasPending = true, Pending = pending };
        }

        /// <summary>
        /// Font size is at least 8. No wrapping plus overflow lets the fitter size the label to the
        /// full name on one line. If Jotunn's font is not available, the component's default font
        /// stays.
        /// </summary>
        private TextMeshProUGUI CreateName(Transform parent, string name, Color color)
        {
            GameObject obj = new GameObject("Name", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(ContentSizeFitter), typeof(Outline));
            obj.layer = 5;
            obj.transform.SetParent(parent, false);

            TextMeshProUGUI tmp = obj.GetComponent<TextMeshProUGUI>();
            tmp.raycastTarget = false;
            tmp.text = name;
            tmp.color = color;
            tmp.fontSize = Math.Max(8, _cfg.FontSize.Value);
            tmp.fontStyle = FontStyles.Bold;
            tmp.characterSpacing = -1.2f;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.overflowMode = TextOverflowModes.Overflow;
            tmp.alignment = TextAlignmentOptions.MidlineLeft;
            tmp.enableAutoSizing = false;

            TMP_FontAsset font = GUIManager.Instance != null ? GUIManager.Instance.TMP_AveriaSansLibre : null;
            if (font != null) tmp.font = font;

            Outline outline = obj.GetComponent<Outline>();
            outline.effectColor = new Color(0, 0, 0, 0.92f);
            outline.effectDistance = new Vector2(1f, -1f);
            outline.useGraphicAlpha = true;

            // Fit the text's own RectTransform to its natural size.
            ContentSizeFitter fitter = obj.GetComponent<ContentSizeFitter>();
            fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            return tmp;
        }

        private static float MeasureRowHeight(TextMeshProUGUI killer, TextMeshProUGUI victim, int iconSize, int padY)
        {
            float textH = Mathf.Max(MeasureNameHeight(killer), MeasureNameHeight(victim));
            return Mathf.Max(iconSize, textH) + (padY * 2f);
        }

        /// <summary>
        /// Forcing the mesh update makes preferredHeight reflect the text just assigned. The result
        /// is never below the font size, so short or empty text does not shrink the row.
        /// </summary>
        private static float MeasureNameHeight(TextMeshProUGUI tmp)
        {
            if (tmp == null) return 0f;
            tmp.ForceMeshUpdate(true, false);
            return Mathf.Max(tmp.preferredHeight, tmp.fontSize);
        }

        /// <summary>
        /// Size is set both as minimum and preferred layout size, so the horizontal layout cannot
        /// shrink it. sizeDelta gives it the same size before the first layout pass.
        /// </summary>
        private Image CreateIcon(Transform parent, int size)
        {
            GameObject obj = new GameObject("KillIcon", typeof(RectTransform), typeof(LayoutElement), typeof(Image));
            obj.layer = 5;
            obj.transform.SetParent(parent, false);
            LayoutElement layout = obj.GetComponent<LayoutElement>();
            layout.preferredWidth = size;
            layout.preferredHeight = size;
            layout.minWidth = size;
            layout.minHeight = size;
            obj.GetComponent<RectTransform>().sizeDelta = new Vector2(size, size);

            Image img = obj.GetComponent<Image>();
            img.raycastTarget = false;
            img.preserveAspect = true;
            img.color = Color.white;
            img.sprite = KillFeedAssets.Sword;
            return img;
        }

        /// <summary>
        /// Created once and shared by every row and every rebuilt root; only DestroyBarSprite frees
        /// it.
        /// </summary>
        private void EnsureBarSprite()
        {
            if (_barSprite != null) return;
            Texture2D tex = new Texture2D(1, 1, TextureFormat.RGBA32, false);
            tex.SetPixel(0, 0, Color.white);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.filterMode = FilterMode.Point;
            tex.Apply();
            _barSprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f), 1f);
        }

        /// <summary>
        /// Steps the inner animation by hand, because C# does not allow yield return inside a try
        /// block that has a catch. An exception is logged and ends only this row's coroutine.
        /// </summary>
        private IEnumerator SafeRunEntry(EntryView view)
        {
            IEnumerator routine;
            try { routine = AnimateEntry(view); }
            catch (Exception e) { Plugin.Log.LogWarning("Kill feed animation failed to start: " + e.Message); yield break; }

            while (true)
            {
                bool advanced;
                try { advanced = routine.MoveNext(); }
                catch (Exception e) { Plugin.Log.LogWarning("Kill feed animation error: " + e.Message); break; }
                if (!advanced) break;
                yield return routine.Current;
            }
        }

        /// <summary>
        /// Uses unscaled time, so changes to the time scale do not stretch it. The objects are
        /// checked again after every yield because they can be destroyed between frames.
        /// </summary>
        private IEnumerator AnimateEntry(EntryView view)
        {
            if (view == null || view.Motion == null || view.Group == null) yield break;
            Vector2 slide = SlideOffset();
            view.Motion.anchoredPosition = slide;

            float t = 0f;
            while (t < SlideInSeconds)
            {
                if (view.Root == null || view.Motion == null) yield break;
                t += Time.unscaledDeltaTime;
                float p = Mathf.Clamp01(t / SlideInSeconds);
                // Quadratic ease-out: p = 0.5 gives 0.75, so most of the movement happens early.
                float eased = 1f - (1f - p) * (1f - p);
                view.Group.alpha = eased;
                view.Motion.anchoredPosition = Vector2.Lerp(slide, Vector2.zero, eased);
                yield return null;
            }

            if (view.Root == null || view.Motion == null) yield break;
            view.Group.alpha = 1f;
            view.Motion.anchoredPosition = Vector2.zero;

            float holdElapsed = 0f;
            while (true)
            {
                if (view.Root == null || view.Motion == null) yield break;
                // Recomputed every frame. If a kill is queued during the hold, the target drops to
                // 1.25 s, and a row already held that long leaves at once. The configured duration
                // has a floor of 0.1 s.
                float hold = _queued.Count > 0 ? CatchUpHoldSeconds : Math.Max(0.1f, _cfg.EntryDurationSeconds.Value);
                if (holdElapsed >= hold) break;
                holdElapsed += Time.unscaledDeltaTime;
                yield return null;
            }

            t = 0f;
            while (true)
            {
                if (view.Root == null || view.Group == null) yield break;
                // The fade length can also switch mid-fade, which makes alpha jump. Example: at t
                // = 0.2 with a 1.0 s fade, alpha is 0.8; if a kill is then queued, the fade
                // becomes 0.25 s and alpha becomes 0.2. The configured value has a floor of 0.05
                // s.
                float fade = _queued.Count > 0 ? CatchUpFadeSeconds : Math.Max(0.05f, _cfg.FadeOutSeconds.Value);
                if (t >= fade) break;
                t += Time.unscaledDeltaTime;
                view.Group.alpha = 1f - Mathf.Clamp01(t / fade);
                yield return null;
            }

            // Removing the row frees a slot, so DrainOne can spawn the next queued kill.
            _entries.Remove(view);
            if (view.Root != null) Destroy(view.Root);
        }

        /// <summary>
        /// The feed shows only when there is a local player, the game HUD is absent or visible, and
        /// the feed is not locally hidden. SetActive is called only when the state changes.
        /// </summary>
        private void ApplyVisibility()
        {
            if (_root == null) return;
            bool gameHud = Player.m_localPlayer != null && (Hud.instance == null || Hud.instance.IsVisible());
            bool show = !LocalHidden && gameHud;
            if (_root.gameObject.activeSelf != show) _root.gameObject.SetActive(show);
        }

        /// <summary>
        /// Runs every frame and spawns at most one kill per frame. Exceptions are caught and
        /// ignored so a failure does not escape Update.
        /// </summary>
        private void Update()
        {
            try
            {
                ApplyVisibility();
                if (_queued.Count > 0) DrainOne();
            }
            catch { /* swallow to never break */ }
        }

        /// <summary>
        /// CompactEntries runs first so rows already destroyed do not hold slots. MaxEntries has a
        /// floor of 1. While the feed is full, kills stay queued until a row finishes its fade.
        /// </summary>
        private void DrainOne()
        {
            if (LocalHidden || _stack == null || _cfg == null) return;
            CompactEntries();
            int max = Math.Max(1, _cfg.MaxEntries.Value);
            if (_entries.Count >= max || _queued.Count == 0) return;
            Spawn(_queued.Dequeue());
        }

        private void CompactEntries()
        {
            for (int i = _entries.Count - 1; i >= 0; i--)
            {
                EntryView view = _entries[i];
                if (view == null || view.Root == null) _entries.RemoveAt(i);
            }
        }

        /// <summary>
        /// Coroutines are stopped first so no animation keeps touching rows being thrown away. When
        /// requeueing, the rows on screen go back in spawn order, ahead of kills already waiting.
        /// Example: rows A and B showing with C queued becomes the queue A, B, C.
        /// </summary>
        private void DestroyVisuals(bool requeueVisible)
        {
            StopAllCoroutines();
            if (requeueVisible && _entries.Count > 0)
            {
                PendingKill[] visible = new PendingKill[_entries.Count];
                int visibleCount = 0;
                for (int i = 0; i < _entries.Count; i++)
                {
                    EntryView view = _entries[i];
                    if (view != null && view.HasPending) visible[visibleCount++] = view.Pending;
                }
                int queuedCount = _queued.Count;
                PendingKill[] pending = queuedCount > 0 ? new PendingKill[queuedCount] : Array.Empty<PendingKill>();
                for (int i = 0; i < queuedCount; i++) pending[i] = _queued.Dequeue();
                _queued.Clear();
                for (int i = 0; i < visibleCount; i++) _queued.Enqueue(visible[i]);
                for (int i = 0; i < pending.Length; i++) _queued.Enqueue(pending[i]);
            }
            _entries.Clear();
            if (_root != null)
            {
                // Destroy takes effect only at the end of the frame, so the root is deactivated
                // first to hide it at once.
                _root.gameObject.SetActive(false);
                Destroy(_root.gameObject);
                _root = null;
            }
            // With _stack null, Spawn and DrainOne do nothing until CreateRoot builds a new root.
            _stack = null;
        }

        /// <summary>
        /// The texture is read before the sprite is destroyed and then destroyed on its own,
        /// because destroying a sprite does not free the texture it was created from.
        /// </summary>
        private void DestroyBarSprite()
        {
            if (_barSprite == null) return;
            Texture2D tex = _barSprite.texture;
            Destroy(_barSprite);
            if (tex != null) Destroy(tex);
            _barSprite = null;
        }

        /// <summary>
        /// Holds the already-sanitized names and the colors; copied into EntryView so a row can be
        /// queued again.
        /// </summary>
        private struct PendingKill
        {
            public string Killer;
            public string Victim;
            public Color KillerColor;
            public Color VictimColor;
        }

        /// <summary>
        /// Root is the row in the vertical stack, Motion is the Content rect that slides, and Group
        /// controls its fade.
        /// </summary>
        private class EntryView
        {
            public GameObject Root;
            public RectTransform Motion;
            public CanvasGroup Group;
            public bool HasPending;
            public PendingKill Pending;
        }
    }
}
