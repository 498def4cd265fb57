/*
 * Plays a muted, looping video from an embedded resource inside a fixed-size control, and keeps a
 * poster visible until playback is shown to be advancing. Load and visibility events start
 * playback through BeginPlay, OpenPlayer, OnMediaOpened and TryPlay. ArmReveal then gates the
 * reveal on rendered frame counts, a polling timer and a watchdog, and a health timer watches for
 * stalls once the video is revealed. Host window hooks react to monitor moves, DPI changes and
 * display changes by covering the video and scheduling a debounced rebuild. Failures count against
 * caps on decode attempts, soft stall recovers and health rebuilds, and exhausting them switches
 * the control permanently to poster-only mode.
 */
using System;
using System.IO;
using System.Windows;
using Screen = System.Windows.Forms.Screen;
using System.Windows.Interop;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Resources;
using BrateRa.Utils;

namespace BrateRa.Controls
{
    /// <summary>
    /// Hero office video: 369x220 slot. MediaPlayer + VideoDrawing on a 445x233.836 surface.
    /// </summary>
    public partial class HeroOfficeSkin : UserControl
    {
        /// <summary>
        /// Layout size of the control; the constructor assigns these to Width and Height.
        /// </summary>
        public const double FigmaWidth = 369;
        public const double FigmaHeight = 220;

        /// <summary>
        /// Rectangle of the VideoDrawing. The brush uses Stretch.Fill, so this rectangle is scaled
        /// to whatever size VideoSurface is laid out at.
        /// </summary>
        const double SurfaceWidth = 445;
        const double SurfaceHeight = 233.836;

        // Reveal timing: require enough rendered frames + forward playback AFTER the draw surface is attached.
        static readonly TimeSpan RevealPollInterval = TimeSpan.FromMilliseconds(100);
        /// <summary>
        /// Each Normal/Recover pair is chosen by _recovering. For example, a normal reveal needs
        /// 500 ms since arming, 12 rendered frames and 300 ms of player position progress, while a
        /// recovering reveal needs 1100 ms, 18 frames and 500 ms.
        /// </summary>
        static readonly TimeSpan MinRevealNormal = TimeSpan.FromMilliseconds(500);
        static readonly TimeSpan MinRevealRecover = TimeSpan.FromMilliseconds(1100);
        static readonly TimeSpan MinDeltaNormal = TimeSpan.FromMilliseconds(300);
        static readonly TimeSpan MinDeltaRecover = TimeSpan.FromMilliseconds(500);
        /// <summary>
        /// Besides gating the reveal, RevealFramesNormal doubles as the post-attach frame
        /// requirement while recovering (8 frames otherwise); see TryReveal.
        /// </summary>
        const int RevealFramesNormal = 12;
        const int RevealFramesRecover = 18;
        static readonly TimeSpan PostAttachNormal = TimeSpan.FromMilliseconds(250);
        static readonly TimeSpan PostAttachRecover = TimeSpan.FromMilliseconds(450);
        /// <summary>
        /// One-shot deadline for a reveal; expiry without a reveal counts as a decode failure.
        /// </summary>
        static readonly TimeSpan WatchdogNormal = TimeSpan.FromMilliseconds(3000);
        static readonly TimeSpan WatchdogRecover = TimeSpan.FromMilliseconds(6000);
        /// <summary>
        /// Quiet period after the last display-related event before the player is rebuilt, so a
        /// burst of events produces a single rebuild.
        /// </summary>
        static readonly TimeSpan RebuildDebounce = TimeSpan.FromMilliseconds(800);
        /// <summary>
        /// Time without forward position movement, measured by the health timer, before stall
        /// recovery starts.
        /// </summary>
        static readonly TimeSpan StallThreshold = TimeSpan.FromMilliseconds(400);
        static readonly TimeSpan HealthInterval = TimeSpan.FromMilliseconds(200);
        /// <summary>
        /// Window messages handled by HostWndProc; both trigger a cover and a rebuild.
        /// </summary>
        const int WM_DPICHANGED = 0x02E0;
        const int WM_DISPLAYCHANGE = 0x007E;
        /// <summary>
        /// Caps on retries: decode failures before poster-only mode, pause/play nudges per stall,
        /// and full rebuilds triggered by the health check.
        /// </summary>
        const int MaxDecodeAttempts = 3;
        const int MaxStallSoftRecovers = 3;
        const int MaxHealthRebuilds = 2;
        /// <summary>
        /// Guards _cachedPath, which is static and therefore shared by every instance of the
        /// control.
        /// </summary>
        static readonly object CacheLock = new object();
        static string _cachedPath;

