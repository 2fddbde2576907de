/*
 * A window that waits for the ProcessMonitor to report a captured game executable, then plays a
 * short confirmation animation and closes with DialogResult true. The close button ends it with
 * false instead. The constructor subscribes to ExePathCaptured and unsubscribes when the window
 * closes. The handler hands the animation to the window's dispatcher, so the UI changes run on the
 * window's own thread whichever thread raises the event.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace EFT_FPS_PLZ
{
    public partial class LaunchGameDialog : Window
    {
        private readonly ProcessMonitor _monitor;

        public LaunchGameDialog(ProcessMonitor monitor)
        {
            InitializeComponent();
            _monitor = monitor;

            ApplyLocalization();

            _monitor.ExePathCaptured += OnExePathCaptured;
            // Detaching here stops the monitor from holding a reference to a closed window or
            // calling into it.
            Closed += (_, _) => _monitor.ExePathCaptured -= OnExePathCaptured;

            // DragMove lets the user move the window by pressing anywhere on it.
            MouseLeftButtonDown += (_, e) => { if (e.ChangedButton == MouseButton.Left) DragMove(); };
        }

        private void ApplyLocalization()
        {
            txtTitle.Text = LocalizationManager.GetString("LaunchGateTitle");
            txtBody.Text = LocalizationManager.GetString("LaunchGateBody");
            txtStatus.Text = LocalizationManager.GetString("LaunchGateWaiting");
            btnCloseApp.Content = LocalizationManager.GetString("LaunchGateCloseBtn");
        }

        private void OnExePathCaptured(object? sender, GameProfile profile)
        {
            // BeginInvoke queues the work and returns at once, so the monitor's thread is never
            // blocked by the animation.
            Dispatcher.BeginInvoke(new Action(PlayDetectionAnimation));
        }

        /// <summary>
        /// Timeline relative to Begin: icon and ring fade out over 0–200 ms, the check fades and
        /// scales in over 150–500 ms, and the whole window fades over 1100–1500 ms before closing.
        /// </summary>
        private void PlayDetectionAnimation()
        {
            txtStatus.Text = LocalizationManager.GetString("LaunchGateDetected");
            txtStatus.Foreground = new SolidColorBrush(Color.FromRgb(0x4C, 0xAF, 0x50));
            txtStatus.FontStyle = FontStyles.Normal;

            var sb = new Storyboard();

            // Wordmark + glow ring fade out first as the check fades in, visually handing
            // off to the confirmation state rather than just snapping between the two.
            sb.Children.Add(MakeOpacity(imgIcon, 1, 0, 0, durMs: 200));
            sb.Children.Add(MakeOpacity(glowRing, 0.35, 0, 0, 200));

            // Check mark "pops" in with a spring overshoot, then the whole window
            // fades and closes behind it so the launch flow continues uninterrupted.
            var checkIn = MakeOpacity(successCheck, 0, 1, beginMs: 150, durMs: 350);
            sb.Children.Add(checkIn);
            sb.Children.Add(MakeScale(checkScale, "ScaleX", 0.3, 1.0, 150, 350, withOvershoot: true));
            sb.Children.Add(MakeScale(checkScale, "ScaleY", 0.3, 1.0, 150, 350, withOvershoot: true));

            var fadeOut = MakeOpacity(rootBorder, 1, 0, beginMs: 1100, durMs: 400);
            fadeOut.Completed += (_, _) =>
            {
                // True tells the caller that the game was detected.
                DialogResult = true;
                Close();
            };
            sb.Children.Add(fadeOut);

            sb.Begin(this);
        }

        /// <summary>
        /// beginMs delays the start relative to the storyboard's Begin. SetTarget binds by object
        /// reference, so no element names are needed when Begin is called.
        /// </summary>
        internal static DoubleAnimation MakeOpacity(UIElement target, double from, double to, int beginMs, int durMs)
        {
            var anim = new DoubleAnimation
            {
                From = from,
                To = to,
                BeginTime = TimeSpan.FromMilliseconds(beginMs),
                Duration = TimeSpan.FromMilliseconds(durMs),
            };
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, new PropertyPath(OpacityProperty));
            return anim;
        }

        /// <summary>
        /// axis is a ScaleTransform property name such as "ScaleX". BackEase with EaseOut briefly
        /// overshoots 'to' and then settles back, which gives the pop effect.
        /// </summary>
        internal static DoubleAnimation MakeScale(ScaleTransform target, string axis, double from, double to, int beginMs, int durMs, bool withOvershoot)
        {
            var anim = new DoubleAnimation
            {
                From = from,
                To = to,
                BeginTime = TimeSpan.FromMilliseconds(beginMs),
                Duration = TimeSpan.FromMilliseconds(durMs),
            };
            if (withOvershoot)
            {
                anim.EasingFunction = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.5 };
            }
            Storyboard.SetTarget(anim, target);
            Storyboard.SetTargetProperty(anim, new PropertyPath(axis));
            return anim;
        }

        private void BtnCloseApp_Click(object sender, RoutedEventArgs e)
        {
            // False reports that the user dismissed the dialog before any game was detected.
            DialogResult = false;
            Close();
        }
    }
}
