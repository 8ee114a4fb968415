using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using NXOpen;
using NXOpen.Facet;
using NXOpen.UF;
using static LannoLix.UI.UIManufacturingConstraints;

namespace LannoLix.UI
{
    /// <summary>
    /// Marks each body and faceted body of the work part as a design body, a scenery body or
    /// neither; chosen bodies whose bounding boxes touch are connected. Can instead ask for the
    /// optimization workflow to be reset.
    /// </summary>
    public class UISelectDesignSpace
    {
        private static readonly object[] roles = { "None", "Design", "Scenery" };
        private FrAppState appState;
        private Form form;
        private List<NXObject> bodies = new List<NXObject>();
        private List<ComboBox> roleBoxes = new List<ComboBox>();
        private CheckBox resetWorkflowBox;

        /// <summary>
        /// Lists the bodies of the work part with their current role in appState.
        /// </summary>
        public UISelectDesignSpace(FrAppState appState)
        {
            this.appState = appState;
            Part part = Session.GetSession().Parts.Work;
            if (SiemensNXObjectMapper.IsAssembly())
            {
                // An assembly's solid bodies are the occurrences in its components, walked as the
                // mapper walks them.
                Tag tag = Tag.Null;
                UFSession uf = UFSession.GetUFSession();
                while (true)
                {
                    uf.Obj.CycleTypedObjsInPart(Session.GetSession().Parts.Display.Tag, UFConstants.UF_solid_type, ref tag);
                    if (tag == Tag.Null)
                        break;
                    int type, subtype;
                    uf.Obj.AskTypeAndSubtype(tag, out type, out subtype);
                    if (subtype == 0)
                        bodies.Add((NXObject)NXOpen.Utilities.NXObjectManager.Get(tag));
                }
            }
            else
            {
                foreach (Body b in part.Bodies)
                    bodies.Add(b);
            }
            foreach (FacetedBody b in part.FacetedBodies)
                bodies.Add(b);
            form = Build("Select Optimization Bodies", t =>
            {
                foreach (NXObject b in bodies)
                {
                    string id = SiemensNXObjectMapper.GetFrustumFeatureId(Canonical(b));
                    var role = Row(t, id + (b is FacetedBody ? " (faceted)" : string.Empty), new ComboBox { Name = "bodyBox" + roleBoxes.Count, DropDownStyle = ComboBoxStyle.DropDownList });
                    role.Items.AddRange(roles);
                    role.SelectedIndex = appState.Application.ContainsKey(id) ? (appState.Application.bodies[id].bSceneryBody ? 2 : 1) : 0;
                    roleBoxes.Add(role);
                }
                resetWorkflowBox = Row(t, "Reset workflow", new CheckBox { Name = "resetWorkflowBox" });
            }, Ok);
        }

        /// <summary>
        /// Shows the dialog modally; returns 1 for OK and 2 for Cancel.
        /// </summary>
        public int Show()
        {
            return (int)form.ShowDialog();
        }

        /// <summary>
        /// Releases the form.
        /// </summary>
        public void Dispose()
        {
            form.Dispose();
        }

        private static NXObject Canonical(NXObject b)
        {
            return b is Body ? (NXObject)SiemensNXObjectMapper.GetCanonicalBody((Body)b) : SiemensNXObjectMapper.GetCanonicalFacetBody((FacetedBody)b);
        }

        private void Ok(object sender, EventArgs e)
        {
            FrApp app = appState.Application;
            form.DialogResult = DialogResult.OK;
            if (resetWorkflowBox.Checked)
            {
                appState.ResetWorkflow = true;
                return;
            }
            List<int> chosen = Enumerable.Range(0, bodies.Count).Where(i => roleBoxes[i].SelectedIndex > 0).ToList();
            List<string> names = chosen.Select(i => SiemensNXObjectMapper.SetFrustumFeatureId(Canonical(bodies[i]))).ToList();
            foreach (FrDesignSpace ds in app.Bodies)
            {
                if (!names.Contains(ds.designSpaceName))
                    app.RemoveDesignSpace(ds.designSpaceName);
            }
            List<double[]> boxes = new List<double[]>();
            for (int k = 0; k < chosen.Count; k++)
            {
                NXObject b = bodies[chosen[k]];
                app.DesignSpace = new FrDesignSpace { designSpaceName = names[k], isFacetedBody = b is FacetedBody, isComponent = b.IsOccurrence };
                app.DesignSpace.bSceneryBody = roleBoxes[chosen[k]].SelectedIndex == 2;
                // In an assembly each body needs its own mapper; the setter keeps an existing one.
                appState.ObjectMapper = new SiemensNXObjectMapper();
                boxes.Add(new double[6]);
                UFSession.GetUFSession().Modl.AskBoundingBox(b.Tag, boxes[k]);
            }
            // Boxes touch or overlap when their ranges meet on all three axes.
            app.connectionList = new List<string>();
            for (int a = 0; a < chosen.Count; a++)
            {
                for (int c = a + 1; c < chosen.Count; c++)
                {
                    if (Enumerable.Range(0, 3).All(d => boxes[a][d] <= boxes[c][d + 3] + 1e-6 && boxes[c][d] <= boxes[a][d + 3] + 1e-6))
                        app.connectionList.Add(names[a] + ":" + names[c]);
                }
            }
        }
    }
}
