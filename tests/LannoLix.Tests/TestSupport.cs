using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using LannoLix.Core.Application;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LannoLix.Tests
{
    /// <summary>
    /// Shared steps of the tests: opening a sample part and driving a modal dialog.
    /// </summary>
    public static class TestSupport
    {
        /// <summary>
        /// Opens a copy of stubs/parts/NAME in a new temporary folder as the work part.
        /// </summary>
        public static NXOpen.Part OpenPart(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "lannolix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "parts", name), path);
            return NXOpen.Session.GetSession().Parts.OpenStandInPart(path);
        }

        /// <summary>
        /// Opens stubs/parts/NAME and gives its first bodies, in the body dialog's order, the roles
        /// (1 design, 2 scenery) through that dialog's callback; by default the sample part's block
        /// is the design body.
        /// </summary>
        public static NXOpen.Part OpenDesigned(string name = "sample.part.json", params int[] roles)
        {
            NXOpen.Part part = OpenPart(name);
            Drive(() => Run("Select_Optimization_Bodies"), form =>
            {
                for (int i = 0; i < Math.Max(1, roles.Length); i++)
                    Control<ComboBox>(form, "bodyBox" + i).SelectedIndex = roles.Length > 0 ? roles[i] : 1;
                Control<Button>(form, "okButton").PerformClick();
            });
            return part;
        }

        /// <summary>
        /// The state a fresh FrAppState reads back from the part.
        /// </summary>
        public static FrApp Stored(NXOpen.Part part)
        {
            var state = new FrAppState();
            state.Sync(part);
            return state.Application;
        }

        private static bool bStarted;

        /// <summary>
        /// Runs the callback that the menu action FRUSTUM_MVP_APP_ACTION_name is bound to, after
        /// Program.Startup as the CAD session calls it; returns what it printed (the stand-in's
        /// message box prints "title: message").
        /// </summary>
        public static string Run(string name)
        {
            if (!bStarted)
            {
                Program.Startup();
                bStarted = true;
            }
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(TextWriter.Synchronized(output));
            try
            {
                NXOpen.UI.GetUI().MenuBarManager.Actions["FRUSTUM_MVP_APP_ACTION_" + name](new NXOpen.MenuBar.MenuButtonEvent());
            }
            finally
            {
                Console.SetOut(console);
            }
            return output.ToString();
        }

        /// <summary>
        /// Runs act on the UI thread of the first form that opens while show runs, the way a user
        /// works a modal dialog; show returns when the form closes.
        /// </summary>
        public static T Drive<T>(Func<T> show, Action<Form> act)
        {
            Exception error = null;
            Form form = null;
            var driver = new Thread(() =>
            {
                try
                {
                    for (int i = 0; i < 600 && form == null; i++)
                    {
                        Thread.Sleep(50);
                        if (Application.OpenForms.Count > 0)
                            form = Application.OpenForms[Application.OpenForms.Count - 1];
                    }
                    if (form == null)
                        throw new TimeoutException("no dialog opened");
                    while (!form.IsHandleCreated)
                        Thread.Sleep(20);
                    form.Invoke(new Action(() => act(form)));
                }
                catch (Exception ex)
                {
                    // A failed step closes the dialog, so show returns and the test reports it.
                    error = ex;
                    if (form != null)
                        form.BeginInvoke(new Action(form.Close));
                }
            });
            driver.IsBackground = true;
            driver.Start();
            T result = show();
            driver.Join();
            if (error != null)
                throw new Exception("driving the dialog failed", error);
            return result;
        }

        /// <summary>
        /// The named control of a form, searched through its children.
        /// </summary>
        public static T Control<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }
    }
}
