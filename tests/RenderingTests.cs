/*
 * Tests rendering through TestContext: parsing a render fragment into a queryable element tree,
 * and mounting components with parameters and re-rendering them later. It also covers clicks that
 * change state, waiting for changes that come after the first render, and finding child
 * components. The remaining tests cover disposal of mounted trees, service lookup, and rendering
 * inside layouts. Each test creates its own context, and most dispose it with a using declaration.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using SELVILOR.MuiBlazor.Extensions.Testing.Tests.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing.Tests;

public class RenderingTests
{
    [Fact]
    public void RenderFragment_parses_elements_text_and_markup()
    {
        using var ctx = new TestContext();
        // On this result Find returns null when nothing matches, as the last assertion checks,
        // while a mounted component's Find throws instead.
        var rendered = ctx.RenderFragment(b =>
        {
            b.OpenElement(0, "ul");
            b.AddAttribute(1, "id", "list");
            b.AddAttribute(2, "class", "list big");
            b.OpenElement(3, "li");
            b.AddContent(4, "one");
            b.CloseElement();
            // Raw markup is expected to be parsed into real elements, so the ul has two li
            // children and "li.m" can be found.
            b.AddMarkupContent(5, "<li class=\"m\"><b>two</b></li>");
            b.CloseElement();
            b.OpenElement(6, "table");
            b.OpenElement(7, "tbody");
            // The row from this markup is expected to stay inside tbody, so the selector "tbody >
            // tr > td" matches the cell.
            b.AddMarkupContent(8, "<tr><td>cell</td></tr>");
            b.CloseElement();
            b.CloseElement();
            b.OpenElement(9, "button");
            // Event handler attributes, whether a delegate or an EventCallback, are expected to
            // leave no attribute in the markup, so the button renders as an empty
            // "<button></button>".
            b.AddAttribute(10, "onclick", (Action)(() => { }));
            b.AddAttribute(11, "onfocus", EventCallback.Factory.Create(new Counter(), () => { }));
            b.CloseElement();
        });

        var list = rendered.Find("ul.big")!;
        Assert.Equal(["list", "big"], list.ClassList);
        Assert.Equal("list", list.GetAttribute("id"));
        // TextContent joins the text of both items with no separator: "one" + "two" gives
        // "onetwo".
        Assert.Equal("onetwo", list.TextContent);
        Assert.Equal(2, rendered.FindAll("#list > li").Count());
        Assert.Equal("<b>two</b>", rendered.Find("li.m")!.InnerHtml);
        Assert.Equal("<li class=\"m\"><b>two</b></li>", rendered.Find("li.m")!.OuterHtml);
        Assert.Equal("cell", rendered.Find("tbody > tr > td")!.TextContent);
        Assert.Equal("<button></button>", rendered.Find("button")!.OuterHtml);
        Assert.Null(rendered.Find(".missing"));
    }

    [Fact]
    public void MountComponent_renders_parameters_and_rerenders_with_new_ones()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountComponent<Counter>(("Label", "a"), ("Count", 2));

        // Top-level nodes of the component's markup are expected to be joined by a single "\n".
        Assert.Equal("<p class=\"label\">a</p>\n<button id=\"inc\">2</button>", mounted.Markup);
        Assert.Single(mounted.FindAll("button"));
        Assert.Throws<InvalidOperationException>(() => mounted.Find(".missing"));

        // Only Label is passed again, and the test expects Count to keep its earlier value of 2.
        mounted.SetParametersAndRender(("Label", "b"));
        Assert.Equal("b", mounted.Find("p.label").TextContent);
        Assert.Equal("2", mounted.Find("#inc").TextContent);
    }

    [Fact]
    public void RenderComponent_passes_parameters_and_follows_clicks()
    {
        using var ctx = new TestContext();
        var rendered = ctx.RenderComponent<Counter>(b => b.AddAttribute(1, "Label", "x"));

        Assert.Equal("x", rendered.Instance.Label);
        // The click increments the counter and the component re-renders, so a new Find sees "1",
        // and the Count property agrees.
        rendered.Find("#inc")!.Click();
        Assert.Equal("1", rendered.Find("#inc")!.TextContent);
        Assert.Equal(1, rendered.Instance.Count);
    }

    [Fact]
    public void MountFragment_renders_the_components_it_holds()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountFragment(b =>
        {
            b.OpenComponent<Counter>(0);
            b.AddAttribute(1, "Label", "f");
            b.CloseComponent();
        });

        Assert.Equal("f", mounted.Find("p.label").TextContent);
    }

    [Fact]
    public async Task InvokeAsync_and_WaitForAssertion_see_later_changes()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountComponent<Delayed>();

        // The check is retried until it passes, so text that the component sets after its first
        // render can still be asserted.
        mounted.WaitForAssertion(() => Assert.Equal("done", mounted.Find("p").TextContent));
        // The text change runs through InvokeAsync, and the new markup is visible as soon as the
        // await returns.
        await mounted.InvokeAsync(() => mounted.Instance.SetText("again"));
        Assert.Equal("<p>again</p>", mounted.Markup);
        // When the check never passes within the 100 ms limit, its last assertion failure is
        // rethrown as the EqualException.
        Assert.Throws<Xunit.Sdk.EqualException>(() => mounted.WaitForAssertion(
            () => Assert.Equal("never", mounted.Find("p").TextContent), TimeSpan.FromMilliseconds(100)));
    }

    [Fact]
    public void FindComponents_gives_children_that_the_test_may_not_dispose()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountComponent<Parent>();

        // The children are expected in render order, "a" then "b", each with its own Root element.
        var children = mounted.FindComponents<Child>();
        Assert.Equal(["a", "b"], children.Select(child => child.Instance.Name));
        Assert.Equal("b", children[1].Root.TextContent);
        // FindComponent is expected to throw when no component of that type is in the tree.
        Assert.Throws<InvalidOperationException>(() => mounted.FindComponent<Counter>());
        // Found children belong to the parent's mount, so disposing one directly is expected to
        // throw.
        Assert.Throws<InvalidOperationException>(() => children[0].Dispose());
    }

    [Fact]
    public void Unmounting_disposes_the_tree()
    {
        // No using declaration here, since the test disposes the context itself to check what that
        // disposal does.
        var ctx = new TestContext();
        var mounted = ctx.MountComponent<Parent>();
        var children = mounted.FindComponents<Child>().Select(child => child.Instance).ToArray();

        // Disposing the mount is expected to dispose the component and every child, after which
        // Refresh throws ObjectDisposedException.
        mounted.Dispose();
        Assert.True(mounted.Instance.Disposed);
        Assert.All(children, child => Assert.True(child.Disposed));
        Assert.Throws<ObjectDisposedException>(mounted.Refresh);

        var remaining = ctx.MountComponent<Parent>();
        // Disposing the context is expected to dispose components that are still mounted in it.
        ctx.Dispose();
        Assert.True(remaining.Instance.Disposed);
    }

    [Fact]
    public void GetRequiredService_returns_the_registered_service()
    {
        using var ctx = new TestContext();
        var runtime = new RecordingJSRuntime();
        // A service added to ctx.Services before the lookup is the exact instance that
        // GetRequiredService returns.
        ctx.Services.AddSingleton<Microsoft.JSInterop.IJSRuntime>(runtime);

        Assert.Same(runtime, ctx.GetRequiredService<Microsoft.JSInterop.IJSRuntime>());
    }

    [Fact]
    public void RenderFragmentWithLayout_renders_the_fragment_inside_the_layout()
    {
        using var ctx = new TestContext();
        // Root.InnerHtml includes the layout's own main element, so the fragment appears wrapped
        // in it.
        var fragment = ctx.RenderFragmentWithLayout<BodyLayout>(b => b.AddMarkupContent(0, "<i>hi</i>"));

        Assert.Equal("<main class=\"layout\"><i>hi</i></main>", fragment.Root.InnerHtml);
    }

    [Fact]
    public void RenderComponentInLayout_renders_the_live_component_inside_the_layout()
    {
        using var ctx = new TestContext();
        // Instance is the Counter, not the layout, and its click handling keeps working inside the
        // layout.
        var rendered = ctx.RenderComponentInLayout<Counter, Layout>(("Label", "zz"));
        Assert.StartsWith("<main class=\"layout\"><p class=\"label\">zz</p>", rendered.Root.InnerHtml);
        Assert.Equal("zz", rendered.Instance.Label);
        rendered.Find("#inc")!.Click();
        Assert.Equal("1", rendered.Find("#inc")!.TextContent);
    }
}
