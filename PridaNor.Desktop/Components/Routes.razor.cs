/*
 * Builds the root render tree by hand rather than from markup. Authentication state cascades to a
 * router, and the router renders each matched page through an authorizing view with a default
 * layout. After each navigation, focus moves to the page heading.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Routing;

namespace PridaNor.Desktop.Components
{
    public class Routes : ComponentBase
    {
        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            // CascadingAuthenticationState must wrap the router so that AuthorizeRouteView and the
            // pages beneath it can read the current authentication state.
            builder.OpenComponent<CascadingAuthenticationState>(0);
            builder.AddAttribute(1, "ChildContent", (RenderFragment)(routerBuilder =>
            {
                routerBuilder.OpenComponent<Router>(2);
                // Routable components are found in this assembly and in the extra assembly added
                // below. Sequence numbers only need to be unique and fixed per call site, so 13
                // following 3 is valid.
                routerBuilder.AddComponentParameter(3, "AppAssembly", typeof(MauiProgram).Assembly);
                // The pages live in the Web assembly.
                routerBuilder.AddComponentParameter(13, "AdditionalAssemblies", new[] { typeof(PridaNor.Web.Components.Layout.MainLayout).Assembly });
                // A URL that matches no route renders the NotFound component from the Web project.
                routerBuilder.AddComponentParameter(4, "NotFoundPage", typeof(PridaNor.Web.Components.Pages.NotFound));
                routerBuilder.AddAttribute(5, "Found", (RenderFragment<RouteData>)(routeData => viewBuilder =>
                {
                    viewBuilder.OpenComponent<AuthorizeRouteView>(6);
                    viewBuilder.AddComponentParameter(7, "RouteData", routeData);
                    viewBuilder.AddComponentParameter(8, "DefaultLayout", typeof(PridaNor.Web.Components.Layout.MainLayout));
                    viewBuilder.CloseComponent();
                    viewBuilder.AddMarkupContent(9, "\n            ");
                    viewBuilder.OpenComponent<FocusOnNavigate>(10);
                    viewBuilder.AddComponentParameter(11, "RouteData", routeData);
                    // After navigation, focus goes to the first h1 element on the new page.
                    viewBuilder.AddComponentParameter(12, "Selector", "h1");
                    viewBuilder.CloseComponent();
                }));
                routerBuilder.CloseComponent();
            }));
            builder.CloseComponent();
        }
    }
}
