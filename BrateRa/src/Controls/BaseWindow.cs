/*
 * Base window for the installer and uninstaller wizards. The constructor applies a shared style,
 * centers the window and hooks Loaded and PreviewKeyDown. On Loaded it sets rounded DWM corners
 * and a shadow, sets a taskbar identity unless another window owns it, then posts the initial
 * focus choice. Keyboard handling replaces normal focus navigation with a list of action controls
 * rebuilt from the visual tree on each use. Escape and the template close button only raise
 * CloseRequested and never close the window themselves, and subclasses steer initial focus through
 * two virtual hooks.
 */
using BrateRa.Utils;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace BrateRa.Controls
{
    public class BaseWindow : Window
    {
        /// <summary>
        /// Defaults to true; when false, Escape is ignored instead of raising CloseRequested.
        /// </summary>
        public static readonly DependencyProperty IsCloseVisibleProperty =
            DependencyProperty.Register("IsCloseVisible", typeof(bool), typeof(BaseWindow),
                new PropertyMetadata(true));

        /// <summary>
        /// The close button's Click handler does not read this property, so it only affects Escape.
        /// </summary>
        public bool IsCloseVisible
        {
            get { return (bool)GetValue(IsCloseVisibleProperty); }
            set { SetValue(IsCloseVisibleProperty, value); }
        }

        /// <summary>
        /// If the template has no Button with this name, _closeButton stays null: no click handler
        /// is attached and CollectActionTargets excludes nothing.
        /// </summary>
        private const string CloseButton = "PART_CloseButton";

        private Button _closeButton;
        /// <summary>
        /// One generator shared by every BaseWindow instance; only PickRandomButtonIndex reads it.
        /// </summary>
        private static readonly Random _tabFocusRandom = new Random();

        /// <summary>
        /// Raised by the close button and by Escape; nothing here calls Close, so subscribers
        /// decide whether the window closes.
        /// </summary>
        public event EventHandler CloseRequested;

        static BaseWindow()
        {
            // Subclasses inherit this metadata, so their theme style lookup also uses the
            // BaseWindow key unless they override it again.
            DefaultStyleKeyProperty.OverrideMetadata(typeof(BaseWindow),
                new FrameworkPropertyMetadata(typeof(BaseWindow)));
        }

        public BaseWindow()
        {
            // Implicit styles match only the exact element type, so derived windows get this style
            // explicitly; FindResource throws if no style is keyed by this type.
            this.Style = (Style)Application.Current.FindResource(typeof(BaseWindow));

            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Loaded += OnBaseWindow_Loaded;
            // PreviewKeyDown tunnels, so the window sees Escape, Tab and Enter before the focused
            // child does.
            PreviewKeyDown += OnBaseWindow_PreviewKeyDown;
        }

        #region 实现父类接口

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            _closeButton = GetTemplateChild(CloseButton) as Button;
            if (_closeButton != null)
            {
                _closeButton.Click += OnCloseButton_Click;
                _closeButton.IsTabStop = false;
                // Keeps the close button out of WPF's tab order; CollectActionTargets also skips
                // it and its whole subtree.
                KeyboardNavigation.SetIsTabStop(_closeButton, false);
            }
        }

        /// <summary>
        /// 重写鼠标左键事件
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.ChangedButton == MouseButton.Left)
            {
                try
                {
                    // DragMove throws InvalidOperationException if the left button is no longer
                    // pressed when it runs; that case is ignored.
                    DragMove();
                }
                catch (InvalidOperationException)
                {
                }
            }

        }
        #endregion


        /// <summary>
        /// When true, FocusDefaultWizardControl clears focus instead of choosing a control.
        /// </summary>
        protected virtual bool ShouldDeferInitialFocus()
        {
            return false;
        }

        /// <summary>
        /// When true, the first Tab from outside the target list jumps to a random Button rather
        /// than the first or last target.
        /// </summary>
        protected virtual bool ShouldRandomizeFirstTab()
        {
            return false;
        }

        public void FocusDefaultWizardControl()
        {
            // Posted at Input priority so the choice runs after the pending layout work, when the
            // IsVisible and IsLoaded checks are meaningful. Order of choice: an enabled
            // primary-styled button, then the first enabled button, then the first non-CheckBox,
            // then the first target. For targets [TextBox, Cancel, Next with PrimaryButtonStyle],
            // Next wins; for [CheckBox, TextBox], the TextBox wins.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (this.ShouldDeferInitialFocus())
                {
                    this.ClearWizardKeyboardFocus();
                    return;
                }

                List<Control> targets = this.CollectActionTargets();
                if (targets.Count == 0)
                {
                    return;
                }

                Control preferred = null;
                foreach (Control target in targets)
                {
                    Button button = target as Button;
                    if (button != null
                        && button.IsEnabled
                        && this.LooksLikePrimaryAction(button))
                    {
                        preferred = button;
                        break;
                    }
                }

                if (preferred == null)
                {
                    foreach (Control target in targets)
                    {
                        Button button = target as Button;
                        if (button != null && button.IsEnabled)
                        {
                            preferred = button;
                            break;
                        }
                    }
                }

                if (preferred == null)
                {
                    foreach (Control target in targets)
                    {
                        if (!(target is CheckBox))
                        {
                            preferred = target;
                            break;
                        }
                    }
                }

                if (preferred == null)
                {
                    preferred = targets[0];
                }

                preferred.Focus();
            }), DispatcherPriority.Input);
        }

        /// <summary>
        /// Clears both keyboard focus and the window's logical focus so nothing starts out focused;
        /// any exception is ignored.
        /// </summary>
        private void ClearWizardKeyboardFocus()
        {
            try
            {
                Keyboard.ClearFocus();
                FocusManager.SetFocusedElement(this, null);
            }
            catch
            {
            }
        }

        #region 对事件处理

        private void OnCloseButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.CloseRequested != null)
            {
                CloseRequested(this, EventArgs.Empty);
            }
        }
        #endregion
        private void OnBaseWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Runs here because the window handle needed by both calls exists once the window has
            // loaded.
            ApplySystemWindowChrome(this);
            ApplyTaskbarAppIdentity();
            FocusDefaultWizardControl();
        }

        private void ApplyTaskbarAppIdentity()
        {
            try
            {
                // 由 Inno 宿主或 C# WindowOwner 时，宿主已设置任务栏 AUMID，此处跳过子窗口的独立 AUMID
                if ((Owner != null) || (App.InstallerConfig != null && App.InstallerConfig.Owner != 0))
                {
                    LogHelper.Info("ApplyTaskbarAppIdentity skipped (owned by Inno)");
                    return;
                }

                IntPtr hwnd = new WindowInteropHelper(this).Handle;
                // No handle yet means there is nothing to apply the identity to.
                if (hwnd == IntPtr.Zero)
                {
                    return;
                }

                string appTitle = this.Title;
                if (String.IsNullOrWhiteSpace(appTitle))
                {
                    appTitle = "联想百应Claw";
                }

                // The id is one of two fixed strings, chosen by whether the title contains the
                // uninstall marker text.
                string appId = appTitle.IndexOf("卸载", StringComparison.Ordinal) >= 0
                    ? "Evritra.BaiyingClaw.UninstallWizard"
                    : "Evritra.BaiyingClaw.InstallWizard";

                TaskbarAppIdentity.ApplyToWindow(hwnd, appId, appTitle);
            }
            catch (Exception ex)
            {
                // Failures are logged as warnings and do not stop loading or the focus step that
                // follows.
                LogHelper.Warning("ApplyTaskbarAppIdentity: " + ex.Message);
            }

        }
        private void OnBaseWindow_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                // Returns without setting Handled, so Escape keeps routing to the focused element.
                if (!this.IsCloseVisible)
                {
                    return;
                }

                if (this.CloseRequested != null)
                {
                    CloseRequested(this, EventArgs.Empty);
                }
                e.Handled = true;
            }
            else if (e.Key == Key.Tab)
            {
                // The list is rebuilt on each press in depth-first visual order; if it is empty,
                // the key is left unhandled and normal tab navigation applies.
                List<Control> targets = this.CollectActionTargets();
                if (targets.Count == 0)
                {
                    return;
                }

                bool reverse = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                Control focused = Keyboard.FocusedElement as Control;
                // A focused element outside the list, or no focus at all, gives -1.
                int index = focused == null ? -1 : targets.IndexOf(focused);

                int next;
                if (index < 0)
                {
                    if (this.ShouldRandomizeFirstTab())
                    {
                        next = PickRandomButtonIndex(targets);
                        if (next < 0)
                        {
                            next = reverse ? targets.Count - 1 : 0;
                        }
                    }
                    else
                    {
                        next = reverse ? targets.Count - 1 : 0;
                    }
                }
                else if (reverse)
                {
                    // Wraps backwards: with 3 targets and index 0, Shift+Tab gives (0 - 1 + 3) % 3
                    // = 2.
                    next = (index - 1 + targets.Count) % targets.Count;
                }
                else
                {
                    // Wraps forwards: with 3 targets and index 2, Tab gives 3 % 3 = 0.
                    next = (index + 1) % targets.Count;
                }

                targets[next].Focus();
                e.Handled = true;
            }
            else if (e.Key == Key.Enter || e.Key == Key.Return)
            {
                TextBox textBox = Keyboard.FocusedElement as TextBox;
                // A multi-line TextBox keeps Enter for itself, so the key is not handled here.
                if (textBox != null && textBox.AcceptsReturn)
                {
                    return;
                }

                if (this.TryActivateFocusedAction())
                {
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Returns true only when the focused element was a usable Button or ToggleButton; only
        /// then is Enter marked handled.
        /// </summary>
        private bool TryActivateFocusedAction()
        {
            Button button = Keyboard.FocusedElement as Button;
            if (button != null && this.CanActivate(button))
            {
                // Raising ClickEvent directly runs Click handlers only; a Command bound to the
                // button does not run, because the button's own OnClick executes it.
                button.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent, button));
                return true;
            }

            ToggleButton toggle = Keyboard.FocusedElement as ToggleButton;
            if (toggle != null && this.CanActivate(toggle))
            {
                // ToggleButton is not a Button, so this branch covers check boxes and similar
                // controls. A null IsChecked counts as false, so it becomes true.
                toggle.IsChecked = !(toggle.IsChecked ?? false);
                return true;
            }

            return false;
        }

        private List<Control> CollectActionTargets()
        {
            List<Control> result = new List<Control>();
            this.CollectActionTargets(this, result);
            return result;
        }

        /// <summary>
        /// Pre-order walk: a matching control is added before its children are searched, so nested
        /// matches follow their container. Controls under a hidden parent fail IsVisible and are
        /// skipped.
        /// </summary>
        private void CollectActionTargets(DependencyObject root, List<Control> result)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                if (child != _closeButton)
                {
                    Control control = child as Control;
                    if (control != null
                        && IsWizardActionControl(control)
                        && CanActivate(control)
                        && control.Focusable
                        && control.IsTabStop)
                    {
                        result.Add(control);
                    }

                    this.CollectActionTargets(child, result);
                }
            }
        }

        /// <summary>
        /// ToggleButton covers CheckBox and RadioButton as well.
        /// </summary>
        private static bool IsWizardActionControl(Control control)
        {
            return control is Button
                || control is ToggleButton
                || control is TextBox;
        }

        private bool CanActivate(Control control)
        {
            // IsVisible is false when any ancestor is hidden, so controls on collapsed pages never
            // become targets.
            return control != null
                && control.IsVisible
                && control.IsEnabled
                && control.IsLoaded;
        }

        /// <summary>
        /// A button counts as primary when its style is either named resource or derives from
        /// PrimaryButtonStyle through BasedOn; derived NowInstallButtonStyle variants do not count.
        /// A missing resource gives null and matches nothing.
        /// </summary>
        private bool LooksLikePrimaryAction(Button button)
        {
            if (button == null || button.Style == null)
            {
                return false;
            }

            try
            {
                Style primaryStyle = Application.Current == null
                    ? null
                    : Application.Current.TryFindResource("PrimaryButtonStyle") as Style;
                Style nowInstallStyle = Application.Current == null
                    ? null
                    : Application.Current.TryFindResource("NowInstallButtonStyle") as Style;

                if (button.Style == primaryStyle || button.Style == nowInstallStyle)
                {
                    return true;
                }

                return primaryStyle != null && IsBasedOn(button.Style, primaryStyle);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns an index into targets, not into the button list, or -1 when there are no Buttons
        /// so the caller falls back to the first or last target.
        /// </summary>
        private static int PickRandomButtonIndex(List<Control> targets)
        {
            if (targets == null || targets.Count == 0)
            {
                return -1;
            }

            List<int> buttonIndices = new List<int>();
            for (int i = 0; i < targets.Count; i++)
            {
                if (targets[i] is Button)
                {
                    buttonIndices.Add(i);
                }
            }

            if (buttonIndices.Count == 0)
            {
                return -1;
            }

            return buttonIndices[_tabFocusRandom.Next(buttonIndices.Count)];
        }

        private static bool IsBasedOn(Style style, Style baseStyle)
        {
            // The style itself is checked first, then each BasedOn ancestor, using reference
            // equality.
            for (Style current = style; current != null; current = current.BasedOn)
            {
                if (current == baseStyle)
                {
                    return true;
                }
            }

            return false;
        }

        private void ApplySystemWindowChrome(Window window)
        {
            try
            {
                IntPtr hwnd = new WindowInteropHelper(window).Handle;
                if (hwnd == IntPtr.Zero) return;

                // Win11 API⭐只能完美圆角阴影无问题
                int cornerPreference = 2; // DWMWCP_ROUND
                // The call result is not checked; an exception is logged and the shadow step is
                // skipped.
                WinAPI.DwmSetWindowAttribute(hwnd, 33, ref cornerPreference, sizeof(int));
                EnableWindowShadow(hwnd);
            }
            catch (Exception ex)
            {
                LogHelper.Error("BaseWindow ApplySystemWindowChrome Exception：" + ex.Message, null);
            }
        }

        private void EnableWindowShadow(IntPtr hwnd)
        {
            try
            {
                // Skips when the OS major version is below 6 or desktop composition is off.
                if (Environment.OSVersion.Version.Major < 6) return;
                int compositionEnabled = 0;
                WinAPI.DwmIsCompositionEnabled(ref compositionEnabled);
                if (compositionEnabled == 0) return;

                int ncRenderingPolicy = 2; // DWMNCRP_ENABLED
                WinAPI.DwmSetWindowAttribute(hwnd, 2, ref ncRenderingPolicy, sizeof(int));

                // A one-pixel frame on each side extended into the client area lets DWM draw its
                // shadow around the borderless window.
                WinAPI.MARGINS margins = new WinAPI.MARGINS
                {
                    leftWidth = 1,
                    rightWidth = 1,
                    topHeight = 1,
                    bottomHeight = 1
                };
                WinAPI.DwmExtendFrameIntoClientArea(hwnd, ref margins);
            }
            catch (Exception ex)
            {
                LogHelper.Error("BaseWindow EnableWindowShadow Exception：" + ex.Message, null);
            }
        }
    }
}
