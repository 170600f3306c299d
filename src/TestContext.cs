/*
 * Builds a service provider and test renderer on first use and offers the rendering entry points.
 * RenderFragment parses statically without touching the renderer; RenderComponent, MountComponent
 * and MountFragment mount through the renderer. The first renderer access turns the service
 * collection into a provider, and disposal releases the renderer before that provider.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

public class TestContext : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Registrations must be added before the first mount or service lookup, because the provider
    /// is built only once.
    /// </summary>
    public IServiceCollection Services { get; } = new ServiceCollection();
    /// <summary>
    /// Static, so the timeout is shared by every context.
    /// </summary>
    public static TimeSpan DefaultWaitTimeout { get; set; } = TimeSpan.FromSeconds(1);
    private ServiceProvider? _serviceProvider;
    private TestRenderer? _renderer;

    public RenderedFragment RenderFragment(RenderFragment fragment)
    {
        // No services or renderer are used, so components inside the fragment produce no output.
        var root = RenderTreeParser.ParseToDom(fragment);
        return new RenderedFragment(fragment, root);
    }

    public RenderedComponent<TComponent> RenderComponent<TComponent>(
        Action<RenderTreeBuilder>? paramBuilder = null)
        where TComponent : IComponent
    {
        TComponent instance = default!;
        var fragment = new RenderFragment(builder =>
        {
            builder.OpenComponent<TComponent>(0);
            paramBuilder?.Invoke(builder);
            // Sequence int.MaxValue stays above any sequence the parameter builder uses, and the
            // capture follows its attributes as Blazor requires.
            builder.AddComponentReferenceCapture(int.MaxValue, component => instance = (TComponent)component);
            builder.CloseComponent();
        });
        // Instance is read after the mount returns, so it holds what the capture set during that
        // render, or default if none ran.
        var mounted = Renderer.MountComponent<ContainerFragment>(("ChildContent", fragment));
        return new(fragment, mounted) { Instance = instance };
    }

    /// <summary>Mounts a real root component and returns its renderer-owned lifecycle handle.</summary>
    public MountedComponent<TComponent> MountComponent<TComponent>(params (string Name, object? Value)[] parameters)
        where TComponent : IComponent =>
        Renderer.MountComponent<TComponent>(parameters);

    /// <summary>
    /// Mounts a content fragment in the renderer. Prefer <see cref="RenderFragment"/> for purely
    /// static parser coverage.
    /// </summary>
    public MountedComponent<ContainerFragment> MountFragment(RenderFragment fragment) =>
        MountComponent<ContainerFragment>(("ChildContent", fragment));

    public T GetRequiredService<T>() where T : notnull
    {
        // Reading Renderer builds the provider if it does not exist yet.
        _ = Renderer;
        return _serviceProvider!.GetRequiredService<T>();
    }

    public void Dispose()
    {
        // The renderer is disposed before the provider that supplied its services; both are
        // skipped if never created.
        _renderer?.Dispose();
        _serviceProvider?.DisposeAsync().AsTask().GetAwaiter().GetResult();
        GC.SuppressFinalize(this);
    }

    public async ValueTask DisposeAsync()
    {
        if (_renderer is not null) await _renderer.DisposeAsync();
        if (_serviceProvider is not null) await _serviceProvider.DisposeAsync();
        GC.SuppressFinalize(this);
    }

    private TestRenderer Renderer
    {
        get
        {
            if (_renderer is not null) return _renderer;

            // TryAdd keeps any registration the test already made, so these defaults only fill
            // gaps.
            Services.TryAddSingleton<ILoggerFactory>(_ => LoggerFactory.Create(_ => { }));
            Services.TryAddSingleton<ITestPortalService, EmptyTestPortalService>();
            _serviceProvider = Services.BuildServiceProvider();
            _renderer = new TestRenderer(_serviceProvider, _serviceProvider.GetRequiredService<ILoggerFactory>());
            return _renderer;
        }
    }
}
