/*
 * Defines the page App places in its window, built from XAML.
 */
using PridaNor.Desktop.Components;

namespace PridaNor.Desktop;

public partial class MainPage : ContentPage
{
    public MainPage()
    {
        InitializeComponent();
    }
}
