/*
 * Renders MudBlazor's theme, popover, dialog and snackbar providers, then the routed page body,
 * applying a fixed light palette.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using MudBlazor;

namespace PridaNor.Desktop.Components.Layout
{
	public class EmptyLayout : LayoutComponentBase
	{
		private readonly MudTheme _theme = new()
		{
			PaletteLight = new PaletteLight
			{
				Primary = "#1565C0",
				Secondary = "#00897B",
				AppbarBackground = "#1565C0"
			}
		};

		protected override void BuildRenderTree(RenderTreeBuilder builder)
		{
			// Sequence numbers are fixed constants so Blazor's diffing can match frames between
			// renders; keep them unique and in increasing order when adding elements.
			builder.OpenComponent<MudThemeProvider>(0);
			builder.AddComponentParameter(1, "Theme", _theme);
			builder.CloseComponent();
			builder.AddMarkupContent(2, "\n");
			builder.OpenComponent<MudPopoverProvider>(3);
			builder.CloseComponent();
			builder.AddMarkupContent(4, "\n");
			builder.OpenComponent<MudDialogProvider>(5);
			builder.CloseComponent();
			builder.AddMarkupContent(6, "\n");
			builder.OpenComponent<MudSnackbarProvider>(7);
			builder.CloseComponent();
			builder.AddMarkupContent(8, "\n\n");
			// The page content follows the providers, so MudBlazor components inside it can use
			// them.
			builder.AddContent(9, Body);
		}
	}
}
