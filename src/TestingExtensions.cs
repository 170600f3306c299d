using Microsoft.AspNetCore.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

/// <summary>
/// Provides extensions on <see cref="TestContext"/> to support MuiBlazor testing.
/// </summary>
public static class TestingExtensions
{
    /// <summary>
    /// Renders a component within a <see cref="LayoutComponentBase" />.
    /// </summary>
    public static RenderedFragment RenderFragmentWithLayout<TLayout>(this TestContext ctx, RenderFragment fragment)
        where TLayout : IComponent
    {
        // Thrown eagerly so a null context fails here rather than inside the render.
        if (ctx is null)
        {
            throw new ArgumentNullException(nameof(ctx));
        }
        // The fragment is captured, not evaluated, so the layout receives it as its ChildContent
        // parameter when it renders.
        RenderFragment component = builder =>
        {
            builder.OpenComponent<TLayout>(0);
            builder.AddAttribute(1, "ChildContent", fragment);
            builder.CloseComponent();
        };
        return ctx.RenderFragment(component);
    }

    /// <summary>
    /// Renders a component within a <see cref="LayoutComponentBase" />.
    /// </summary>
    public static RenderedComponent<TComponent> RenderComponentInLayout<TComponent, TLayout>(
        this TestContext ctx, 
        params (string Name, object? Value)[] parameters)
        where TComponent : IComponent
        where TLayout : IComponent
    {
        if (ctx is null)
        {
            throw new ArgumentNullException(nameof(ctx));
        }
        // Sequence numbers start at 1 after the component frame and rise by one per parameter;
        // with two parameters they are 1 and 2.
        var childFragment = new RenderFragment(builder =>
        {
            builder.OpenComponent<TComponent>(0);
            int i = 1;
            foreach (var p in parameters)
            {
                builder.AddAttribute(i++, p.Name, p.Value);
            }
            builder.CloseComponent();
        });
        // This parses the fragment directly, so no context renderer is involved and nothing from
        // the context's services reaches the component.
        var dom = RenderTreeParser.ParseToDom(childFragment);
        return new RenderedComponent<TComponent>(childFragment, dom);
    }
}
