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
        RenderFragment component = InLayout<TLayout>(fragment);
        return new RenderedFragment(component, ctx.MountFragment(component).Root);
    }

    // The fragment is captured, not evaluated, so the layout receives it when it renders: as Body
    // for a LayoutComponentBase, and as ChildContent for any other layout.
    private static RenderFragment InLayout<TLayout>(RenderFragment fragment) where TLayout : IComponent => builder =>
    {
        builder.OpenComponent<TLayout>(0);
        builder.AddAttribute(1, typeof(LayoutComponentBase).IsAssignableFrom(typeof(TLayout))
            ? nameof(LayoutComponentBase.Body) : "ChildContent", fragment);
        builder.CloseComponent();
    };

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
        TComponent instance = default!;
        // Sequence numbers start at 1 after the component frame and rise by one per parameter;
        // with two parameters they are 1 and 2, and the instance capture follows them.
        var childFragment = new RenderFragment(builder =>
        {
            builder.OpenComponent<TComponent>(0);
            int i = 1;
            foreach (var p in parameters)
            {
                builder.AddAttribute(i++, p.Name, p.Value);
            }
            builder.AddComponentReferenceCapture(i, component => instance = (TComponent)component);
            builder.CloseComponent();
        });
        // The layout is mounted in the context's renderer with the component as its content, so
        // the result follows the live tree.
        var mounted = ctx.MountFragment(InLayout<TLayout>(childFragment));
        return new RenderedComponent<TComponent>(childFragment, mounted) { Instance = instance };
    }
}