        MediaPlayer _player;
        /// <summary>
        /// True once MediaOpened has fired for the current player; ClosePlayer clears it.
        /// </summary>
        bool _mediaOpened;
        /// <summary>
        /// Playback intent. Most entry points bail out when it is false, so clearing it stops
        /// pending rebuilds, resumes and reveals from acting.
        /// </summary>
        bool _wantPlay;
        bool _videoRevealed;
        /// <summary>
        /// Set only by FallBackToPosterOnly and never cleared in this class, so poster-only mode is
        /// terminal for the instance.
        /// </summary>
        bool _posterOnly;
        /// <summary>
        /// Selects the longer Recover thresholds and makes TryPlay leave the surface empty so that
        /// TryReveal attaches the drawing later.
        /// </summary>
        bool _recovering;
        /// <summary>
        /// True when TryReveal attached the brush itself; it then requires an extra post-attach
        /// delay and frame count before revealing.
        /// </summary>
        bool _drawingArmed;
        int _revealFrames;
        int _postAttachFrames;
        DateTime _revealArmedAtUtc;
        DateTime _drawingAttachedAtUtc;
        /// <summary>
        /// Bumped on every visibility change and hide; queued play callbacks capture it and do
        /// nothing if it has moved on.
        /// </summary>
        int _playGeneration;
        /// <summary>
        /// Bumped by each rebuild and by CancelRebuild, so an OpenPlayer queued by an older rebuild
        /// is skipped.
        /// </summary>
        int _rebuildGeneration;
        int _decodeFailures;
        int _stallSoftRecovers;
        int _healthRebuilds;
        DateTime _lastAdvanceUtc;
        /// <summary>
        /// Player position when the reveal was armed; reveal and watchdog measure progress relative
        /// to it.
        /// </summary>
        TimeSpan _revealBaseline;
        TimeSpan _lastPosition;
        Window _hostWindow;
        double _lastLeft = double.NaN;
        double _lastTop = double.NaN;
        string _lastScreenDevice;
        HwndSource _hwndSource;
        DispatcherTimer _revealPoll;
        DispatcherTimer _watchdog;
        DispatcherTimer _health;
        DispatcherTimer _rebuildDebounce;
        DispatcherTimer _resumeDebounce;
        /// <summary>
        /// Kept so that DetachRevealWatchers can unsubscribe it from the static
        /// CompositionTarget.Rendering event.
        /// </summary>
        EventHandler _renderingHandler;

        public HeroOfficeSkin()
        {
            InitializeComponent();
            Width = FigmaWidth;
            Height = FigmaHeight;
        }

