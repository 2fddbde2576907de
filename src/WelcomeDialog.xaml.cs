/*
 * Welcome dialog that fills its text blocks and button with localized strings and can be dragged
 * by the left mouse button. It returns true as its dialog result when the user presses the confirm
 * button. ApplyLocalization runs right after InitializeComponent, because the named controls only
 * exist once the markup has loaded.
 */
using System.Windows;
using System.Windows.Input;

namespace EFT_FPS_PLZ;

public partial class WelcomeDialog : Window
{
    public WelcomeDialog()
    {
        InitializeComponent();
        ApplyLocalization();

        // DragMove may only be called while the left button is down, which this check ensures
        // before moving the window.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.ChangedButton == MouseButton.Left)
                DragMove();
        };
    }

    /// <summary>
    /// Prefix glyphs are added in code: a check mark for top-level features and a bullet for the
    /// sub-items of feature 1, so the resource strings hold only the wording.
    /// </summary>
    private void ApplyLocalization()
    {
        txtWelcomeTitle.Text             = LocalizationManager.GetString("WelcomeTitle");
        txtWelcomeIntro.Text             = LocalizationManager.GetString("WelcomeIntro");
        txtWelcomeWhatItDoes.Text        = LocalizationManager.GetString("WelcomeWhatItDoes");
        txtWelcomeFeature1Headline.Text  = "✓ " + LocalizationManager.GetString("WelcomeFeature1Headline");
        txtWelcomeFeature1SubCpu.Text    = "• " + LocalizationManager.GetString("WelcomeFeature1SubCpu");
        txtWelcomeFeature1SubGpu.Text    = "• " + LocalizationManager.GetString("WelcomeFeature1SubGpu");
        txtWelcomeFeature1SubDefender.Text = "• " + LocalizationManager.GetString("WelcomeFeature1SubDefender");
        txtWelcomeFeature1SubColor.Text  = "• " + LocalizationManager.GetString("WelcomeFeature1SubColor");
        txtWelcomeFeature1SubLeq.Text    = "• " + LocalizationManager.GetString("WelcomeFeature1SubLeq");
        txtWelcomeFeature2.Text          = "✓ " + LocalizationManager.GetString("WelcomeFeature2");
        txtWelcomeFeature3.Text          = "✓ " + LocalizationManager.GetString("WelcomeFeature3");
        txtWelcomeFeature4.Text          = "✓ " + LocalizationManager.GetString("WelcomeFeature4");
        txtWelcomeFeature5.Text          = "✓ " + LocalizationManager.GetString("WelcomeFeature5");
        txtWelcomeFeature6.Text          = "✓ " + LocalizationManager.GetString("WelcomeFeature6");
        txtWelcomeAffinityTip.Text       = LocalizationManager.GetString("WelcomeAffinityTip");
        txtWelcomeFooter.Text            = LocalizationManager.GetString("WelcomeFooter");
        btnWelcomeGotIt.Content          = LocalizationManager.GetString("WelcomeBtn");
    }

    private void BtnGotIt_Click(object sender, RoutedEventArgs e)
    {
        // The caller's ShowDialog then returns true; closing the window any other way makes it
        // return false.
        DialogResult = true;
        Close();
    }
}
