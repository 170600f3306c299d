/*
 * Tests how clicks and other events travel through the elements of a mounted EventsProbe, as seen
 * in the entries its handlers add to the component's Log. Clicks are expected to bubble until a
 * handler stops propagation and to submit the nearest form only from some targets. TriggerEvent is
 * expected to update bindings, focus is expected not to bubble, and an exception thrown by a
 * handler is expected to come out of Click.
 */
using Microsoft.AspNetCore.Components;
using SELVILOR.MuiBlazor.Extensions.Testing.Tests.Components;

namespace SELVILOR.MuiBlazor.Extensions.Testing.Tests;

public class EventTests
{
    /// <summary>
    /// The log is cleared first, so the returned list holds only this click's entries; it is the
    /// component's own list, so each caller compares it before the next click clears it.
    /// </summary>
    private static List<string> Click(MountedComponent<EventsProbe> mounted, string selector)
    {
        mounted.Instance.Log.Clear();
        mounted.Find(selector).Click();
        return mounted.Instance.Log;
    }

    [Fact]
    public void Click_bubbles_until_stopPropagation()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountComponent<EventsProbe>();

        // Bubbling is expected to stop at the handler that logs "stop", so no entry from further
        // out appears.
        Assert.Equal(["inner", "stop"], Click(mounted, "#inner"));
    }

    [Fact]
    public void Submit_buttons_submit_the_nearest_form()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountComponent<EventsProbe>();

        // Every click is expected to bubble to the handler that logs "outer"; "submit" is expected
        // only for the first two targets, and the last four expect no form submission.
        Assert.Equal(["outer", "submit"], Click(mounted, "#plain i"));
        Assert.Equal(["outer", "submit"], Click(mounted, "#submit"));
        Assert.Equal(["outer"], Click(mounted, "#button"));
        Assert.Equal(["outer"], Click(mounted, "#disabled"));
        Assert.Equal(["outer"], Click(mounted, "#prevented"));
        Assert.Equal(["outer"], Click(mounted, "#text"));
    }

    [Fact]
    public void TriggerEvent_updates_bindings_and_focus_does_not_bubble()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountComponent<EventsProbe>();

        mounted.Find("#bound").TriggerEvent("onchange", new ChangeEventArgs { Value = "abc" });
        Assert.Equal("abc", mounted.Instance.Value);
        Assert.Equal("abc", mounted.Find("#bound").GetAttribute("value"));

        // The onchange trigger left no entry in the log, so this expects only the focus handler's
        // own entry, with nothing from enclosing elements.
        mounted.Find("#bound").TriggerEvent("onfocus", EventArgs.Empty);
        Assert.Equal(["focus"], mounted.Instance.Log);
    }

    [Fact]
    public void A_handler_exception_comes_out_of_Click()
    {
        using var ctx = new TestContext();
        var mounted = ctx.MountComponent<EventsProbe>();

        // The handler's exception is expected to come out of Click itself, with its message
        // unchanged.
        var error = Assert.Throws<InvalidOperationException>(() => mounted.Find("#throws").Click());
        Assert.Equal("boom", error.Message);
    }
}
