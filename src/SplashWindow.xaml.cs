using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace EFT_FPS_PLZ;

/// <summary>
/// The app's name fading in while MainWindow is built; SplashCompleted is raised after about
/// 1.5 s, and App closes the splash once the main window shows.
/// </summary>
public partial class SplashWindow : Window
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(1500) };

    public event Action? SplashCompleted;

    public SplashWindow()
    {
        InitializeComponent();
        Loaded += (_, _) =>
        {
            var fadeIn = LaunchGameDialog.MakeOpacity(rootBorder, 0, 1, beginMs: 0, durMs: 500);
            var sb = new Storyboard();
            sb.Children.Add(fadeIn);
            sb.Begin(this);
            _timer.Start();
        };
        _timer.Tick += (_, _) =>
        {
            _timer.Stop();
            SplashCompleted?.Invoke();
        };
    }

    public void TeardownAndClose()
    {
        _timer.Stop();
        Close();
    }
}
