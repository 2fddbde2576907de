/*
 * Modal dialog showing localized agreement text, with the accept button enabled only while the
 * checkbox is ticked. Accepted and DialogResult report the choice. In read-only mode the checkbox
 * and accept button are hidden, and the decline button, relabeled Close, still reports false.
 */
using System.Windows;
using System.Windows.Input;

namespace EFT_FPS_PLZ;

public partial class EulaDialog : Window
{
    public bool Accepted { get; private set; }

    public EulaDialog(bool readOnly = false)
    {
        InitializeComponent();
        txtTitle.Text = LocalizationManager.GetString("EulaTitle");
        txtSubtitle.Text = LocalizationManager.GetString("EulaSubtitle");
        txtEulaContent.Text = LocalizationManager.GetString("EulaContent");
        chkAccept.Content = LocalizationManager.GetString("EulaAcceptLabel");
        btnAccept.Content = LocalizationManager.GetString("EulaAcceptBtn");
        btnDecline.Content = LocalizationManager.GetString("EulaDeclineBtn");
        if (readOnly)
        {
            chkAccept.Visibility = Visibility.Collapsed;
            btnAccept.Visibility = Visibility.Collapsed;
            btnDecline.Content = LocalizationManager.GetString("Close");
        }

        // Pressing the left button anywhere on the window lets the user drag it.
        MouseLeftButtonDown += (_, e) =>
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        };
    }

    private void ChkAccept_Changed(object sender, RoutedEventArgs e)
    {
        // IsChecked is nullable, and only an explicit true enables accepting.
        btnAccept.IsEnabled = chkAccept.IsChecked == true;
    }

    private void BtnAccept_Click(object sender, RoutedEventArgs e)
    {
        Accepted = true;
        DialogResult = true;
        Close();
    }

    private void BtnDecline_Click(object sender, RoutedEventArgs e)
    {
        Accepted = false;
        DialogResult = false;
        Close();
    }
}
