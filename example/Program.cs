/*
 * Mounts a Greeter with Name set to "world", prints its markup, clicks its only button and prints
 * the markup again, so the two lines show the text before and after the click.
 */
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using SELVILOR.MuiBlazor.Extensions.Testing;

using var ctx = new TestContext();
var mounted = ctx.MountComponent<Greeter>(("Name", "world"));
Console.WriteLine($"before: {mounted.Markup}");
mounted.Find("button").Click();
Console.WriteLine($"after:  {mounted.Markup}");

/// <summary>A button that greets once it is clicked.</summary>
public sealed class Greeter : ComponentBase
{
    [Parameter] public string? Name { get; set; }
    private bool _greeted;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        // Because the callback is created with this component as receiver, running it also
        // re-renders the Greeter, so the second print shows "Hello, world!" instead of "Greet".
        builder.AddAttribute(1, "onclick", EventCallback.Factory.Create(this, () => _greeted = true));
        builder.AddContent(2, _greeted ? $"Hello, {Name}!" : "Greet");
        builder.CloseElement();
    }
}
