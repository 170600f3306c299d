/*
 * Tests the recording JS runtime and module and the test popover service. The runtime answers
 * calls through handlers or fixed results and records each call with its arguments. The popover
 * service shows popovers as wrappers in the mounted component's overlay and notifies its
 * subscribed observers of each change. In the popover tests one service instance is registered
 * under both IPopoverService and ITestPortalService, so the components and the overlay share its
 * popovers.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.JSInterop;
using SELVILOR.MuiBlazor.Extensions.Testing.Tests.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing.Tests;

public class ServiceTests
{
    [Fact]
    public void RecordingJSRuntime_answers_and_records_calls()
    {
        using var ctx = new TestContext();
        var runtime = new RecordingJSRuntime();
        // With ThrowOnUnhandledCalls off, a module call that has no handler is still recorded but
        // does not throw; the test expects the module's "setup" call to be recorded this way.
        var module = new RecordingJSModule { ThrowOnUnhandledCalls = false };
        var released = false;
        module.OnDispose = () => { released = true; return ValueTask.CompletedTask; };
        // A handler builds its answer from the recorded call. For arguments ["ann", 3] it returns
        // "hi ann", while "import" returns the module as a fixed result.
        runtime.Handle("greet", call => ValueTask.FromResult<object?>($"hi {call.Arguments[0]}"));
        runtime.SetResult("import", module);
        ctx.Services.AddSingleton<IJSRuntime>(runtime);

        var mounted = ctx.MountComponent<JSCaller>();

        Assert.Equal("hi ann", mounted.Instance.Result);
        Assert.Equal(["greet", "import"], runtime.Invocations.Select(call => call.Identifier));
        Assert.Equal(["ann", 3], runtime.Invocations[0].Arguments);
        Assert.Equal(["./probe.js"], runtime.Invocations[1].Arguments);
        Assert.Equal("setup", Assert.Single(module.Invocations).Identifier);
        // The module is expected to be disposed once, and OnDispose has run by then.
        Assert.Equal(1, module.DisposeCount);
        Assert.True(released);
    }

    [Fact]
    public async Task RecordingJSRuntime_refuses_unhandled_and_cancelled_calls()
    {
        var runtime = new RecordingJSRuntime();

        // The default runtime is expected to throw for an identifier with no handler or result,
        // yet it still records the call, as the next assertion checks.
        await Assert.ThrowsAsync<InvalidOperationException>(() => runtime.InvokeAsync<string>("missing", []).AsTask());
        Assert.Equal("missing", Assert.Single(runtime.Invocations).Identifier);
        // An already cancelled token is expected to end the call with OperationCanceledException.
        await Assert.ThrowsAsync<OperationCanceledException>(
            () => runtime.InvokeAsync<string>("missing", new CancellationToken(true), []).AsTask());
    }

    /// <summary>
    /// Keeps each notified operation in arrival order, so the test can compare the sequence as a
    /// whole.
    /// </summary>
    private sealed class Observer : IPopoverObserver
    {
        public Guid Id { get; } = Guid.NewGuid();
        public List<PopoverHolderOperation> Operations { get; } = [];

        public Task PopoverCollectionUpdatedNotificationAsync(PopoverHolderContainer container)
        {
            Operations.Add(container.Operation);
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task TestPopoverService_shows_popovers_in_the_overlay()
    {
        using var ctx = new TestContext();
        var service = new TestPopoverService();
        var observer = new Observer();
        ctx.Services.AddSingleton<IPopoverService>(service);
        ctx.Services.AddSingleton<ITestPortalService>(service);
        service.Subscribe(observer);

        var mounted = ctx.MountComponent<PopoverProbe>();
        var popover = mounted.Instance;
        // The popover wrapper lives in the overlay, yet the mounted component's FindAll is
        // expected to reach it. It carries the popover's Id as its key, the popover's style and
        // user attributes, and no content while closed.
        var wrapper = Assert.Single(mounted.FindAll("[data-overlay-slot=popover]"));
        Assert.Same(wrapper, mounted.OverlayRoot.QuerySelector(".pop"));
        Assert.Equal(popover.Id.ToString(), wrapper.GetAttribute("data-overlay-key"));
        Assert.Equal("color: red", wrapper.GetAttribute("style"));
        Assert.Equal("u", wrapper.GetAttribute("data-user"));
        Assert.Empty(wrapper.Children);

        // Opening is expected to render the popover's content inside the overlay wrapper.
        mounted.Find("#open").Click();
        Assert.Equal("inside", mounted.Find(".pop .content").TextContent);

        // Destroying succeeds only once; afterwards both destroy and update return false for the
        // now unknown popover.
        Assert.True(await service.DestroyPopoverAsync(popover));
        Assert.False(await service.DestroyPopoverAsync(popover));
        Assert.False(await service.UpdatePopoverAsync(popover));
        // The overlay is expected to drop the wrapper only after a re-render.
        mounted.SetParametersAndRender();
        Assert.Empty(mounted.FindAll("[data-overlay-slot]"));
        // The calls that returned false are expected to send no notification, so exactly three
        // operations arrive, in order.
        Assert.Equal([PopoverHolderOperation.Create, PopoverHolderOperation.Update, PopoverHolderOperation.Destroy], observer.Operations);

        service.Unsubscribe(observer);
        // After unsubscribing, a new create is expected to leave the observer's count at three.
        await service.CreatePopoverAsync(popover);
        Assert.Equal(3, observer.Operations.Count);
    }

    [Fact]
    public async Task Removing_an_earlier_popover_keeps_the_state_of_a_later_one()
    {
        using var ctx = new TestContext();
        var service = new TestPopoverService();
        ctx.Services.AddSingleton<IPopoverService>(service);
        ctx.Services.AddSingleton<ITestPortalService>(service);
        var first = ctx.MountComponent<PopoverProbe>();
        var second = ctx.MountComponent<PopoverProbe>();

        second.Find("#open").Click();
        second.Find(".pop #inc").Click();
        // Removing the first popover is expected to leave the second popover's rendered state in
        // place, so its counter still reads "1" after the re-render.
        await service.DestroyPopoverAsync(first.Instance);
        second.SetParametersAndRender();
        Assert.Equal("1", second.Find(".pop #inc").TextContent);
    }

    [Fact]
    public void Without_a_popover_service_the_overlay_is_empty()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountComponent<Counter>();

        // The overlay root, marked data-testid=overlay-root, is expected to be rendered even
        // without a popover service, and to have no children.
        Assert.Empty(mounted.OverlayRoot.QuerySelector("[data-testid=overlay-root]")!.Children);
    }
}
