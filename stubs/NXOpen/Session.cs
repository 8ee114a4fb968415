// Stand-in for the CAD system's API: the session and UI singletons, message box on the console,
// licences (always refused), deletion, display changes, STL export and the menu registry.
using System;
using System.Collections.Generic;
using System.Linq;

namespace NXOpen
{
    public class Session
    {
        public struct UndoMarkId { }
        public enum MarkVisibility { Invisible, Visible }
        public enum LibraryUnloadOption { AtTermination }
        public class LicenseReservationToken { }

        static Session session;

        public static Session GetSession() => session ?? (session = new Session());

        public PartCollection Parts { get; } = new PartCollection();
        public OptionsManager OptionsManager { get; } = new OptionsManager();
        public UserDefinedObjects.UserDefinedClassManager UserDefinedClassManager { get; } = new UserDefinedObjects.UserDefinedClassManager();
        public UpdateManager UpdateManager { get; } = new UpdateManager();
        public DisplayManager DisplayManager { get; } = new DisplayManager();
        public DexManager DexManager { get; } = new DexManager();
        public LicenseManager LicenseManager { get; } = new LicenseManager();
        public LogFile LogFile { get; } = new LogFile();

        /// <summary>
        /// The stand-in keeps no undo history.
        /// </summary>
        public UndoMarkId SetUndoMark(MarkVisibility visibility, string name) => new UndoMarkId();

        public void SetUndoMarkName(UndoMarkId mark, string name) { }
        public void DeleteUndoMark(UndoMarkId mark, string name) { }

        /// <summary>
        /// Exports here leave no faceted faces or edges behind, so there is nothing to release.
        /// </summary>
        public void CleanUpFacetedFacesAndEdges() { }
    }

    public class UI
    {
        static UI ui;
        public static UI GetUI() => ui ?? (ui = new UI());
        public NXMessageBox NXMessageBox { get; } = new NXMessageBox();
        public MenuBar.MenuBarManager MenuBarManager { get; } = new MenuBar.MenuBarManager();
    }

    /// <summary>
    /// Prints "title: message"; a question reads a line from stdin: 1 for y or yes, else 2.
    /// </summary>
    public class NXMessageBox
    {
        public enum DialogType { Error, Information, Question, Warning }

        public int Show(string title, DialogType type, string message)
        {
            Console.WriteLine(title + ": " + message);
            if (type != DialogType.Question)
                return 1;
            var answer = Console.ReadLine()?.Trim().ToLowerInvariant();
            return answer == "y" || answer == "yes" ? 1 : 2;
        }
    }

    public class LicenseManager
    {
        public Session.LicenseReservationToken Reserve(string featureName, string applicationName) =>
            throw new NXException("No licence for " + featureName + " is available");

        public void ReleaseAll(string applicationName) { }
    }

    public class LogFile
    {
        public void WriteLine(string message) { Console.Error.WriteLine(message); }
    }

    public class OptionsManager
    {
        static readonly Dictionary<string, string> options = new Dictionary<string, string> { ["NX_MaterialPartAttributeTitleAlias"] = "Material" };

        public string GetUtf8stringValue(string name) => options[name];
    }

    /// <summary>
    /// Deletes the queued objects from the work part on update.
    /// </summary>
    public class UpdateManager
    {
        readonly List<TaggedObject> deleteList = new List<TaggedObject>();

        public void AddToDeleteList(TaggedObject o) { deleteList.Add(o); }
        public void AddToDeleteList(TaggedObject[] objects) { deleteList.AddRange(objects); }

        /// <summary>
        /// The stand-in's updates record no errors.
        /// </summary>
        public void ClearErrorList() { }

        public int DoUpdate(Session.UndoMarkId mark)
        {
            foreach (var o in deleteList.Where(x => x != null))
                Session.GetSession().Parts.Work.Delete(o);
            deleteList.Clear();
            return 0;
        }
    }

    public class DisplayManager
    {
        public enum LayerSetting { WorkLayer }

        public DisplayModification NewDisplayModification() => new DisplayModification();

        public void BlankObjects(DisplayableObject[] objects)
        {
            foreach (var o in objects)
                o.IsBlanked = true;
        }

        public void ShowObjects(DisplayableObject[] objects, LayerSetting layerSetting)
        {
            foreach (var o in objects.Where(x => x != null))
                o.IsBlanked = false;
        }
    }

    /// <summary>
    /// Sets the colour and translucency given on the objects it is applied to.
    /// </summary>
    public class DisplayModification
    {
        int? color, translucency;
        public bool ApplyToAllFaces { get; set; }
        public bool ApplyToOwningParts { get; set; }
        public int NewColor { set { color = value; } }
        public int NewTranslucency { set { translucency = value; } }

        public void Apply(DisplayableObject[] objects)
        {
            foreach (var o in objects.Where(x => x != null))
            {
                o.Color = color ?? o.Color;
                o.Translucency = translucency ?? o.Translucency;
            }
        }

        public void Dispose() { }
    }

    public class DexManager
    {
        public STLCreator CreateStlCreator() => new STLCreator();
    }

    public class SelectNXObjectList
    {
        internal readonly List<NXObject> items = new List<NXObject>();
        public void Add(NXObject o) { items.Add(o); }
    }

    /// <summary>
    /// Writes the selected objects' triangles, at a fixed triangle tolerance of 0.08, to a binary STL file.
    /// </summary>
    public class STLCreator : Builder
    {
        public bool AutoNormalGen { get; set; }
        public double AdjacencyTol { get; set; }
        public string OutputFile { get; set; }
        public SelectNXObjectList ExportSelectionBlock { get; } = new SelectNXObjectList();

        public NXObject Commit()
        {
            Stl.Write(OutputFile, "STL export", ExportSelectionBlock.items.SelectMany(o => o.Mesh(0.08)).ToList());
            return null;
        }
    }
}

namespace NXOpen.MenuBar
{
    public class MenuButtonEvent { }

    /// <summary>
    /// Keeps the registered application and the menu actions by name, so a host can list and run them.
    /// </summary>
    public class MenuBarManager
    {
        public enum CallbackStatus { Continue }
        public delegate int InitializeMenuApplication();
        public delegate int EnterMenuApplication();
        public delegate int ExitMenuApplication();
        public delegate CallbackStatus ActionCallback(MenuButtonEvent buttonEvent);

        public InitializeMenuApplication InitializeApplication { get; private set; }
        public EnterMenuApplication EnterApplication { get; private set; }
        public ExitMenuApplication ExitApplication { get; private set; }
        public Dictionary<string, ActionCallback> Actions { get; } = new Dictionary<string, ActionCallback>();

        public void RegisterApplication(string name, InitializeMenuApplication initialize, EnterMenuApplication enter, ExitMenuApplication exit, bool supportsUndo, bool supportsOpenPart, bool supportsNewPart)
        {
            InitializeApplication = initialize;
            EnterApplication = enter;
            ExitApplication = exit;
        }

        public void AddMenuAction(string actionName, ActionCallback callback) { Actions[actionName] = callback; }
    }
}
