// Example host: does PowerPoint's part for the add-in, on the PowerPoint stand-in in stubs/PowerPoint.
// It opens a presentation with a blank slide, loads Connect the way PowerPoint loads a COM add-in,
// makes the calls PowerPoint makes from start to shutdown (late-bound, as PowerPoint calls through COM),
// and prints what each did.
using System;
using System.Linq;
using System.Xml.Linq;
using Bririto.Addin;
using ComInterop;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;

static class Program
{
    static int Main()
    {
        var app = new Application();
        var presentation = app.Presentations.Add();
        presentation.Slides.Add(1, PpSlideLayout.ppLayoutBlank);
        Console.WriteLine($"PowerPoint: opened {presentation.Name} with {presentation.Slides.Count} blank slide");

        dynamic addIn = new Connect();
        Array custom = new object[0];
        if (!Step("OnConnection", () => addIn.OnConnection(app, ext_ConnectMode.ext_cm_Startup, addIn, ref custom)))
        {
            // PowerPoint unloads an add-in whose OnConnection fails and makes no further calls to it.
            Console.WriteLine($"PowerPoint: the add-in {Connect.ProgIdString} failed to load and is not loaded.");
            return 0;
        }

        Step("GetCustomUI", () =>
        {
            var ribbon = XDocument.Parse((string)addIn.GetCustomUI("Microsoft.PowerPoint.Presentation"));
            var tabs = ribbon.Descendants().Where(e => e.Name.LocalName == "tab").ToList();
            Console.WriteLine($"  ribbon: {tabs.Count} tab(s), {tabs.Sum(t => t.Elements().Count(e => e.Name.LocalName == "group"))} group(s)");
        });
        var ribbonUI = new RibbonUI();
        Step("OnRibbonLoad", () => addIn.OnRibbonLoad(ribbonUI));
        Console.WriteLine($"  invalidated: {string.Join(", ", ribbonUI.Invalidated)}");
        var factory = new CTPFactory();
        Step("CTPFactoryAvailable", () => addIn.CTPFactoryAvailable(factory));
        Console.WriteLine($"  task panes: {factory.Panes.Count}");
        Step("OnStartupComplete", () => addIn.OnStartupComplete(ref custom));
        Step("OnBeginShutdown", () => addIn.OnBeginShutdown(ref custom));
        Step("OnDisconnection", () => addIn.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref custom));
        return 0;
    }

    static bool Step(string call, Action action)
    {
        Console.WriteLine($"PowerPoint -> {call}");
        try
        {
            action();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  the add-in let through {ex.GetType().Name}: {ex.Message}");
            return false;
        }
    }
}
