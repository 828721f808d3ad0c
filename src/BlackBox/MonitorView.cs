/*
 * Drives a second picture on the ship's map monitor: a private UI camera draws a canvas into a
 * render texture, and a copy of the monitor's on-screen material shows that texture in place of
 * the game's own. StartReplay ties a tape to the game clock, and Tick retries the start every
 * frame until both the tape and the monitor exist. After that, LateTick refreshes the header,
 * timeline, top-down icons, video frame and audio each frame. When no replay is running, LateTick
 * can instead show a timed banner over the live map after OnTapeSealed. All state is static and
 * shared: _mode chooses between Off, Alert and Replay, Build creates the UI once, ApplyLayout
 * arranges the panels when the mode or layout changes, and StopReplay or RestoreMonitor hands the
 * monitor back to the game's material.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering.HighDefinition;
using UnityEngine.UI;

namespace BlackBox
{
    // UI renders to an orthographic RenderTexture that becomes the main-map
    // material's texture.
    internal static class MonitorView
    {
        /// <summary>
        /// Off leaves the monitor to the game, Alert shows the banner over the live map, and Replay
        /// plays _tape. Only TryStartPending and LateTick move into Alert or Replay, and StopReplay
        /// always returns to Off.
        /// </summary>
        private enum Mode { Off, Alert, Replay }
        private static Mode _mode = Mode.Off;
        private static Tape _tape;
        /// <summary>
        /// Key of a requested tape that has not started yet. While it is non-null, Tick retries
        /// TryStartPending every frame and OnTapeSealed refuses new alerts.
        /// </summary>
        private static int? _pendingKey;
        /// <summary>
        /// Game time at which the death falls in playback. Playhead is measured from it, so it is
        /// negative before the death and positive after.
        /// </summary>
        private static float _deathOnClock;
        /// <summary>
        /// Seconds after the death that the requested replay runs. Both UpdateReplay and
        /// TryStartPending give up 2 seconds past this.
        /// </summary>
        private static float _endAfterDeath;
        private static Layout _layout;

        /// <summary>
        /// Tape named by the banner. It is cleared when a replay starts, when StopReplay runs with
        /// keepAlertOff, or when the alert times out.
        /// </summary>
        private static Tape _alertTape;
        private static float _alertUntil;

        /// <summary>
        /// Interpolated victim position at the playhead, refreshed by Tick while replaying.
        /// FocusInside mirrors bit 1 of the sampled flags, and both keep their last values when
        /// there is no sample.
        /// </summary>
        public static Vector3 FocusPos;
        public static bool FocusInside;

        /// <summary>
        /// Both conditions are needed: StopReplay clears _tape and _mode together, but UpdateReplay
        /// can stop the replay in the middle of a frame.
        /// </summary>
        public static bool Replaying => _mode == Mode.Replay && _tape != null;
        /// <summary>
        /// Returns -1 whenever no replay is running, including while one is still pending.
        /// </summary>
        public static int PlayingKey => Replaying ? _tape.Key : -1;
        public static Layout CurrentLayout => _layout;
        /// <summary>
        /// Null when no round exists, so every caller checks it before touching the screen.
        /// </summary>
        private static ManualCameraRenderer MapScreen =>
            StartOfRound.Instance != null ? StartOfRound.Instance.mapScreen : null;

        // ------------------------------------------------------------------
        // API
        // ------------------------------------------------------------------

        public static void OnTapeSealed(Tape tape)
        {
            // A running or pending replay suppresses the alert, so the banner never covers a
            // replay. Otherwise the banner lasts 10 seconds of game time from here.
            if (Replaying || _pendingKey != null) return;
            _alertTape = tape;
            _alertUntil = Time.time + 10f;
        }

        /// <summary>
        /// before and after are the tape's window around the death, and elapsed is how far the
        /// shared replay has already run, so a late caller joins mid-playback. Example: before 5
        /// and elapsed 2 put the death 3 seconds from now, so Playhead starts at -3.
        /// </summary>
        public static void StartReplay(int key, Layout layout, float before, float after, float elapsed)
        {
            // Clears any running replay, pending request and alert first, so at most one replay
            // exists at a time.
            StopReplay(keepAlertOff: true);
            // Nothing starts while no round exists or the ship is in its ship phase; LateTick
            // cancels replays in that state too.
            if (StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase) return;

            _pendingKey = key;
            _layout = layout;
            _deathOnClock = Time.time + before - elapsed;
            _endAfterDeath = after;

            // The tape or the ship monitor might not be ready yet.
            TryStartPending();
            // If the start is still waiting, Tick keeps calling TryStartPending until it succeeds
            // or the time runs out.
            if (_pendingKey != null) Plugin.Debug($"Waiting for local tape {key} or ship monitor.");
        }

        private static void TryStartPending()
        {
            // Uses the same cut-off as UpdateReplay, so a tape that turns up late never starts a
            // replay that would stop at once.
            if (Playhead > _endAfterDeath + 2f)
            {
                Plugin.Log.LogInfo($"Replay ended before local tape {_pendingKey} and its monitor were ready.");
                _pendingKey = null;
                return;
            }
            // _pendingKey is always set here, because both callers check or assign it first.
            var tape = TapeStore.Get(_pendingKey.Value);
            // If either the tape or the monitor is missing, nothing changes and the next Tick
            // tries again.
            if (tape == null || MapScreen == null) return;

            // Build reads MapScreen to size the texture, which is why it runs only after the null
            // check above.
            Build();
            _pendingKey = null;
            _tape = tape;
            _mode = Mode.Replay;
            // Setting -1 forces the first video frame to decode, and clearing the audio fields
            // forces a fresh clip and a fresh start for this tape.
            _videoFrame = -1;
            _audioStarted = false;
            _audioFor = null;
            _alertTape = null;

            // Hides icons left over from an earlier tape; UpdateMap shows again only those it uses
            // at the current time.
            foreach (var icon in _icons.Values) icon.Root.gameObject.SetActive(false);
            // Paired with MapPatch.EndReplay in StopReplay, which runs only once _mode is Replay.
            MapPatch.BeginReplay(MapScreen);
            ApplyLayout();
            Plugin.Debug($"MonitorView: replay {tape.Key} ({tape.VictimName}), layout {_layout}.");
        }

        /// <summary>
        /// With keepAlertOff true, a waiting alert is dropped too. With false, the alert is kept,
        /// so LateTick can show it again while its time remains.
        /// </summary>
        public static void StopReplay(bool keepAlertOff)
        {
            _pendingKey = null;
            // Only a replay that actually started is ended in MapPatch; a pending one never
            // reached BeginReplay.
            if (_mode == Mode.Replay) MapPatch.EndReplay();
            if (_speaker != null) _speaker.Stop();
            _mode = Mode.Off;
            _tape = null;
            if (keepAlertOff) _alertTape = null;
            // Always hands the material back and turns the UI camera off, whether the mode was
            // Replay or Alert.
            RestoreMonitor();
        }

        /// <summary>
        /// Outside a replay the layout is only stored, and it is applied when the next replay
        /// starts.
        /// </summary>
        public static void SetLayout(Layout l)
        {
            _layout = l;
            if (_mode == Mode.Replay) ApplyLayout();
        }

        /// <summary>
        /// Cycles through the three layouts by enum value and wraps to 0 after 2; without media it
        /// always returns Map. Example: value 2 gives (2 + 1) % 3 = 0.
        /// </summary>
        public static Layout NextLayout()
        {
            if (_tape == null || _tape.MediaUnavailable) return Layout.Map;
            return (Layout)(((int)_layout + 1) % 3);
        }

        // ------------------------------------------------------------------
        // Per frame.
        // ------------------------------------------------------------------

        public static void Tick()
        {
            // Retries a waiting start once per frame, before anything is sampled.
            if (_pendingKey != null) TryStartPending();
            if (_mode != Mode.Replay || _tape == null) return;
            float t = Playhead;
            // The focus fields change only when the victim has a sample at t; otherwise they keep
            // their previous values.
            if (Sample(_tape, _tape.VictimId, t, out var st))
            {
                FocusPos = st.Pos;
                FocusInside = (st.Flags & StateFlags.Inside) != 0;
            }
        }

        // ------------------------------------------------------------------
        // Per frame, late.
        // ------------------------------------------------------------------

        public static void LateTick()
        {
            var screen = MapScreen;

            // Leaving the round or entering the ship phase cancels a running replay, a pending one
            // and any alert.
            bool unavailable = StartOfRound.Instance == null || StartOfRound.Instance.inShipPhase;
            if (unavailable)
            {
                if (_pendingKey != null || _mode != Mode.Off) StopReplay(keepAlertOff: true);
                return;
            }
            // Without a monitor nothing is drawn, but the replay state is kept for a later frame.
            if (screen == null) return;

            if (_mode == Mode.Replay)
            {
                // UpdateReplay may stop the replay itself, so Replaying is checked again before
                // the texture is shown.
                UpdateReplay();
                if (Replaying) ShowOnMonitor();
            }
            else if (_alertTape != null && Time.time < _alertUntil &&
                     MapPatch.ScreenOn(screen))
            {
                // An alert can come before any replay has built the UI, so Build runs here too;
                // after the first time it returns at once.
                Build();
                // ApplyLayout runs only when entering Alert, because it resets the panel
                // placement.
                if (_mode != Mode.Alert) { _mode = Mode.Alert; ApplyLayout(); }
                UpdateAlert();
                ShowOnMonitor();
            }
            else if (_mode == Mode.Alert)
            {
                // The alert timed out, the screen was switched off, or the alert was cleared, so
                // the monitor goes back to the game.
                _mode = Mode.Off;
                _alertTape = null;
                RestoreMonitor();
            }

            // The UI camera renders only while a mode is active, so the texture is not redrawn
            // while Off.
            if (_uiCam != null) _uiCam.enabled = _mode != Mode.Off;
        }

        /// <summary>
        /// Seconds from the death in playback. Example: death at Time 100 and Time 97.5 give -2.5.
        /// </summary>
        private static float Playhead => Time.time - _deathOnClock;

        // ------------------------------------------------------------------
        // Building. One canvas, one camera, one render texture; the UI camera
        // draws only its own texture.
        // ------------------------------------------------------------------

        public static RenderTexture Picture => _rt;

        private static GameObject _root;
        private static Camera _uiCam;
        private static RenderTexture _rt;
        private static RectTransform _canvasRt;

        private static RectTransform _header, _footer;
        private static RectTransform _mapPanel, _videoPanel, _audioPanel, _overlay, _banner;
        private static RawImage _mapImg, _videoImg;
        private static TextMeshProUGUI _title, _who, _tapeNo, _videoLabel, _videoTime;
        private static TextMeshProUGUI _videoStatus, _tStart, _tEnd, _hint, _bannerText, _mapLabel;
        private static Image _bar, _barFill, _playhead, _recDot, _bannerDot;
        private static UiLine _wave;

        private static readonly List<Image> _ticks = new List<Image>();

        /// <summary>
        /// Creates the whole UI once and keeps it across scene loads; later calls return at once.
        /// It requires MapScreen to be non-null, which both callers check first.
        /// </summary>
        private static void Build()
        {
            if (_root != null) return;

            // Size the canvas like the screen so text is the same size either way.
            var mapCamTex = MapScreen.mapCamera != null ? MapScreen.mapCamera.targetTexture : null;
            // The texture is 1024 wide, and its height follows the map camera's aspect, or 1.6
            // when there is no camera texture. Example: aspect 1.6 gives 1024 by 640.
            float aspect = mapCamTex != null ? (float)mapCamTex.width / mapCamTex.height : 1.6f;
            int w = 1024, h = Mathf.RoundToInt(w / aspect);

            _rt = new RenderTexture(w, h, 16, RenderTextureFormat.ARGB32) { name = "BlackBoxMonitor" };
            _rt.Create();

            _root = new GameObject("BlackBox.Monitor");
            Object.DontDestroyOnLoad(_root);
            // The culling mask below keeps only layer 5, the layer set on the root and on the
            // canvas.
            _root.layer = 5;
            _root.transform.position = new Vector3(0, -4000, 0); // away from any real player

            // --- scene-less UI camera ---
            var camGo = new GameObject("BlackBox.UICam");
            camGo.transform.SetParent(_root.transform, false);
            _uiCam = camGo.AddComponent<Camera>();
            _uiCam.orthographic = true;
            // The orthographic size and the clip range enclose the canvas, which sits 5 units in
            // front through planeDistance.
            _uiCam.orthographicSize = 5f;
            _uiCam.nearClipPlane = 0.1f;
            _uiCam.farClipPlane = 20f;
            _uiCam.cullingMask = 1 << 5;
            _uiCam.clearFlags = CameraClearFlags.SolidColor;
            _uiCam.backgroundColor = Color.black;
            _uiCam.targetTexture = _rt;
            // Starts disabled; LateTick enables it only while a mode is active.
            _uiCam.enabled = false;

            // HDRP: turn off post FX, exposure, volumetrics, shadows, SSAO and
            // SSR; this camera needs none of them.
            var hdc = camGo.AddComponent<HDAdditionalCameraData>();
            hdc.clearColorMode = HDAdditionalCameraData.ClearColorMode.Color;
            hdc.backgroundColorHDR = Color.black;
            // A zero volume mask keeps scene volumes from affecting this camera's picture.
            hdc.volumeLayerMask = 0;
            hdc.customRenderingSettings = true;
            foreach (var f in new[] { FrameSettingsField.Postprocess, FrameSettingsField.ExposureControl,
                                      FrameSettingsField.Volumetrics, FrameSettingsField.ShadowMaps, FrameSettingsField.SSAO,
                                      FrameSettingsField.SSR })
            {
                // An HDRP frame setting applies only when its override bit is set, so both the
                // mask bit and the value are written.
                hdc.renderingPathCustomFrameSettingsOverrideMask.mask[(uint)f] = true;
                hdc.renderingPathCustomFrameSettings.SetEnabled(f, false);
            }

            // --- canvas ---
            var canvasGo = new GameObject("BlackBox.Canvas", typeof(RectTransform)) { layer = 5 };
            canvasGo.transform.SetParent(_root.transform, false);
            var canvas = canvasGo.AddComponent<Canvas>();
            // Screen Space Camera ties the canvas to _uiCam, so it renders into _rt and not onto
            // the player's screen.
            canvas.renderMode = RenderMode.ScreenSpaceCamera;
            canvas.worldCamera = _uiCam;
            canvas.planeDistance = 5f;
            var scaler = canvasGo.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(w, h);
            _canvasRt = (RectTransform)canvasGo.transform;

            UiKit.Place(UiKit.Box("Bg", _canvasRt, Color.black).rectTransform, 0, 0, 1, 1);

            // Map panel: the main map camera's texture.
            _mapPanel = UiKit.Rect("Map", _canvasRt);
            UiKit.Place(UiKit.Box("MapBg", _mapPanel, new Color(0.02f, 0.05f, 0.04f)).rectTransform, 0, 0, 1, 1);
            var mapRt = UiKit.Rect("MapImg", _mapPanel);
            UiKit.Place(mapRt, 0, 0, 1, 1);
            // The texture and UV rect of this image are set every frame by UpdateMap or
            // UpdateAlert.
            _mapImg = mapRt.gameObject.AddComponent<RawImage>();
            _mapImg.raycastTarget = false;

            // The overlay holds map icons and event labels, which Project positions in panel
            // pixels.
            _overlay = UiKit.Rect("Overlay", _mapPanel);
            UiKit.Place(_overlay, 0, 0, 1, 1);
            _mapLabel = UiKit.Text("MapLabel", _mapPanel, 16, Green, TextAlignmentOptions.Left);
            UiKit.Place(_mapLabel.rectTransform, 0.02f, 0.92f, 1f, 1f);
            _mapLabel.text = "MAP  //  TOP-DOWN";

            // Video panel
            _videoPanel = UiKit.Rect("Video", _canvasRt);
            UiKit.Place(UiKit.Box("VideoBg", _videoPanel, new Color(0.03f, 0.03f, 0.03f)).rectTransform, 0, 0, 1, 1);
            var vRt = UiKit.Rect("VideoImg", _videoPanel);
            UiKit.Place(vRt, 0, 0, 1, 1);
            _videoImg = vRt.gameObject.AddComponent<RawImage>();
            _videoImg.raycastTarget = false;
            _recDot = UiKit.Box("Rec", _videoPanel, new Color(0.9f, 0.12f, 0.12f));
            _recDot.sprite = UiKit.Circle;
            UiKit.Place(_recDot.rectTransform, 0.015f, 0.915f, 0.04f, 0.965f);
            _videoLabel = UiKit.Text("VideoLabel", _videoPanel, 18, Color.white, TextAlignmentOptions.Left);
            UiKit.Place(_videoLabel.rectTransform, 0.05f, 0.90f, 0.8f, 0.98f);
            _videoTime = UiKit.Text("VideoTime", _videoPanel, 18, Color.white, TextAlignmentOptions.Right);
            UiKit.Place(_videoTime.rectTransform, 0.6f, 0.90f, 0.98f, 0.98f);
            _videoStatus = UiKit.Text("VideoStatus", _videoPanel, 26, Color.white, TextAlignmentOptions.Center);
            // The status text covers the middle band of the video panel and shows messages such as
            // NO SIGNAL or receiving progress.
            UiKit.Place(_videoStatus.rectTransform, 0, 0.4f, 1, 0.6f);

            // Audio panel
            _audioPanel = UiKit.Rect("Audio", _canvasRt);
            UiKit.Place(UiKit.Box("AudioBg", _audioPanel, new Color(0.03f, 0.05f, 0.04f)).rectTransform, 0, 0, 1, 1);
            var aLabel = UiKit.Text("AudioLabel", _audioPanel, 13, Green, TextAlignmentOptions.Left);
            UiKit.Place(aLabel.rectTransform, 0.01f, 0.62f, 1f, 1f);
            aLabel.text = "SOUND  (what he heard + his voice)";
            var wRt = UiKit.Rect("Wave", _audioPanel);
            UiKit.Place(wRt, 0.005f, 0.05f, 0.995f, 0.65f);
            wRt.pivot = Vector2.zero; // so UiLine's local coords are absolute
            // Filled by BuildWave once per media track, not every frame.
            _wave = wRt.gameObject.AddComponent<UiLine>();
            _wave.Width = 2f; _wave.Head = Green;
            _wave.raycastTarget = false;

            // Header
            _header = UiKit.Rect("Header", _canvasRt);
            UiKit.Place(UiKit.Box("HeaderBg", _header, Color.black).rectTransform, 0, 0, 1, 1);
            var dot = UiKit.Box("Dot", _header, new Color(0.9f, 0.12f, 0.12f));
            dot.sprite = UiKit.Circle;
            UiKit.Place(dot.rectTransform, 0.012f, 0.25f, 0.035f, 0.75f);
            _title = UiKit.Text("Title", _header, 24, Red, TextAlignmentOptions.Left);
            UiKit.Place(_title.rectTransform, 0.045f, 0, 0.4f, 1);
            _title.alignment = TextAlignmentOptions.MidlineLeft;
            _title.text = "BLACK BOX  //  REPLAY";
            _who = UiKit.Text("Who", _header, 19, Color.white, TextAlignmentOptions.Left);
            UiKit.Place(_who.rectTransform, 0.38f, 0, 0.86f, 1);
            _who.alignment = TextAlignmentOptions.MidlineLeft;
            _tapeNo = UiKit.Text("TapeNo", _header, 17, Grey, TextAlignmentOptions.MidlineRight);
            UiKit.Place(_tapeNo.rectTransform, 0.84f, 0, 0.985f, 1);

            // Footer
            _footer = UiKit.Rect("Footer", _canvasRt);
            UiKit.Place(UiKit.Box("FooterBg", _footer, Color.black).rectTransform, 0, 0, 1, 1);
            _tStart = UiKit.Text("TStart", _footer, 18, Grey, TextAlignmentOptions.MidlineLeft);
            UiKit.Place(_tStart.rectTransform, 0.012f, 0.10f, 0.12f, 0.75f);
            _tEnd = UiKit.Text("TEnd", _footer, 18, Grey, TextAlignmentOptions.MidlineRight);
            UiKit.Place(_tEnd.rectTransform, 0.88f, 0.10f, 0.988f, 0.75f);
            _bar = UiKit.Box("Bar", _footer, new Color(0.3f, 0.3f, 0.3f));
            UiKit.Place(_bar.rectTransform, 0.13f, 0.38f, 0.87f, 0.46f);
            _barFill = UiKit.Box("Fill", _bar.rectTransform, Red);
            // The fill starts empty; UpdateTimeline moves its right anchor with the playhead.
            UiKit.Place(_barFill.rectTransform, 0, 0, 0f, 1);
            _playhead = UiKit.Box("Head", _bar.rectTransform, Red);
            _playhead.sprite = UiKit.Circle;
            _playhead.rectTransform.sizeDelta = new Vector2(18, 18);
            _hint = UiKit.Text("Hint", _footer, 12, Green, TextAlignmentOptions.TopLeft);
            UiKit.Place(_hint.rectTransform, 0.13f, 0.62f, 0.87f, 1f);

            // Alert banner
            _banner = UiKit.Rect("Banner", _canvasRt);
            // The banner is shown only in Alert mode; ApplyLayout switches it.
            UiKit.Place(_banner, 0, 0.86f, 1, 1);
            UiKit.Place(UiKit.Box("BannerBg", _banner, new Color(0, 0, 0, 0.85f)).rectTransform, 0, 0, 1, 1);
            _bannerDot = UiKit.Box("BannerDot", _banner, new Color(0.9f, 0.12f, 0.12f));
            _bannerDot.sprite = UiKit.Circle;
            UiKit.Place(_bannerDot.rectTransform, 0.015f, 0.25f, 0.04f, 0.75f);
            _bannerText = UiKit.Text("BannerText", _banner, 22, Red, TextAlignmentOptions.Left);
            UiKit.Place(_bannerText.rectTransform, 0.05f, 0, 1, 1);
            _bannerText.alignment = TextAlignmentOptions.MidlineLeft;

            // _videoTex starts at 2x2 because LoadImage resizes it to each decoded frame.
            // _noiseTex is a small fixed grid with point filtering, so each pixel shows as a
            // block.
            _videoTex = new Texture2D(2, 2, TextureFormat.RGB24, false) { filterMode = FilterMode.Bilinear };
            _noiseTex = new Texture2D(96, 60, TextureFormat.RGB24, false) { filterMode = FilterMode.Point };
        }

        // ------------------------------------------------------------------
        // Layout
        // ------------------------------------------------------------------

        private static void ApplyLayout()
        {
            bool alert = _mode == Mode.Alert;
            // Without media the map is the only layout drawn, whatever _layout holds.
            Layout eff = _tape != null && !_tape.MediaUnavailable ? _layout : Layout.Map;

            // Alert shows only the banner over a full-screen map; the header and footer belong to
            // replays.
            _header.gameObject.SetActive(!alert);
            _footer.gameObject.SetActive(!alert);
            _banner.gameObject.SetActive(alert);

            UiKit.Place(_header, 0, 0.925f, 1, 1);
            UiKit.Place(_footer, 0, 0, 1, 0.1f);

            if (alert)
            {
                UiKit.Place(_mapPanel, 0, 0, 1, 1);
                _mapPanel.gameObject.SetActive(true);
                _videoPanel.gameObject.SetActive(false);
                _audioPanel.gameObject.SetActive(false);
                // Icons, labels and the map caption are for replays, so Alert shows the bare live
                // map.
                _overlay.gameObject.SetActive(false);
                _mapLabel.gameObject.SetActive(false);
                return;
            }

            _overlay.gameObject.SetActive(true);
            _mapLabel.gameObject.SetActive(eff == Layout.Split);
            // Split shares the area between video, audio and map, while Map and Video each fill it
            // with one panel. Hidden panels keep their old placement.
            switch (eff)
            {
                case Layout.Split:
                    UiKit.Place(_videoPanel, 0.012f, 0.25f, 0.615f, 0.915f);
                    UiKit.Place(_audioPanel, 0.012f, 0.11f, 0.615f, 0.235f);
                    UiKit.Place(_mapPanel, 0.627f, 0.11f, 0.988f, 0.915f);
                    break;
                case Layout.Map:
                    UiKit.Place(_mapPanel, 0.012f, 0.11f, 0.988f, 0.915f);
                    break;
                case Layout.Video:
                    UiKit.Place(_videoPanel, 0.012f, 0.11f, 0.988f, 0.915f);
                    break;
            }
            _mapPanel.gameObject.SetActive(eff != Layout.Video);
            _videoPanel.gameObject.SetActive(eff != Layout.Map);
            _audioPanel.gameObject.SetActive(eff == Layout.Split);

            // Updates rect sizes at once, so UpdateMap and UpdateVideo read the new panel sizes in
            // the same frame.
            Canvas.ForceUpdateCanvases();
        }

        // ------------------------------------------------------------------
        // Swapping the RenderTexture into the monitor's on-screen material.
        // A copy of the on-screen material gets our texture; restoring puts
        // the game's own material back.
        // ------------------------------------------------------------------

        private static Material _swapMat;

        /// <summary>
        /// Puts _swapMat into the monitor mesh's material slot and repeats each frame it is needed;
        /// it returns early once the material is in place.
        /// </summary>
        private static void ShowOnMonitor()
        {
            var screen = MapScreen;
            if (screen == null || screen.mesh == null || _rt == null) return;

            // If the screen now uses a different mesh, the old mesh gets its material back first
            // and tracking moves to the new one.
            if (_mesh != screen.mesh) { RestoreMonitor(); _mesh = screen.mesh; }
            var mats = _mesh.sharedMaterials;
            // Clamping keeps the index within the mesh's material array.
            int idx = Mathf.Clamp(screen.materialIndex, 0, mats.Length - 1);

            // The material copy is made once and then reused for every later swap.
            if (_swapMat == null)
            {
                _swapMat = new Material(screen.onScreenMat) { name = "BlackBoxScreen" };
                var captured = screen.mapCamera != null ? screen.mapCamera.targetTexture : null;
                bool swapped = false;
                foreach (var prop in _swapMat.GetTexturePropertyNames())
                {
                    var tex = _swapMat.GetTexture(prop);
                    if (tex == null) continue;
                    // Any texture slot that holds the map camera's texture, or any render texture,
                    // is treated as the screen picture and pointed at _rt.
                    bool isScreenTexture = tex == captured || tex is RenderTexture;
                    if (isScreenTexture)
                    {
                        _swapMat.SetTexture(prop, _rt);
                        swapped = true;
                    }
                }
                // If no such slot exists, the main texture carries the picture instead.
                if (!swapped) _swapMat.mainTexture = _rt;
            }
            if (mats[idx] == _swapMat) return;

            // Originals are recorded only on the first swap after a restore, so _swapMat is never
            // stored as an original.
            if (_origMats == null) _origMats = (Material[])mats.Clone();
            mats[idx] = _swapMat;
            // sharedMaterials returns a copy, so the edited array must be assigned back as a
            // whole.
            _mesh.sharedMaterials = mats;
        }

        private static MeshRenderer _mesh;
        private static Material[] _origMats;

        /// <summary>
        /// Leaves the mesh alone when no swap was recorded, so StopReplay can call it in any state.
        /// </summary>
        private static void RestoreMonitor()
        {
            if (_mesh != null && _origMats != null)
            {
                // Put back whatever belongs there *now*: the on or off material
                // depending on the screen's current state.
                var screen = MapScreen;
                var mats = _mesh.sharedMaterials;
                int idx = screen != null ? Mathf.Clamp(screen.materialIndex, 0, mats.Length - 1) : 0;
                // Only a slot that still holds _swapMat is replaced, so a material the game has
                // set since then is kept.
                if (mats[idx] == _swapMat)
                {
                    mats[idx] = screen != null
                        ? (MapPatch.ScreenOn(screen) ? screen.onScreenMat : screen.offScreenMat)
                        : _origMats[idx];
                    _mesh.sharedMaterials = mats;
                }
            }
            // Forgetting the originals makes the next ShowOnMonitor record fresh ones.
            _origMats = null;
            if (_uiCam != null) _uiCam.enabled = false;
        }

        // ------------------------------------------------------------------
        // Alert mode
        // ------------------------------------------------------------------

        private static void UpdateAlert()
        {
            // MapScreen is non-null here, because LateTick returns earlier when it is null.
            var screen = MapScreen;
            _mapImg.texture = screen.mapCamera != null ? screen.mapCamera.targetTexture : null;
            _mapImg.uvRect = new Rect(0, 0, 1, 1);
            // The dot blinks: it is on for 0.6 seconds of every second.
            bool dot = Mathf.Repeat(Time.time, 1f) < 0.6f;
            _bannerDot.enabled = dot;
            _bannerText.text = "BLACK BOX: " + _alertTape.Label + "   -   type BLACKBOX on the terminal";
        }

        // ------------------------------------------------------------------
        // Replay mode
        // ------------------------------------------------------------------

        private static void UpdateReplay()
        {
            var tape = _tape;
            float t = Playhead;
            // More than 2 seconds past the requested end stops the replay; until then, the picture
            // holds on the clamped end time.
            if (t > _endAfterDeath + 2f) { StopReplay(keepAlertOff: true); return; }
            // t is clamped to the tape's window and to the requested end. Example: before 5, after
            // 4 and end 3 give a range of -5 to 3.
            t = Mathf.Clamp(t, -tape.Before, Mathf.Min(tape.After, _endAfterDeath));

            // Media can become unavailable during playback, so this check runs every frame and
            // forces the map view.
            if (tape.MediaUnavailable && _layout != Layout.Map)
            { _layout = Layout.Map; ApplyLayout(); } // no video means the map always works

            // The tape's position among all stored tapes, shown with a base of 1.
            int index = TapeStore.Tapes.IndexOf(tape);
            _who.text = tape.Label + "  -  " + tape.CauseText;
            _tapeNo.text = $"TAPE {index + 1}/{TapeStore.Tapes.Count}";
            _tStart.text = $"-{tape.Before:0.0}s";
            _tEnd.text = $"+{tape.After:0.0}s";
            _hint.text = "view: " + _layout.ToString().ToUpperInvariant() +
                         "    switch button: change view    power button: stop";

            UpdateTimeline(tape, t);
            // The map updates only while its panel is shown; the video and audio methods check
            // their own conditions.
            if (_mapPanel.gameObject.activeSelf) UpdateMap(tape, t);
            UpdateVideo(tape, t);
            UpdateAudio(tape, t);
        }

        /// <summary>
        /// Converts time to a bar fraction f = (t + Before) / (Before + After), clamped to 0–1.
        /// Example: Before 5, After 5 and t 0 give 0.5, the death in the middle.
        /// </summary>
        private static void UpdateTimeline(Tape tape, float t)
        {
            float span = tape.Before + tape.After;
            float f = Mathf.Clamp01((t + tape.Before) / span);
            _barFill.rectTransform.anchorMax = new Vector2(f, 1f);
            _playhead.rectTransform.anchorMin = _playhead.rectTransform.anchorMax = new Vector2(f, 0.5f);
            _playhead.rectTransform.anchoredPosition = Vector2.zero;

            // Tick images are pooled: they are reused in event order, new ones are made when
            // needed, and leftovers are hidden.
            int n = 0;
            foreach (var ev in tape.Events)
            {
                Color c;
                switch (ev.Type)
                {
                    case EventType.Death: c = Color.white; break;
                    case EventType.Damage:
                    // Damage and grabs get a tick only when they affect the victim; dropped items
                    // never get one.
                    case EventType.Grabbed: if (ev.Entity != tape.VictimId) continue; c = new Color(1f, 0.55f, 0.25f); break;
                    case EventType.ItemDropped: continue;
                    default: c = Amber; break;
                }
                if (n >= _ticks.Count)
                {
                    var tick = UiKit.Box("Tick", _bar.rectTransform, c);
                    tick.rectTransform.sizeDelta = new Vector2(4, 22);
                    _ticks.Add(tick);
                }
                var img = _ticks[n++];
                img.gameObject.SetActive(true);
                img.color = c;
                float x = Mathf.Clamp01((ev.Time + tape.Before) / span);
                img.rectTransform.anchorMin = img.rectTransform.anchorMax = new Vector2(x, 0.5f);
                img.rectTransform.anchoredPosition = Vector2.zero;
            }
            for (int i = n; i < _ticks.Count; i++) _ticks[i].gameObject.SetActive(false);
            // Keeps the playhead drawn above the ticks.
            _playhead.transform.SetAsLastSibling();
        }

        /// <summary>
        /// One pooled icon per entity id, kept for the session and hidden when it is not drawn.
        /// </summary>
        private static readonly Dictionary<int, Icon> _icons = new Dictionary<int, Icon>();
        /// <summary>
        /// Pooled event labels; UpdateMap reuses them in order and hides the rest.
        /// </summary>
        private static readonly List<TextMeshProUGUI> _eventLabels = new List<TextMeshProUGUI>();
        /// <summary>
        /// Index of the frame currently decoded into _videoTex; -1 means none.
        /// </summary>
        private static int _videoFrame = -1;

        private static readonly Color Red = new Color(1f, 0.35f, 0.3f);
        private static readonly Color Blue = new Color(0.35f, 0.75f, 1f);
        private static readonly Color Amber = new Color(0.95f, 0.75f, 0.25f);
        private static readonly Color Grey = new Color(0.6f, 0.6f, 0.6f);
        private static readonly Color Green = new Color(0.45f, 0.75f, 0.55f);

        /// <summary>
        /// UI pieces for one entity on the map. Used marks the icons drawn this frame so that the
        /// rest can be hidden afterwards.
        /// </summary>
        private sealed class Icon
        {
            public RectTransform Root;
            public Image Dot, Arrow, Ring;
            public TextMeshProUGUI Label;
            public UiLine Trail;
            public bool Used;
        }

        /// <summary>
        /// Shows the live map camera's texture and draws over it the icons, trails and event labels
        /// that the tape holds at time t. All positions are in panel pixels from Project.
        /// </summary>
        private static void UpdateMap(Tape tape, float t)
        {
            var cam = MapScreen.mapCamera;
            var tex = cam != null ? cam.targetTexture : null;
            _mapImg.texture = tex;
            // Without a map texture there is nothing to align icons with, so they keep last
            // frame's state.
            if (tex == null) return;

            // RawImage does not preserve aspect: crop the UVs so the texture
            // covers the panel.
            var panel = _mapPanel.rect;
            Vector2 size = panel.size;
            float panelAspect = size.x / Mathf.Max(1, size.y);
            float camAspect = (float)tex.width / tex.height;
            // Crops the wider side so the texture fills the panel. Example: panel aspect 1 and
            // camera aspect 2 give a u range from 0.25 to 0.75.
            _uv = panelAspect < camAspect
                ? new Rect((1f - panelAspect / camAspect) / 2f, 0, panelAspect / camAspect, 1)
                : new Rect(0, (1f - camAspect / panelAspect) / 2f, 1, camAspect / panelAspect);
            // _uv is kept in a field because Project reverses the same crop when placing icons.
            _mapImg.uvRect = _uv;
            foreach (var icon in _icons.Values) icon.Used = false;

            // The victim's sample sets the reference layer and height; if there is no sample, v
            // keeps its default value.
            Sample(tape, tape.VictimId, t, out var v);
            bool victimInside = (v.Flags & StateFlags.Inside) != 0;
            foreach (var ent in tape.Entities.Values)
            {
                if (!Sample(tape, ent.Id, t, out var st)) continue;
                bool inside = (st.Flags & StateFlags.Inside) != 0;
                if (inside != victimInside) continue;           // different level layer
                // Entities more than 6 units above or below the victim are skipped, as being on
                // another floor.
                if (Mathf.Abs(st.Pos.y - v.Pos.y) > 6f) continue;
                // Unless configured otherwise, only show enemies the victim could have seen.
                if (ent.Kind == EntityKind.Enemy && !Plugin.ShowUnseenEnemies.Value &&
                    !CouldSee(v.Pos, st.Pos)) continue;
                // An entity that falls well outside the panel gets no icon this frame.
                if (!Project(cam, size, st.Pos, out var p)) continue;

                var icon = GetIcon(ent.Id);
                icon.Used = true;
                icon.Root.gameObject.SetActive(true);
                icon.Root.anchoredPosition = p;

                bool isVictim = ent.Id == tape.VictimId;
                bool dead = (st.Flags & StateFlags.Dead) != 0;
                // Enemies are red, dead players (flag bit 2) grey, the victim light blue and
                // other players blue. The victim's dot is 22 px against 18 for the others.
                Color c = ent.Kind == EntityKind.Enemy ? Red : dead ? Grey : isVictim ? new Color(0.55f, 0.85f, 1f) : Blue;
                float d = ent.Kind == EntityKind.Enemy ? 18 : isVictim ? 22 : 18;
                icon.Dot.color = c; icon.Dot.rectTransform.sizeDelta = new Vector2(d, d);
                // The ring marks the victim, or an enemy within 4 units of the victim.
                icon.Ring.gameObject.SetActive(isVictim || (ent.Kind == EntityKind.Enemy &&
                    Vector3.Distance(st.Pos, v.Pos) < 4f));
                icon.Ring.color = ent.Kind == EntityKind.Enemy ? Red : Color.white;
                icon.Ring.rectTransform.sizeDelta = new Vector2(d * 2.2f, d * 2.2f);
                icon.Arrow.gameObject.SetActive(ent.Kind == EntityKind.Player && !dead);
                // The facing arrow points from the dot toward the projection of a point one unit
                // ahead along the yaw, and it sits 0.75 of the dot size from the centre.
                if (ent.Kind == EntityKind.Player &&
                    Project(cam, size, st.Pos + Quaternion.Euler(0, st.Yaw, 0) * Vector3.forward, out var fwd))
                {
                    var ahead = fwd - p;
                    icon.Arrow.rectTransform.localRotation = Quaternion.Euler(0, 0, -Mathf.Atan2(ahead.x, ahead.y) * Mathf.Rad2Deg);
                    icon.Arrow.rectTransform.anchoredPosition = ahead.normalized * (d * 0.75f);
                }
                icon.Label.text = dead ? ent.Name.ToUpperInvariant() + "  X" : ent.Name.ToUpperInvariant();
                icon.Label.color = c;

                // The trail covers the last 3 seconds, with points relative to the icon and the
                // icon itself as the last point. The break requires Snaps to be in time order.
                icon.Trail.Points.Clear();
                icon.Trail.Head = c;
                foreach (var snap in tape.Snaps)
                {
                    if (snap.Time < t - 3f) continue;
                    if (snap.Time > t) break;
                    if (snap.TryGet(ent.Id, out var ts) && Project(cam, size, ts.Pos, out var tp))
                        icon.Trail.Points.Add(tp - p);
                }
                icon.Trail.Points.Add(Vector2.zero);
                icon.Trail.Rebuild();
            }
            foreach (var icon in _icons.Values)
                if (!icon.Used) icon.Root.gameObject.SetActive(false);

            // Event labels.
            int labels = 0;
            // A label stays for 4 seconds after its event. Events without a position stack in rows
            // 20 px apart near the bottom centre.
            foreach (var ev in tape.Events)
            {
                if (ev.Time > t || ev.Time < t - 4f) continue;
                string text = EventText(ev, tape);
                if (text == null) continue;
                Vector2 ep;
                if (ev.HasPos) { if (!Project(cam, size, ev.Pos, out ep)) continue; }
                else ep = new Vector2(size.x * 0.5f, size.y * 0.12f + labels * 20f);
                if (labels >= _eventLabels.Count) _eventLabels.Add(UiKit.Text("Ev", _overlay, 14, Amber, TextAlignmentOptions.Center));
                var lab = _eventLabels[labels++];
                lab.gameObject.SetActive(true);
                lab.text = $"{text}  {ev.Time:0.0}s";
                lab.color = ev.Type == EventType.Damage || ev.Type == EventType.Grabbed ? new Color(1f, 0.6f, 0.35f) :
                            ev.Type == EventType.Death ? Color.white : Amber;
                // Anchoring at the overlay's lower-left corner makes anchoredPosition panel
                // pixels; the label sits 22 px above its point.
                lab.rectTransform.anchorMin = lab.rectTransform.anchorMax = Vector2.zero;
                lab.rectTransform.sizeDelta = new Vector2(200, 20);
                lab.rectTransform.anchoredPosition = ep + new Vector2(0, 22);
                lab.transform.SetAsLastSibling();
            }
            for (int i = labels; i < _eventLabels.Count; i++) _eventLabels[i].gameObject.SetActive(false);
        }

        /// <summary>
        /// Returns the map caption for an event, or null for events the map skips: damage to
        /// entities other than the victim, and unlisted types. A death reads KILLED for the victim
        /// and DIED for anyone else.
        /// </summary>
        private static string EventText(TapeEvent ev, Tape tape)
        {
            switch (ev.Type)
            {
                case EventType.Damage: return ev.Entity == tape.VictimId ? "-" + ev.Value + " HP" : null;
                case EventType.Death: return ev.Entity == tape.VictimId ? "KILLED" : "DIED";
                case EventType.DoorOpened: return "DOOR OPENED";
                case EventType.DoorClosed: return "DOOR CLOSED";
                case EventType.BigDoorOpened: return "BIG DOOR OPEN";
                case EventType.BigDoorClosed: return "BIG DOOR SHUT";
                case EventType.LightsFlicker: return "LIGHTS FLICKER";
                case EventType.PowerOff: return "POWER OFF";
                case EventType.PowerOn: return "POWER ON";
                case EventType.ItemDropped: return "DROPPED ITEM";
                case EventType.MineExploded: return "MINE!";
                case EventType.TurretFiring: return "TURRET FIRING";
                case EventType.Grabbed: return "GRABBED";
                default: return null;
            }
        }

        private static Rect _uv;

        /// <summary>
        /// Converts a world point to panel pixels by shifting and scaling its viewport coordinates
        /// by the crop in _uv, then by the panel size. Example: vp.x 0.5, a crop starting at 0.25
        /// with width 0.5, and a width of 400 give 200. It returns false beyond a 40 px margin.
        /// </summary>
        private static bool Project(Camera cam, Vector2 size, Vector3 world, out Vector2 p)
        {
            var vp = cam.WorldToViewportPoint(world);
            p = new Vector2((vp.x - _uv.x) / _uv.width * size.x, (vp.y - _uv.y) / _uv.height * size.y);
            return p.x > -40 && p.y > -40 && p.x < size.x + 40 && p.y < size.y + 40;
        }

        /// <summary>
        /// An entity counts as visible within 30 units when no room collider lies between 1.6 units
        /// above the victim and 1.0 unit above the target. Triggers are ignored.
        /// </summary>
        private static bool CouldSee(Vector3 from, Vector3 to)
        {
            if (Vector3.Distance(from, to) > 30f) return false;
            return !Physics.Linecast(from + Vector3.up * 1.6f, to + Vector3.up * 1.0f,
                StartOfRound.Instance.collidersAndRoomMask, QueryTriggerInteraction.Ignore);
        }

        /// <summary>
        /// Builds an icon the first time an id is seen. Sibling order (trail, ring, dot, arrow,
        /// label) puts each later piece on top.
        /// </summary>
        private static Icon GetIcon(int id)
        {
            if (_icons.TryGetValue(id, out var icon)) return icon;
            icon = new Icon();
            icon.Root = UiKit.Rect("E" + id, _overlay);
            // Anchoring at the lower-left corner lets the panel pixels from Project be used
            // directly as anchoredPosition.
            icon.Root.anchorMin = icon.Root.anchorMax = Vector2.zero;
            icon.Root.sizeDelta = Vector2.zero;

            var trailRt = UiKit.Rect("Trail", icon.Root);
            trailRt.anchorMin = trailRt.anchorMax = new Vector2(0.5f, 0.5f);
            trailRt.sizeDelta = Vector2.zero;
            icon.Trail = trailRt.gameObject.AddComponent<UiLine>();
            icon.Trail.Width = 3f; icon.Trail.raycastTarget = false;

            icon.Ring = UiKit.Box("Ring", icon.Root, Color.white);
            icon.Ring.sprite = UiKit.Ring;
            icon.Dot = UiKit.Box("Dot", icon.Root, Color.white);
            icon.Dot.sprite = UiKit.Circle;
            icon.Arrow = UiKit.Box("Arrow", icon.Root, Color.white);
            icon.Arrow.sprite = UiKit.Arrow;
            icon.Arrow.rectTransform.sizeDelta = new Vector2(12, 12);

            icon.Label = UiKit.Text("Label", icon.Root, 14, Color.white, TextAlignmentOptions.Left);
            icon.Label.rectTransform.anchorMin = icon.Label.rectTransform.anchorMax = new Vector2(0.5f, 0.5f);
            icon.Label.rectTransform.pivot = new Vector2(0, 0.5f);
            icon.Label.rectTransform.sizeDelta = new Vector2(180, 18);
            icon.Label.rectTransform.anchoredPosition = new Vector2(16, 14);
            _icons[id] = icon;
            return icon;
        }

        // ------------------------------------------------------------------
        // Data access
        // ------------------------------------------------------------------

        private static bool Sample(Tape tape, int id, float t, out EntityState st)
        {
            // Finds the first snapshot at or after t by a linear scan. Times before the first
            // snapshot or after the last use that end snapshot unchanged.
            st = default;
            var snaps = tape.Snaps;
            if (snaps.Count == 0) return false;
            int i = 0;
            while (i < snaps.Count && snaps[i].Time < t) i++;
            if (i == 0) return snaps[0].TryGet(id, out st);
            if (i >= snaps.Count) return snaps[snaps.Count - 1].TryGet(id, out st);
            var a = snaps[i - 1]; var b = snaps[i];
            // When only one neighbouring snapshot has the entity, that state is used as it is.
            bool ha = a.TryGet(id, out var sa), hb = b.TryGet(id, out var sb);
            if (!ha && !hb) return false;
            if (!ha) { st = sb; return true; }
            if (!hb) { st = sa; return true; }
            float lerp = Mathf.InverseLerp(a.Time, b.Time, t);
            st = sa;
            // Positions blend only when the two states are less than 8 units apart. A larger jump
            // takes whichever snapshot is nearer in time, so a teleport is not drawn as a slide.
            // Example: lerp 0.7 takes sb.
            if (Vector3.Distance(sa.Pos, sb.Pos) < 8f) st.Pos = Vector3.Lerp(sa.Pos, sb.Pos, lerp);
            else if (lerp > 0.5f) st = sb;
            // Yaw always blends along the shorter way round the circle.
            st.Yaw = Mathf.LerpAngle(sa.Yaw, sb.Yaw, lerp);
            return true;
        }

        // ------------------------------------------------------------------
        // Video panel
        // ------------------------------------------------------------------

        private static Texture2D _videoTex;
        private static Texture2D _noiseTex;

        private static void UpdateVideo(Tape tape, float t)
        {
            // Does nothing while the video panel is hidden, so no frame is decoded in the Map
            // layout.
            if (!_videoPanel.gameObject.activeSelf) return;
            _videoLabel.text = tape.Label + "  //  FIRST PERSON";
            // Negative times already carry a minus sign, so only positive times get a plus.
            _videoTime.text = t <= 0 ? $"{t:0.0}s" : $"+{t:0.0}s";

            var m = tape.Media;
            if (m == null)
            {
                _videoImg.texture = null;
                _videoStatus.gameObject.SetActive(true);
                // Shows the receiving progress in whole percent. Example: 3000 of 12000 bytes
                // gives RECEIVING 25%.
                _videoStatus.text = tape.MediaUnavailable ? "NO VIDEO"
                    : tape.MediaExpectedBytes > 0 ? $"RECEIVING {100 * tape.MediaReceivedBytes / Mathf.Max(1, tape.MediaExpectedBytes)}%"
                    : "WAITING FOR SIGNAL";
                _recDot.enabled = false;
                return;
            }
            // The record dot blinks only up to the death.
            _recDot.enabled = t <= 0f && Mathf.Repeat(Time.time, 1f) < 0.6f;

            // After the death, with no frames, or more than 0.3 seconds past the last frame, noise
            // is shown: SIGNAL LOST after the death and NO SIGNAL before it.
            if (t > 0f || m.Frames.Count == 0 || t > m.FrameTimes[m.FrameTimes.Count - 1] + 0.3f)
            {
                Noise();
                _videoImg.texture = _noiseTex;
                _videoImg.uvRect = new Rect(0, 0, 1, 1);
                _videoStatus.gameObject.SetActive(true);
                _videoStatus.text = t > 0f ? "SIGNAL LOST" : "NO SIGNAL";
                return;
            }
            _videoStatus.gameObject.SetActive(false);

            int frame = 0;
            while (frame + 1 < m.FrameTimes.Count && m.FrameTimes[frame + 1] <= t) frame++;
            if (t < m.FrameTimes[0]) { _videoImg.texture = null; _videoStatus.gameObject.SetActive(true); _videoStatus.text = "NO SIGNAL"; return; }
            // Decoding only when the frame index changes limits LoadImage to once per recorded
            // frame.
            if (frame != _videoFrame)
            {
                _videoFrame = frame;
                ImageConversion.LoadImage(_videoTex, m.Frames[frame]);
            }
            _videoImg.texture = _videoTex;
            Vector2 s = _videoPanel.rect.size;
            float aspect = (float)m.Width / Mathf.Max(1, m.Height);
            float panel = s.x / Mathf.Max(1, s.y);
            // The same crop as on the map, based on the recorded width and height.
            _videoImg.uvRect = panel < aspect
                ? new Rect((1f - (panel / aspect)) / 2f, 0, panel / aspect, 1)
                : new Rect(0, (1f - (aspect / panel)) / 2f, 1, aspect / panel);
        }

        /// <summary>
        /// Fills every pixel with a random grey from 10 to 139 on each call, so the noise changes
        /// every frame it is shown.
        /// </summary>
        private static void Noise()
        {
            var px = _noiseTex.GetPixels32();
            for (int i = 0; i < px.Length; i++)
            {
                byte v = (byte)Random.Range(10, 140);
                px[i] = new Color32(v, v, v, 255);
            }
            _noiseTex.SetPixels32(px);
            _noiseTex.Apply(false);
        }

        // ------------------------------------------------------------------
        // Audio
        // ------------------------------------------------------------------

        private static AudioSource _speaker;
        /// <summary>
        /// Clip made from the current track; it is destroyed when the track changes.
        /// </summary>
        private static AudioClip _clip;
        /// <summary>
        /// Playback starts at most once per clip, so the audio is not restarted every frame.
        /// </summary>
        private static bool _audioStarted;
        /// <summary>
        /// Track from which _clip and the waveform were built.
        /// </summary>
        private static MediaTrack _audioFor;

        private static void UpdateAudio(Tape tape, float t)
        {
            var m = tape.Media;
            // With no audio, playback stops and the waveform is cleared.
            if (m == null || m.AudioSamples == 0)
            {
                if (_speaker != null && _speaker.isPlaying) _speaker.Stop();
                _wave.Points.Clear(); _wave.Rebuild();
                return;
            }
            // A different media track rebuilds the clip and the waveform, and destroys the old
            // clip first.
            if (_audioFor != m)
            {
                _audioFor = m;
                if (_clip != null) Object.Destroy(_clip);
                _clip = m.MakeClip();
                _audioStarted = false;
                BuildWave(m);
            }
            EnsureSpeaker();
            if (_speaker == null || _clip == null) return;

            // at is the position inside the clip. Playback seeks there and starts once, provided
            // at is not in the clip's last 0.05 seconds. Example: t -3 with AudioStart -5 starts
            // at 2 seconds.
            float at = t - m.AudioStart;
            if (!_audioStarted && at >= 0 && at < _clip.length - 0.05f)
            {
                _speaker.clip = _clip;
                _speaker.time = at;
                _speaker.Play();
                _audioStarted = true;
            }
            // The volume setting is read every frame, so changes apply during playback.
            _speaker.volume = Plugin.ReplayVolume.Value;
            // The sound is cut 0.2 seconds after the death.
            if (t > 0.2f && _speaker.isPlaying) _speaker.Stop();
        }

        /// <summary>
        /// Draws the whole recording as 160 columns across the tape window. Each column adds a
        /// point at +peak and one at -peak around the middle, so the line zigzags into an envelope.
        /// </summary>
        private static void BuildWave(MediaTrack m)
        {
            _wave.Points.Clear();
            var pcm = Adpcm4.Decode(m.Adpcm, m.AudioSamples);
            // Updates layout so the wave rect has its real size; a rect narrower than 10 falls
            // back to 600 by 40.
            Canvas.ForceUpdateCanvases();
            Vector2 s = _wave.rectTransform.rect.size;
            if (s.x < 10f) s = new Vector2(600, 40);
            int cols = 160;
            float span = _tape.Before + _tape.After;
            for (int i = 0; i < cols; i++)
            {
                float a = -_tape.Before + span * i / cols;
                float b = -_tape.Before + span * (i + 1) / cols;
                // Column times become sample indices at 16000 per second counted from AudioStart,
                // clamped to the decoded length, so columns outside the recording stay flat.
                int s0 = Mathf.Clamp((int)((a - m.AudioStart) * MediaTrack.SampleRate), 0, pcm.Length);
                int s1 = Mathf.Clamp((int)((b - m.AudioStart) * MediaTrack.SampleRate), 0, pcm.Length);
                float peak = 0;
                for (int k = s0; k < s1; k++) peak = Mathf.Max(peak, Mathf.Abs(pcm[k]));
                float x = s.x * i / cols;
                _wave.Points.Add(new Vector2(x, s.y * 0.5f + peak * s.y * 0.5f));
                _wave.Points.Add(new Vector2(x + s.x / cols * 0.5f, s.y * 0.5f - peak * s.y * 0.5f));
            }
            _wave.Rebuild();
        }

        /// <summary>
        /// Creates a single 3D audio source on the monitor mesh so the sound comes from the screen.
        /// It plays at full volume within 3 units, fades linearly to nothing at 22 units, and has
        /// no Doppler effect.
        /// </summary>
        private static void EnsureSpeaker()
        {
            var screen = MapScreen;
            if (_speaker != null || screen == null || screen.mesh == null) return;
            var go = new GameObject("BlackBox.Speaker");
            go.transform.SetParent(screen.mesh.transform, false);
            _speaker = go.AddComponent<AudioSource>();
            _speaker.spatialBlend = 1f;
            _speaker.rolloffMode = AudioRolloffMode.Linear;
            _speaker.minDistance = 3f;
            _speaker.maxDistance = 22f;
            _speaker.playOnAwake = false;
            _speaker.dopplerLevel = 0f;
        }
    }
}