        /// <summary>
        /// Hooks the host immediately, but defers playback to ContextIdle priority so the window
        /// handle exists. The deferred callback re-checks visibility and poster mode and hooks
        /// again, since the host window may only be available by then.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            AttachHostHooks();
            if (IsVisible)
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (!IsVisible || _posterOnly)
                    {
                        return;
                    }
                    AttachHostHooks();
                    EnsureSoftwareRendering();
                    BeginPlay();
                }), DispatcherPriority.ContextIdle);
            }
        }

        /// <summary>
        /// Full teardown; _wantPlay is cleared first so nothing scheduled afterwards restarts
        /// playback.
        /// </summary>
        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            _wantPlay = false;
            DetachHostHooks();
            DisposePlayer();
        }

        /// <summary>
        /// Becoming visible queues BeginPlay at Background priority under a captured generation, so
        /// rapid show/hide toggles leave only the newest callback active. Becoming hidden disposes
        /// the player entirely.
        /// </summary>
        void OnIsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                AttachHostHooks();
                var gen = ++_playGeneration;
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (gen != _playGeneration || !IsVisible || _posterOnly)
                    {
                        return;
                    }
                    BeginPlay();
                }), DispatcherPriority.Background);
            }
            else
            {
                _playGeneration++;
                _wantPlay = false;
                CoverVideo();
                DisposePlayer();
            }
        }

        /// <summary>
        /// Unlike the hidden branch of OnIsVisibleChanged, this keeps the player open and only
        /// pauses it. The brush stays attached, but the surface is made transparent and the poster
        /// is shown, and the generation bump cancels queued play callbacks.
        /// </summary>
        public void PrepareForHide()
        {
            _playGeneration++;
            _wantPlay = false;
            DetachRevealWatchers();
            StopWatchdog();
            StopHealth();
            ShowPoster();
            try
            {
                if (VideoSurface != null)
                {
                    VideoSurface.Opacity = 0;
                }
                if (_player != null)
                {
                    _player.Pause();
                }
            }
            catch { }
        }

        /// <summary>
        /// Idempotent for the same window: it only refreshes the captured screen. A different
        /// window gets its hooks moved over from the previous one.
        /// </summary>
        void AttachHostHooks()
        {
            var w = Window.GetWindow(this);
            if (w == null || ReferenceEquals(w, _hostWindow))
            {
                if (w != null)
                {
                    CaptureScreen(w);
                }
                return;
            }

            DetachHostHooks();
            _hostWindow = w;
            _hostWindow.LocationChanged += OnHostLocationChanged;
            // When the window is already initialized the hook is added right away; HookHwnd itself
            // returns without hooking while the handle is still zero.
            if (_hostWindow.IsInitialized)
            {
                HookHwnd(_hostWindow);
            }
            else
            {
                _hostWindow.SourceInitialized += OnHostSourceInitialized;
            }
            CaptureScreen(_hostWindow);
        }

        /// <summary>
        /// Clearing _lastScreenDevice means the next location change cannot count as a monitor move
        /// until a screen has been captured again.
        /// </summary>
        void DetachHostHooks()
        {
            if (_hostWindow != null)
            {
                _hostWindow.LocationChanged -= OnHostLocationChanged;
                _hostWindow.SourceInitialized -= OnHostSourceInitialized;
            }
            if (_hwndSource != null)
            {
                _hwndSource.RemoveHook(HostWndProc);
                _hwndSource = null;
            }
            _hostWindow = null;
            _lastScreenDevice = null;
        }

        void OnHostSourceInitialized(object sender, EventArgs e)
        {
            if (_hostWindow != null)
            {
                HookHwnd(_hostWindow);
            }
        }

        /// <summary>
        /// Swaps the message hook onto the window's current HwndSource, removing it from any
        /// earlier source so messages are not handled twice.
        /// </summary>
        void HookHwnd(Window window)
        {
            try
            {
                var helper = new WindowInteropHelper(window);
                if (helper.Handle == IntPtr.Zero)
                {
                    return;
                }
                var src = HwndSource.FromHwnd(helper.Handle);
                if (src == null || ReferenceEquals(src, _hwndSource))
                {
                    return;
                }
                if (_hwndSource != null)
                {
                    _hwndSource.RemoveHook(HostWndProc);
                }
                _hwndSource = src;
                _hwndSource.AddHook(HostWndProc);
                EnsureSoftwareRendering();
            }
            catch { }
        }

        /// <summary>
        /// Sets the render mode on the host window's composition target, so it affects the whole
        /// window. It is reapplied before each open and after display changes.
        /// </summary>
        void EnsureSoftwareRendering()
        {
            try
            {
                if (_hwndSource != null && _hwndSource.CompositionTarget != null)
                {
                    _hwndSource.CompositionTarget.RenderMode = System.Windows.Interop.RenderMode.SoftwareOnly;
                }
            }
            catch { }
        }

        /// <summary>
        /// Never sets handled and always returns zero, so the window still processes these messages
        /// normally.
        /// </summary>
        IntPtr HostWndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DPICHANGED || msg == WM_DISPLAYCHANGE)
            {
                CoverVideo();
                EnsureSoftwareRendering();
                ScheduleRebuild();
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Acts only when the window's screen device name changes between captures. The first
        /// observation, with no earlier device recorded, is never treated as a move. A move pauses
        /// the player and schedules a rebuild instead of resuming it.
        /// </summary>
        void OnHostLocationChanged(object sender, EventArgs e)
        {
            if (_hostWindow == null || _posterOnly || !IsVisible)
            {
                return;
            }

            try
            {
                var h = new WindowInteropHelper(_hostWindow).Handle;
                if (h == IntPtr.Zero)
                {
                    return;
                }
                var scr = Screen.FromHandle(h);
                var dev = scr != null ? scr.DeviceName : null;
                if (string.IsNullOrEmpty(dev))
                {
                    return;
                }

                var movedMonitor = !string.IsNullOrEmpty(_lastScreenDevice)
                    && !string.Equals(_lastScreenDevice, dev, StringComparison.OrdinalIgnoreCase);
                _lastLeft = _hostWindow.Left;
                _lastTop = _hostWindow.Top;
                _lastScreenDevice = dev;

                if (!movedMonitor)
                {
                    return;
                }

                CoverVideo();
                try
                {
                    if (_player != null)
                    {
                        _player.Pause();
                    }
                }
                catch { }
                EnsureSoftwareRendering();
                ScheduleRebuild();
            }
            catch { }
        }

        /// <summary>
        /// Records the current position and the screen device that later location changes are
        /// compared against; nothing is recorded while the window has no handle.
        /// </summary>
        void CaptureScreen(Window window)
        {
            try
            {
                _lastLeft = window.Left;
                _lastTop = window.Top;
                var h = new WindowInteropHelper(window).Handle;
                if (h == IntPtr.Zero)
                {
                    return;
                }
                var scr = Screen.FromHandle(h);
                if (scr != null)
                {
                    _lastScreenDevice = scr.DeviceName;
                }
            }
            catch { }
        }

        /// <summary>
        /// Each call restarts the 800 ms timer, so events 100 ms apart lead to one RebuildPlayer
        /// call 800 ms after the last of them. Any pending resume is cancelled because the rebuild
        /// replaces that player anyway.
        /// </summary>
        void ScheduleRebuild()
        {
            if (_posterOnly || !IsVisible || !_wantPlay)
            {
                return;
            }
            CancelResume();
            CoverVideo();
            if (_rebuildDebounce == null)
            {
                _rebuildDebounce = new DispatcherTimer { Interval = RebuildDebounce };
                _rebuildDebounce.Tick += (s, e) =>
                {
                    _rebuildDebounce.Stop();
                    RebuildPlayer();
                };
            }
            _rebuildDebounce.Stop();
            _rebuildDebounce.Start();
        }

        /// <summary>
        /// Bumping the generation also voids an OpenPlayer that RebuildPlayer has already queued on
        /// the dispatcher.
        /// </summary>
        void CancelRebuild()
        {
            if (_rebuildDebounce != null)
            {
                _rebuildDebounce.Stop();
            }
            _rebuildGeneration++;
        }

        /// <summary>
        /// Debounces ResumePlayer by 350 ms in the same way ScheduleRebuild debounces rebuilds,
        /// using a lazily created timer that is reused.
        /// </summary>
        void ScheduleResume()
        {
            if (_posterOnly || !IsVisible || !_wantPlay)
            {
                return;
            }
            if (_resumeDebounce == null)
            {
                _resumeDebounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(350) };
                _resumeDebounce.Tick += (s, e) =>
                {
                    _resumeDebounce.Stop();
                    ResumePlayer();
                };
            }
            _resumeDebounce.Stop();
            _resumeDebounce.Start();
        }

        void CancelResume()
        {
            if (_resumeDebounce != null)
            {
                _resumeDebounce.Stop();
            }
        }

        /// <summary>
        /// Keeps the existing opened player and restarts it under the recovering thresholds. If
        /// Play throws, the problem escalates to a full rebuild.
        /// </summary>
        void ResumePlayer()
        {
            if (_posterOnly || !IsVisible || !_wantPlay || _player == null || !_mediaOpened)
            {
                return;
            }
            try
            {
                CoverVideo();
                _recovering = true;
                _player.Play();
                ArmReveal();
                ArmWatchdog();
            }
            catch
            {
                ScheduleRebuild();
            }
        }

        /// <summary>
        /// Closes the current player synchronously and opens a new one at Background priority. The
        /// captured generation drops the open if a newer rebuild or a cancel happened in between.
        /// _decodeFailures is not reset here, so repeated rebuilds keep counting toward
        /// MaxDecodeAttempts.
        /// </summary>
        void RebuildPlayer()
        {
            if (_posterOnly || !IsVisible || !_wantPlay)
            {
                return;
            }

            var gen = ++_rebuildGeneration;
            CoverVideo();
            EnsureSoftwareRendering();
            ClosePlayer();
            _recovering = true;
            _wantPlay = true;
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (gen != _rebuildGeneration || _posterOnly || !IsVisible || !_wantPlay)
                {
                    return;
                }
                OpenPlayer();
            }), DispatcherPriority.Background);
        }

        /// <summary>
        /// With no player, opening is started; with an opened player, playback begins; while an
        /// open is still pending, setting _wantPlay is enough because OnMediaOpened checks it.
        /// </summary>
        void BeginPlay()
        {
            if (_posterOnly)
            {
                return;
            }
            _wantPlay = true;

            if (_player == null)
            {
                OpenPlayer();
                return;
            }

            if (_mediaOpened)
            {
                TryPlay();
            }
        }

        /// <summary>
        /// Open is asynchronous; the outcome arrives later through MediaOpened or MediaFailed. A
        /// missing resource goes straight to poster-only mode without retries, while an exception
        /// from Open counts as one decode failure.
        /// </summary>
        void OpenPlayer()
        {
            if (_player != null || _posterOnly)
            {
                return;
            }

            // One-based attempt number used only in the log, derived from failures so far: after
            // one failure this logs attempt 2/3.
            var attempt = _decodeFailures + 1;
            try
            {
                string path = EnsureExtractedPath();
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    LogHelper.Warning("Hero video: resource missing, permanent poster");
                    FallBackToPosterOnly();
                    return;
                }

                LogHelper.Info(string.Format("Hero video: decode attempt {0}/{1}", attempt, MaxDecodeAttempts));
                ShowPoster();
                EnsureSoftwareRendering();
                _player = new MediaPlayer
                {
                    IsMuted = true,
                    ScrubbingEnabled = false
                };
                _player.MediaOpened += OnMediaOpened;
                _player.MediaEnded += OnMediaEnded;
                _player.MediaFailed += OnMediaFailed;
                _player.Open(new Uri(path, UriKind.Absolute));
            }
            catch (Exception ex)
            {
                LogHelper.Warning("Hero video: Open threw — " + ex.Message);
                OnDecodeFailed("Open exception");
            }
        }

        /// <summary>
        /// Only the first MediaOpened for a player rewinds it to zero. The player is always paused
        /// here, so playback starts only through TryPlay, which is deferred at Loaded priority and
        /// re-checks every condition.
        /// </summary>
        void OnMediaOpened(object sender, EventArgs e)
        {
            try
            {
                if (_player == null || _posterOnly)
                {
                    return;
                }

                if (!_mediaOpened)
                {
                    _player.Position = TimeSpan.Zero;
                }
                _player.Pause();
                _mediaOpened = true;
                LogHelper.Info("Hero video: MediaOpened");

                if (_wantPlay && IsVisible)
                {
                    Dispatcher.BeginInvoke(new Action(() => TryPlay()), DispatcherPriority.Loaded);
                }
            }
            catch (Exception ex)
            {
                LogHelper.Warning("Hero video: MediaOpened handler — " + ex.Message);
                OnDecodeFailed("MediaOpened handler");
            }
        }

        /// <summary>
        /// Loops the video and resets the health baseline, so the jump back to zero is not mistaken
        /// for a stall.
        /// </summary>
        void OnMediaEnded(object sender, EventArgs e)
        {
            try
            {
                if (_player == null || _posterOnly)
                {
                    return;
                }
                _player.Position = TimeSpan.Zero;
                _player.Play();
                _lastPosition = TimeSpan.Zero;
                _lastAdvanceUtc = DateTime.UtcNow;
                _stallSoftRecovers = 0;
            }
            catch { }
        }

        void OnMediaFailed(object sender, ExceptionEventArgs e)
        {
            var msg = e != null && e.ErrorException != null ? e.ErrorException.Message : "MediaFailed";
            OnDecodeFailed(msg);
        }

        /// <summary>
        /// For example, the first and second failures schedule rebuilds, and the third reaches 3/3
        /// and switches to poster-only mode. A failure while playback is unwanted or the control is
        /// hidden also falls back immediately. Only a successful reveal resets the counter.
        /// </summary>
        void OnDecodeFailed(string reason)
        {
            if (_posterOnly)
            {
                return;
            }

            _decodeFailures++;
            LogHelper.Warning(string.Format("Hero video: decode failed ({0}), attempt {1}/{2}", reason ?? "unknown", _decodeFailures, MaxDecodeAttempts));

            if (_decodeFailures < MaxDecodeAttempts && _wantPlay && IsVisible)
            {
                ScheduleRebuild();
                return;
            }

            LogHelper.Warning("Hero video: max decode attempts reached, permanent poster");
            FallBackToPosterOnly();
        }

        /// <summary>
        /// On a first start the drawing is attached before Play so frames count toward the
        /// post-attach total from the outset. While recovering, the surface stays empty until
        /// TryReveal sees the position advancing.
        /// </summary>
        void TryPlay()
        {
            try
            {
                if (_posterOnly || !_wantPlay || !_mediaOpened || _player == null || !IsVisible)
                {
                    return;
                }
                if (!_recovering)
                {
                    AttachDrawing();
                }
                _player.Play();
                ArmReveal();
                ArmWatchdog();
            }
            catch (Exception ex)
            {
                LogHelper.Warning("Hero video: Play failed — " + ex.Message);
                OnDecodeFailed("Play");
            }
        }

        /// <summary>
        /// No-op when a brush is already present, which makes repeated calls from TryPlay and
        /// TryReveal harmless; the brush is bound to whichever player is current.
        /// </summary>
        void AttachDrawing()
        {
            if (VideoSurface.Fill != null || _player == null)
            {
                return;
            }

            var drawing = new VideoDrawing
            {
                Player = _player,
                Rect = new Rect(0, 0, SurfaceWidth, SurfaceHeight)
            };
            VideoSurface.Fill = new DrawingBrush(drawing)
            {
                Stretch = Stretch.Fill,
                AlignmentX = AlignmentX.Center,
                AlignmentY = AlignmentY.Center
            };
            try
            {
                VideoSurface.Opacity = 1;
            }
            catch { }
        }

        /// <summary>
        /// Drops the brush as well as hiding the surface, and stops the reveal, watchdog and health
        /// timers. The player itself is left untouched; callers pause or close it separately.
        /// </summary>
        void CoverVideo()
        {
            _videoRevealed = false;
            _drawingArmed = false;
            DetachRevealWatchers();
            StopWatchdog();
            StopHealth();
            ShowPoster();
            try
            {
                if (VideoSurface != null)
                {
                    VideoSurface.Opacity = 0;
                }
            }
            catch { }
            try
            {
                VideoSurface.Fill = null;
            }
            catch { }
        }

        void ShowPoster()
        {
            try
            {
                if (Poster != null)
                {
                    Poster.Visibility = Visibility.Visible;
                    Poster.Opacity = 1;
                }
            }
            catch { }
        }

        /// <summary>
        /// Resets all reveal counters and records the baseline position. The surface opacity is set
        /// to 1 here, but the poster stays visible; only TryReveal hides it. Detaching first keeps
        /// the rendering handler from being subscribed twice.
        /// </summary>
        void ArmReveal()
        {
            if (_posterOnly)
            {
                return;
            }

            DetachRevealWatchers();
            _videoRevealed = false;
            _drawingArmed = false;
            _revealFrames = 0;
            _postAttachFrames = 0;
            _revealArmedAtUtc = DateTime.UtcNow;
            _revealBaseline = TimeSpan.Zero;
            try
            {
                if (_player != null)
                {
                    _revealBaseline = _player.Position;
                }
            }
            catch { }

            ShowPoster();
            try
            {
                if (VideoSurface != null)
                {
                    VideoSurface.Opacity = 1;
                }
            }
            catch { }

            if (_renderingHandler == null)
            {
                _renderingHandler = OnRendering;
            }
            CompositionTarget.Rendering += _renderingHandler;

            if (_revealPoll == null)
            {
                _revealPoll = new DispatcherTimer { Interval = RevealPollInterval };
                _revealPoll.Tick += (s, e) => TryReveal();
            }
            _revealPoll.Stop();
            _revealPoll.Start();
        }

        /// <summary>
        /// Counts composition frames rather than decoded video frames. Post-attach frames are
        /// counted only while a brush is present. After the threshold, every frame retries the
        /// reveal until it succeeds or the watchers are detached.
        /// </summary>
        void OnRendering(object sender, EventArgs e)
        {
            if (!_wantPlay || !_mediaOpened || _player == null || !IsVisible || _posterOnly)
            {
                return;
            }
            _revealFrames++;
            if (VideoSurface.Fill != null)
            {
                _postAttachFrames++;
            }
            if (_revealFrames >= (_recovering ? RevealFramesRecover : RevealFramesNormal))
            {
                TryReveal();
            }
        }

        /// <summary>
        /// Gates are checked in order: elapsed time since arming, rendered frames, and then
        /// position progress past the baseline. In recovery, the first pass that clears them
        /// attaches the brush and returns. Later passes must then wait 450 ms after attaching and
        /// see 12 post-attach frames before the poster is hidden.
        /// </summary>
        void TryReveal()
        {
            if (_videoRevealed || _posterOnly || !_wantPlay || !IsVisible)
            {
                return;
            }

            var minElapsed = _recovering ? MinRevealRecover : MinRevealNormal;
            var minDelta = _recovering ? MinDeltaRecover : MinDeltaNormal;
            var minFrames = _recovering ? RevealFramesRecover : RevealFramesNormal;
            var postAttach = _recovering ? PostAttachRecover : PostAttachNormal;
            // Post-attach frame requirement: 12 while recovering, 8 otherwise.
            var postAttachFrames = _recovering ? RevealFramesNormal : 8;

            if (DateTime.UtcNow - _revealArmedAtUtc < minElapsed)
            {
                return;
            }
            if (_revealFrames < minFrames)
            {
                return;
            }

            try
            {
                if (_player == null)
                {
                    return;
                }
                if ((_player.Position - _revealBaseline) < minDelta)
                {
                    return;
                }
            }
            catch
            {
                return;
            }

            if (VideoSurface.Fill == null)
            {
                AttachDrawing();
                _drawingArmed = true;
                _drawingAttachedAtUtc = DateTime.UtcNow;
                _postAttachFrames = 0;
                return;
            }

            // On a first start TryPlay attached the brush, so _drawingArmed is false and the
            // reveal happens as soon as the earlier gates pass.
            if (_drawingArmed)
            {
                if (DateTime.UtcNow - _drawingAttachedAtUtc < postAttach)
                {
                    return;
                }
                if (_postAttachFrames < postAttachFrames)
                {
                    return;
                }
            }

            // A successful reveal ends recovery and clears the decode failure count, then hands
            // monitoring over to the health timer.
            _videoRevealed = true;
            _recovering = false;
            _drawingArmed = false;
            _decodeFailures = 0;
            DetachRevealWatchers();
            StopWatchdog();
            try
            {
                if (Poster != null)
                {
                    Poster.Opacity = 0;
                }
            }
            catch { }
            LogHelper.Info("Hero video: revealed");
            StartHealth();
        }

        /// <summary>
        /// Single-shot timer: OnWatchdog stops it first. The interval is 3 s normally and 6 s while
        /// recovering, and re-arming restarts the full interval.
        /// </summary>
        void ArmWatchdog()
        {
            if (_posterOnly || _videoRevealed)
            {
                return;
            }
            if (_watchdog == null)
            {
                _watchdog = new DispatcherTimer();
                _watchdog.Tick += OnWatchdog;
            }
            _watchdog.Interval = _recovering ? WatchdogRecover : WatchdogNormal;
            _watchdog.Stop();
            _watchdog.Start();
        }

        /// <summary>
        /// Makes one last reveal attempt if progress and frame counts suffice. Anything short of a
        /// reveal, including a reveal still waiting out the post-attach delay, counts as a decode
        /// failure.
        /// </summary>
        void OnWatchdog(object sender, EventArgs e)
        {
            StopWatchdog();
            if (_posterOnly || _videoRevealed)
            {
                return;
            }

            try
            {
                var minDelta = _recovering ? MinDeltaRecover : MinDeltaNormal;
                var minFrames = _recovering ? RevealFramesRecover : RevealFramesNormal;
                if (_player != null && (_player.Position - _revealBaseline) >= minDelta && _revealFrames >= minFrames)
                {
                    TryReveal();
                    if (_videoRevealed)
                    {
                        return;
                    }
                }
            }
            catch { }

            OnDecodeFailed("reveal watchdog timeout");
        }

        void StopWatchdog()
        {
            if (_watchdog != null)
            {
                _watchdog.Stop();
            }
        }

        /// <summary>
        /// Starts stall detection from the current position; a position read that throws starts the
        /// baseline at zero.
        /// </summary>
        void StartHealth()
        {
            if (_posterOnly)
            {
                return;
            }
            try
            {
                _lastPosition = _player != null ? _player.Position : TimeSpan.Zero;
            }
            catch
            {
                _lastPosition = TimeSpan.Zero;
            }
            _lastAdvanceUtc = DateTime.UtcNow;
            _stallSoftRecovers = 0;
            if (_health == null)
            {
                _health = new DispatcherTimer { Interval = HealthInterval };
                _health.Tick += OnHealth;
            }
            _health.Stop();
            _health.Start();
        }

        void StopHealth()
        {
            if (_health != null)
            {
                _health.Stop();
            }
        }

        /// <summary>
        /// Progress is either forward movement or a backward jump to within the first 500 ms, which
        /// is treated as the loop wrapping. For example, 7.9 s followed by 0.2 s counts as an
        /// advance. Once 400 ms pass with no advance, about two 200 ms ticks, stall recovery runs.
        /// </summary>
        void OnHealth(object sender, EventArgs e)
        {
            if (_posterOnly || !_videoRevealed || !_wantPlay || !IsVisible || _player == null)
            {
                StopHealth();
                return;
            }

            try
            {
                var pos = _player.Position;
                if (pos > _lastPosition || (pos < _lastPosition && pos <= TimeSpan.FromMilliseconds(500)))
                {
                    _lastPosition = pos;
                    _lastAdvanceUtc = DateTime.UtcNow;
                    _stallSoftRecovers = 0;
                    return;
                }

                if (DateTime.UtcNow - _lastAdvanceUtc >= StallThreshold)
                {
                    RecoverFromStall();
                }
            }
            catch
            {
                RecoverFromStall();
            }
        }

        /// <summary>
        /// Tries up to three pause/play nudges, each resetting the stall clock; any advance seen in
        /// OnHealth resets the nudge count. After that, or when a nudge throws, a full rebuild
        /// follows. _healthRebuilds is never reset here, so a third rebuild request for the
        /// instance switches to the poster for good.
        /// </summary>
        void RecoverFromStall()
        {
            if (_posterOnly || !_wantPlay || !IsVisible)
            {
                return;
            }

            if (_stallSoftRecovers < MaxStallSoftRecovers && _player != null && _mediaOpened)
            {
                _stallSoftRecovers++;
                _lastAdvanceUtc = DateTime.UtcNow;
                LogHelper.Info(string.Format("Hero video: soft stall recover {0}/{1}", _stallSoftRecovers, MaxStallSoftRecovers));
                try
                {
                    _player.Pause();
                    _player.Play();
                    return;
                }
                catch (Exception ex)
                {
                    LogHelper.Warning("Hero video: soft stall recover failed - " + ex.Message);
                }
            }

            if (_healthRebuilds >= MaxHealthRebuilds)
            {
                LogHelper.Warning("Hero video: health rebuild cap reached, permanent poster");
                FallBackToPosterOnly();
                return;
            }

            _healthRebuilds++;
            _stallSoftRecovers = 0;
            LogHelper.Info(string.Format("Hero video: health stall rebuild {0}/{1}", _healthRebuilds, MaxHealthRebuilds));
            CoverVideo();
            ScheduleRebuild();
        }

        /// <summary>
        /// Terminal: with _posterOnly set, every start, reveal and recovery path returns early from
        /// then on.
        /// </summary>
        void FallBackToPosterOnly()
        {
            if (_posterOnly)
            {
                return;
            }
            LogHelper.Info("Hero video: permanent poster mode");
            _posterOnly = true;
            _wantPlay = false;
            _recovering = false;
            CoverVideo();
            ClosePlayer();
        }

        void DetachRevealWatchers()
        {
            if (_renderingHandler != null)
            {
                CompositionTarget.Rendering -= _renderingHandler;
            }
            if (_revealPoll != null)
            {
                _revealPoll.Stop();
            }
        }

        /// <summary>
        /// Handlers are removed before Stop and Close so events from the closing player are not
        /// handled. The reference is cleared even if closing throws.
        /// </summary>
        void ClosePlayer()
        {
            try
            {
                if (_player != null)
                {
                    _player.MediaOpened -= OnMediaOpened;
                    _player.MediaEnded -= OnMediaEnded;
                    _player.MediaFailed -= OnMediaFailed;
                    _player.Stop();
                    _player.Close();
                    _player = null;
                }
            }
            catch
            {
                _player = null;
            }
            _mediaOpened = false;
            try
            {
                VideoSurface.Fill = null;
            }
            catch { }
        }

        /// <summary>
        /// Cancels pending rebuilds and resumes before closing, so no queued work reopens the
        /// player; it does not change _wantPlay.
        /// </summary>
        void DisposePlayer()
        {
            CancelRebuild();
            CancelResume();
            CoverVideo();
            ClosePlayer();
            _recovering = false;
        }

        /// <summary>
        /// Copies the embedded video into a temporary folder and returns that path, which
        /// OpenPlayer opens as an absolute URI. The path is cached for all instances while the file
        /// exists. An existing file with the same length is reused as is; otherwise the file is
        /// rewritten. Null means the resource could not be found.
        /// </summary>
        static string EnsureExtractedPath()
        {
            lock (CacheLock)
            {
                if (!string.IsNullOrEmpty(_cachedPath) && File.Exists(_cachedPath))
                {
                    return _cachedPath;
                }

                Uri resUri = new Uri(
                    "pack://application:,,,/Resources/skin/hero-office.mp4",
                    UriKind.Absolute);
                StreamResourceInfo sri = Application.GetResourceStream(resUri);
                if (sri == null || sri.Stream == null)
                {
                    return null;
                }

                string dir = Path.Combine(Path.GetTempPath(), "BrateRa");
                Directory.CreateDirectory(dir);
                string target = Path.Combine(dir, "hero-office.mp4");

                try
                {
                    var len = sri.Stream.Length;
                    if (File.Exists(target))
                    {
                        var fi = new FileInfo(target);
                        if (fi.Length == len)
                        {
                            sri.Stream.Dispose();
                            _cachedPath = target;
                            return _cachedPath;
                        }
                    }

                    // Rewinds before copying in case reading Length moved the stream; if Length or
                    // the existence check throws, the catch skips reuse and the file is rewritten.
                    if (sri.Stream.CanSeek)
                    {
                        sri.Stream.Position = 0;
                    }
                }
                catch { }

                using (var stream = sri.Stream)
                using (var fs = File.Create(target))
                {
                    stream.CopyTo(fs);
                }

                _cachedPath = target;
                return _cachedPath;
            }
        }
    }
}
