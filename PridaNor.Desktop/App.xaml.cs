/*
 * Starts the desktop app and opens one window, titled PridaNor, that hosts MainPage.
 */
namespace PridaNor.Desktop;

public partial class App : Microsoft.Maui.Controls.Application
{
    public App()
    {
        InitializeComponent();
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        return new Window(new MainPage()) { Title = "PridaNor" };
    }
}
