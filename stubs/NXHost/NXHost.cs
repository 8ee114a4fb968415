// Stand-in for the CAD session that loads the add-in: opens a stand-in part, loads the add-in's DLL and
// calls Program.Startup() as the CAD system does, lists the buttons of the add-in's menu file and runs
// the action of the chosen button. Commands: a button's number, list, save, quit.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using NXOpen;
using NXOpen.MenuBar;

/// <summary>
/// Loads the add-in assembly, calls its Program.Startup and then the registered initialize and
/// enter callbacks. It reads buttons from the add-in's startup/lannolix.men, where each ACTIONS
/// line takes the latest LABEL. Console commands then run a button's action, list the part's
/// bodies, save the part, or quit, and the exit callback follows.
/// </summary>
public static class NXHost
{
    public static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: mono NXHost.exe PART [ADDIN.dll]");
            return 2;
        }
        string addin = Path.GetFullPath(args.Length > 1 ? args[1] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LannoLix.dll"));
        Part part = Session.GetSession().Parts.OpenStandInPart(Path.GetFullPath(args[0]));
        Assembly.LoadFrom(addin).GetType("Program").GetMethod("Startup").Invoke(null, null);
        MenuBarManager menu = UI.GetUI().MenuBarManager;
        menu.InitializeApplication?.Invoke();
        menu.EnterApplication?.Invoke();

        // A button of the menu file: BUTTON name, LABEL text, ACTIONS action name.
        var buttons = new List<KeyValuePair<string, string>>();
        string label = null;
        foreach (string line in File.ReadAllLines(Path.Combine(Path.GetDirectoryName(addin), "startup", "lannolix.men")).Select(l => l.Trim()))
        {
            if (line.StartsWith("LABEL "))
                label = line.Substring(6);
            else if (line.StartsWith("ACTIONS "))
                buttons.Add(new KeyValuePair<string, string>(label, line.Substring(8)));
        }
        for (int i = 0; i < buttons.Count; i++)
            Console.WriteLine((i + 1) + ". " + buttons[i].Key);

        string command;
        while ((command = Prompt()) != null && command != "quit")
        {
            if (int.TryParse(command, out int n) && n >= 1 && n <= buttons.Count)
            {
                if (menu.Actions.TryGetValue(buttons[n - 1].Value, out var action))
                    action(new MenuButtonEvent());
                else
                    Console.WriteLine("No callback is bound to " + buttons[n - 1].Value);
            }
            else if (command == "list")
            {
                foreach (DisplayableObject o in part.Bodies.Cast<DisplayableObject>().Concat(part.FacetedBodies))
                {
                    string attributes = string.Join(", ", o.GetUserAttributes().Select(a => a.Title + " = " + (a.Type == NXObject.AttributeType.Real ? a.RealValue.ToString() : a.StringValue)));
                    Console.WriteLine(o.JournalIdentifier + " \"" + o.Name + "\" " + (o.IsBlanked ? "blank" : "shown") + " colour " + o.Color + " translucency " + o.Translucency + (attributes.Length > 0 ? " [" + attributes + "]" : ""));
                }
            }
            else if (command == "save")
            {
                part.SaveStandInPart();
                Console.WriteLine("Saved " + part.FullPath);
            }
            else if (command.Length > 0)
            {
                Console.WriteLine("Commands: 1-" + buttons.Count + ", list, save, quit");
            }
        }
        menu.ExitApplication?.Invoke();
        return 0;
    }

    static string Prompt()
    {
        Console.Write("> ");
        return Console.ReadLine()?.Trim();
    }
}
