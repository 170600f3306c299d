namespace SELVILOR.MuiBlazor.Extensions.Testing;

// To render a static markup of our rendered component in place, we need to parse
// the render frames into the simple DOM nodes presented here.

/// <summary>
/// The root abstraction all nodes share to form a tree.
/// </summary>
public abstract class DomNode
{
    /// <summary>
    /// The parent element/node this node is attached to.
    /// </summary>
    public DomElement? Parent { get; internal set; }
}

/// <summary>
/// A representation of a text node in the DOM. Contains the
/// text of this specific node.
/// </summary>
public sealed class DomText : DomNode
{
    /// <summary>
    /// Gets the text contained in this node.
    /// </summary>
    public string Text { get; }

    /// <summary>
    /// Creates a new <see cref="DomText"/>. Useful for testing.
    /// </summary>
    /// <param name="text">The text of the node; <c>null</c> is stored as an empty string.</param>
    public DomText(string? text)
    {
        // A null text becomes an empty string, so Text is never null.
        Text = text ?? string.Empty;
    }
}
