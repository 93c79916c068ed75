/*
 * Defines a MudBlazor theme for this layout class, overriding three colors of its light palette.
 */
using MudBlazor;
using MudBlazor.Utilities;

namespace PridaNor.Web.Components.Layout;

public partial class EmptyLayout
{
    /// <summary>
    /// The app bar background repeats the primary value, so change both together to keep them
    /// matching.
    /// </summary>
    private readonly MudTheme _theme = new()
    {
        PaletteLight = new PaletteLight()
        {
            Primary = "#1565C0",
            Secondary = "#00897B",
            AppbarBackground = "#1565C0"
        }
    };
}
