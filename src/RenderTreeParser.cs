/*
 * Converts Blazor render-tree frames into a DomElement tree under a synthetic "root" element.
 * Static fragments are first built into frames with a new RenderTreeBuilder; live callers also
 * pass a lookup for each child component's own frames and an event dispatcher stored on every
 * element. ParseFrame walks the frames recursively using each frame's subtree length and a shared
 * index. Raw markup frames are reparsed with AngleSharp and added to the same tree.
 */
using AngleSharp.Dom;
using AngleSharp.Html.Parser;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.RenderTree;
using Microsoft.AspNetCore.Components.Rendering;

namespace SELVILOR.MuiBlazor.Extensions.Testing;

public static class RenderTreeParser
{
    public static DomElement ParseToDom(RenderFragment fragment)
    {
        if (fragment is null) throw new ArgumentNullException(nameof(fragment));
        using var builder = new RenderTreeBuilder();
        fragment(builder);
        var frames = builder.GetFrames();
        // GetFrames can return an array longer than the frames written, so only the first Count
        // entries are parsed; the DOM is built before the builder is disposed.
        return ParseToDom(new ArraySegment<RenderTreeFrame>(frames.Array, 0, frames.Count));
    }

    public static DomElement ParseToDom(
        IReadOnlyList<RenderTreeFrame> frames,
        Func<int, IReadOnlyList<RenderTreeFrame>>? componentFrames = null,
        Func<ulong, EventArgs, Task>? dispatchEventAsync = null)
    {
        var root = new DomElement("root");
        // Top-level frames become children of root in frame order.
        var index = 0;
        while (index < frames.Count)
        {
            ParseFrame(frames, frames.Count, ref index, root, componentFrames, dispatchEventAsync);
        }

        return root;
    }

    /// <summary>
    /// Parses the frame at idx into parent and moves idx past it and its subtree; end is the
    /// exclusive limit of the enclosing element or region, so a subtree length that is too long
    /// cannot read past it.
    /// </summary>
    private static void ParseFrame(
        IReadOnlyList<RenderTreeFrame> frames,
        int end,
        ref int idx,
        DomElement parent,
        Func<int, IReadOnlyList<RenderTreeFrame>>? componentFrames,
        Func<ulong, EventArgs, Task>? dispatchEventAsync)
    {
        var frame = frames[idx];
        switch (frame.FrameType)
        {
            case RenderTreeFrameType.Element:
                var element = new DomElement(frame.ElementName!)
                {
                    DispatchEventAsync = dispatchEventAsync,
                };
                // The length counts the element frame itself: an element at index 4 with two
                // attributes and one text child has length 4, so its subtree ends at 8.
                var subtreeEnd = idx + frame.ElementSubtreeLength;
                idx++;
                // Attribute frames come first in the subtree and land on this element through the
                // Attribute case.
                while (idx < subtreeEnd && idx < end)
                {
                    ParseFrame(frames, subtreeEnd, ref idx, element, componentFrames, dispatchEventAsync);
                }
                // The element is attached after its children are parsed, and sibling order follows
                // frame order.
                parent.AddChild(element);
                break;

            case RenderTreeFrameType.Text:
                parent.AddChild(new DomText(frame.TextContent ?? string.Empty));
                idx++;
                break;

            case RenderTreeFrameType.Markup:
                ParseMarkup(frame.MarkupContent ?? string.Empty, parent);
                idx++;
                break;

            case RenderTreeFrameType.Attribute:
                var name = frame.AttributeName ?? string.Empty;
                // A marker such as "__internal_stopPropagation_onclick" with value true records
                // "onclick"; a false value records nothing.
                if (name.StartsWith("__internal_stopPropagation_", StringComparison.Ordinal))
                {
                    if (frame.AttributeValue is true)
                        parent.StopPropagationEvents.Add(name["__internal_stopPropagation_".Length..]);
                }
                else if (name.StartsWith("__internal_preventDefault_", StringComparison.Ordinal))
                {
                    if (frame.AttributeValue is true)
                        parent.PreventDefaultEvents.Add(name["__internal_preventDefault_".Length..]);
                }
                else if (name.StartsWith("on", StringComparison.OrdinalIgnoreCase)
                    && (frame.AttributeEventHandlerId is not 0 || frame.AttributeValue is Delegate or EventCallback))
                {
                    // A static parse has no renderer to give a handler an id, so it is left out.
                    if (frame.AttributeEventHandlerId is not 0)
                        parent.EventHandlers[name] = frame.AttributeEventHandlerId;
                }
                else if (frame.AttributeValue is bool flag)
                {
                    // A true boolean becomes an empty-valued attribute (disabled="") and false
                    // leaves it out, as in HTML boolean attributes.
                    if (flag)
                        parent.Attributes[name] = string.Empty;
                }
                else if (frame.AttributeValue is not null)
                {
                    // This also keeps "on" attributes that carry a plain string rather than a
                    // handler.
                    parent.Attributes[name] = frame.AttributeValue.ToString() ?? string.Empty;
                }
                idx++;
                break;

            case RenderTreeFrameType.Component:
                // The component's subtree holds only its parameter frames; its rendered output is
                // fetched separately by component id.
                var componentEnd = idx + frame.ComponentSubtreeLength;
                idx++;
                // In a static parse componentFrames is null, so components contribute no output.
                if (componentFrames is not null && frame.ComponentId > 0)
                {
                    var childFrames = componentFrames(frame.ComponentId);
                    var childIndex = 0;
                    while (childIndex < childFrames.Count)
                    {
                        // Child output goes into the same parent, so a component adds no wrapper
                        // element.
                        ParseFrame(childFrames, childFrames.Count, ref childIndex, parent,
                            componentFrames, dispatchEventAsync);
                    }
                }
                // Skips the parameter frames, clamped so the index never passes the enclosing
                // limit.
                idx = Math.Min(componentEnd, end);
                break;

            case RenderTreeFrameType.Region:
                // Regions add no element: their frames are parsed straight into parent.
                var regionEnd = idx + frame.RegionSubtreeLength;
                idx++;
                while (idx < regionEnd && idx < end)
                {
                    ParseFrame(frames, regionEnd, ref idx, parent, componentFrames, dispatchEventAsync);
                }
                break;

            // Other frame types, such as reference captures, are consumed without output.
            default:
                idx++;
                break;
        }
    }

    private static void ParseMarkup(string markup, DomElement parent)
    {
        var parser = new HtmlParser();
        using var document = parser.ParseDocument(string.Empty);
        // HTML fragment parsing depends on the context element, so markup like "<tr>" under a
        // table parent parses as table content; the synthetic root maps to body.
        var context = document.CreateElement(parent.TagName == "root" ? "body" : parent.TagName);
        foreach (var node in parser.ParseFragment(markup, context))
        {
            AddMarkupNode(node, parent);
        }
    }

    private static void AddMarkupNode(INode node, DomElement parent)
    {
        if (node is IElement element)
        {
            var child = new DomElement(element.LocalName);
            foreach (var attribute in element.Attributes)
            {
                // Markup elements get attributes as strings but no event handlers or dispatcher.
                child.Attributes[attribute.Name] = attribute.Value;
            }
            foreach (var childNode in node.ChildNodes)
            {
                AddMarkupNode(childNode, child);
            }
            parent.AddChild(child);
        }
        else if (node is IText text)
        {
            // Comments and other non-element, non-text nodes are dropped.
            parent.AddChild(new DomText(text.Data));
        }
    }
}
