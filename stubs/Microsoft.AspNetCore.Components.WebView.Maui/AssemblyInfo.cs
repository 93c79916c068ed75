// Stands in for the XmlnsDefinition of Microsoft.AspNetCore.Components.WebView.Maui, which puts
// BlazorWebView and RootComponent into the default MAUI xmlns.
[assembly: Microsoft.Maui.Controls.XmlnsDefinition("http://schemas.microsoft.com/dotnet/2021/maui", "Microsoft.AspNetCore.Components.WebView.Maui")]
