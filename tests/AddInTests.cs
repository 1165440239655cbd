/*
 * Activates the add-in on a host application as the host would, then checks what it builds and
 * what Deactivate removes. Other test classes also use Start. It takes the application a given
 * part belongs to, or a fresh one with a new part, and returns the add-in's automation object as
 * its Api type.
 */
using Inventor;

namespace Calsavel.Tests;

/// <summary>The add-in as the host starts it: Activate on the host stand-in, then its ribbon,
/// browser pane and run pane, and what the buttons open.</summary>
public class AddInTests
{
    internal static (Application app, AddInServer addIn, AddInServer.Api api) Start(PartDocument? doc = null)
    {
        var app = doc?.Parent as Application ?? Sandbox.App();
        if (doc == null) Sandbox.NewPart(app);
        var addIn = new AddInServer();
        addIn.Activate(new ApplicationAddInSite(app), false);
        // The cast throws if Automation holds an object of another type.
        return (app, addIn, (AddInServer.Api)addIn.Automation!);
    }

    [Fact]
    public void ActivateMakesTheStepsThePaneAndTheRunWindowAndDeactivateTakesThemAway()
    {
        var app = Sandbox.App();
        var doc = Sandbox.Duct(app);
        var (_, addIn, api) = Start(doc);
        var defs = app.CommandManager.ControlDefinitions;
        var tab = app.UserInterfaceManager.Ribbons["Part"].RibbonTabs["Calsavel.Tab"];
        Assert.Equal(Enumerable.Range(1, 6).Select(i => "Calsavel.Step" + i),
            tab.RibbonPanels["Calsavel.Steps"].CommandControls.Cast<CommandControl>().Select(c => c.InternalName));
        Assert.Contains(app.UserInterfaceManager.Ribbons["Assembly"].RibbonTabs.Cast<RibbonTab>(), t => t.InternalName == "Calsavel.AsmTab");
        // The run window exists from Activate on but is not shown yet.
        Assert.False(app.UserInterfaceManager.DockableWindows["Calsavel.RunStatus"].Visible);

        Assert.EndsWith("Duct study · Internal", api.NewStudy11("Duct study", "own", "Air", null));
        Assert.Equal("CalsavelCFD", doc.BrowserPanes["Calsavel.Browser"].Name);

        // Step 1 opens the geometry dialog, which takes its picture and cancels itself.
        string png = System.IO.Path.Combine(Sandbox.Root, "step1.png");
        GeometryDialog.TestSnap = png;
        defs["Calsavel.Step1"].Execute();
        Assert.True(System.IO.File.Exists(png));

        addIn.Deactivate();
        // After Deactivate, no control definition may have a name starting with "Calsavel.", the
        // Part tab must be gone, and no dockable windows may remain.
        Assert.DoesNotContain(defs.Cast<ControlDefinition>(), d => d.InternalName.StartsWith("Calsavel."));
        Assert.DoesNotContain(app.UserInterfaceManager.Ribbons["Part"].RibbonTabs.Cast<RibbonTab>(), t => t.InternalName == "Calsavel.Tab");
        Assert.Equal(0, app.UserInterfaceManager.DockableWindows.Count);
    }
}
