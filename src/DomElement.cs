/*
 * Holds a tree of test elements that mirrors rendered markup, with case-insensitive attributes and
 * child nodes linked to their parents. To serialize to HTML or run CSS selectors, it copies the
 * subtree into a new, empty AngleSharp document on every call. Click and event calls walk from
 * this element up through its parents, collect registered handler ids and pass each one to that
 * element's dispatch delegate. A click that nothing prevents, on a submit button or input, then
 * raises onsubmit on the nearest enclosing form.
 */
using Microsoft.AspNetCore.Components.Web;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

public sealed class DomElement : DomNode
{
    public DomElement(string tagName)
    {
        TagName = tagName ?? throw new ArgumentNullException(nameof(tagName));
    }

    public string TagName { get; }
    /// <summary>
    /// Keys ignore case, so setting "CLASS" and "class" writes the same entry.
    /// </summary>
    public Dictionary<string, string> Attributes { get; } = new(StringComparer.OrdinalIgnoreCase);
    public List<DomNode> Children { get; } = new();
    /// <summary>
    /// Splits only on single spaces and drops empty pieces, so "a  b" gives ["a", "b"]; tabs or
    /// newlines stay inside a token.
    /// </summary>
    public IReadOnlyList<string> ClassList => Attributes.TryGetValue("class", out var value)
        ? value.Split(' ', StringSplitOptions.RemoveEmptyEntries)
        : Array.Empty<string>();
    /// <summary>
    /// Recurses through descendant elements and joins their text in document order.
    /// </summary>
    public string TextContent => string.Concat(Children.Select(GetText));
    public string ClassName => GetAttribute("class") ?? string.Empty;
    public string Id => GetAttribute("id") ?? string.Empty;

    public bool HasAttribute(string name) => Attributes.ContainsKey(name);
    public string? GetAttribute(string name) => Attributes.GetValueOrDefault(name);

    public string OuterHtml
    {
        get
        {
            // The copy is never appended to the document; it serves only to produce markup that
            // includes this element's own tag.
            using var document = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(string.Empty);
            return CopyTo(document, new()).OuterHtml;
        }
    }

    public string InnerHtml
    {
        get
        {
            using var document = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(string.Empty);
            return CopyTo(document, new()).InnerHtml;
        }
    }

    public DomElement? QuerySelector(string selector) => QuerySelectorAll(selector).FirstOrDefault();

    /// <summary>
    /// Runs lazily, so no parsing happens until the result is enumerated; a null or whitespace
    /// selector yields nothing.
    /// </summary>
    public IEnumerable<DomElement> QuerySelectorAll(string selector)
    {
        if (string.IsNullOrWhiteSpace(selector))
        {
            yield break;
        }

        using var document = new AngleSharp.Html.Parser.HtmlParser().ParseDocument(string.Empty);
        var map = new Dictionary<AngleSharp.Dom.IElement, DomElement>();
        // The map links each AngleSharp copy back to its source element; matches outside the copy,
        // such as html or body, have no entry and are skipped.
        var copy = CopyTo(document, map);
        document.Body!.AppendChild(copy);

        foreach (var element in document.QuerySelectorAll(selector))
        {
            if (map.TryGetValue(element, out var value))
            {
                yield return value;
            }
        }
    }

    private AngleSharp.Dom.IElement CopyTo(AngleSharp.Dom.IDocument document, Dictionary<AngleSharp.Dom.IElement, DomElement> map)
    {
        var node = document.CreateElement(TagName);
        map.Add(node, this);
        foreach (var attribute in Attributes)
        {
            node.SetAttribute(attribute.Key, attribute.Value);
        }

        foreach (var child in Children)
        {
            // Any child that is not an element is cast to DomText, so another node kind throws
            // InvalidCastException here.
            node.AppendChild(child is DomElement element ? element.CopyTo(document, map) : document.CreateTextNode(((DomText)child).Text));
        }

        return node;
    }

    public void Click()
    {
        ClickAsync().GetAwaiter().GetResult();
    }

    public async Task ClickAsync()
    {
        // A true result means some element on the path prevents the default for onclick, which
        // skips the form submit below.
        if (await DispatchNativeEventAsync("onclick", new MouseEventArgs()))
        {
            return;
        }

        DomElement? control = this;
        // Looks for the nearest button or input, starting with this element; tag names are
        // compared case-sensitively.
        while (control is not null && control.TagName is not ("button" or "input"))
        {
            control = control.Parent;
        }
        if (control is null)
        {
            return;
        }

        // With no type attribute, a button counts as "submit" and an input as "text", so an input
        // submits only with an explicit type="submit".
        var type = control.GetAttribute("type") ?? (control.TagName == "button" ? "submit" : "text");
        if (!type.Equals("submit", StringComparison.OrdinalIgnoreCase) || control.HasAttribute("disabled"))
        {
            return;
        }

        // Only the first form ancestor gets onsubmit, with EventArgs.Empty.
        for (var form = control.Parent; form is not null; form = form.Parent)
        {
            if (form.TagName == "form")
            {
                await form.TriggerEventAsync("onsubmit", EventArgs.Empty);
                return;
            }
        }
    }

    public void TriggerEvent(string eventName, EventArgs eventArgs)
    {
        TriggerEventAsync(eventName, eventArgs).GetAwaiter().GetResult();
    }

    public async Task TriggerEventAsync(string eventName, EventArgs eventArgs)
    {
        await DispatchNativeEventAsync(eventName, eventArgs);
    }

    private async Task<bool> DispatchNativeEventAsync(string eventName, EventArgs eventArgs)
    {
        var prevented = false;
        var handlers = new List<(DomElement Element, ulong HandlerId)>();
        // The walk runs from the target outward, so handlers are stored innermost first.
        for (DomElement? current = this; current is not null; current = current.Parent)
        {
            prevented |= current.PreventDefaultEvents.Contains(eventName);
            if (current.EventHandlers.TryGetValue(eventName, out var handlerId))
            {
                handlers.Add((current, handlerId));
            }

            // The element that stops propagation still has its handler and preventDefault counted
            // before the loop ends; focus, blur, mouseenter and mouseleave never go past the
            // target.
            if (current.StopPropagationEvents.Contains(eventName) || eventName is "onfocus" or "onblur" or "onmouseenter" or "onmouseleave")
            {
                break;
            }
        }

        // Handlers run one after another once the walk is done; if a later element has no
        // delegate, the exception comes after earlier handlers have already run.
        foreach (var handler in handlers)
        {
            if (handler.Element.DispatchEventAsync is null)
            {
                throw new InvalidOperationException("This DOM element is not attached to a mounted component.");
            }

            await handler.Element.DispatchEventAsync(handler.HandlerId, eventArgs);
        }
        return prevented;
    }

    internal Func<ulong, EventArgs, Task>? DispatchEventAsync { get; set; }
    internal Dictionary<string, ulong> EventHandlers { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal HashSet<string> StopPropagationEvents { get; } = new(StringComparer.OrdinalIgnoreCase);
    internal HashSet<string> PreventDefaultEvents { get; } = new(StringComparer.OrdinalIgnoreCase);

    internal void AddChild(DomNode child)
    {
        // Setting Parent is what lets bubbling and the form lookup reach this element; adding to
        // Children directly would leave the chain broken.
        child.Parent = this;
        Children.Add(child);
    }

    private static string GetText(DomNode node) => node switch
    {
        DomText text => text.Text,
        DomElement element => element.TextContent,
        _ => string.Empty
    };
}
