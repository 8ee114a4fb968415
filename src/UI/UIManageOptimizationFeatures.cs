using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using static LannoLix.UI.UIManufacturingConstraints;

namespace LannoLix.UI
{
    /// <summary>
    /// Edits the current body's feature nodes: whether each takes part in the optimization, its
    /// space type, offset, fall-off and order, and for a connection the model bodies or features
    /// that become its interface regions; the Body row picks another body.
    /// </summary>
    public class UIManageOptimizationFeatures
    {
        private const string TITLE = "Optimization Features";
        // In FrFeatureProperty.SpaceType order.
        private static readonly string[] SPACE_TYPES = { "Keep In", "Keep Out", "External Interface" };

        /// <summary>
        /// The dialog's copy of one node's settings; OK writes it back.
        /// </summary>
        private class Edit
        {
            public FrFeatureNode node;
            public bool bInOptimization;
            public FrFeatureProperty.SpaceType spaceType;
            public double offsetDistance;
            public bool bAuto;
            public string profile;
            public double scale;
            public List<string> regions;
        }

        private FrApp app;
        private List<Edit> edits;
        private Edit cur;
        private bool bLoading;
        private Form form;
        private ListBox featureList;
        private CheckBox inOptimizationCheck, autoFallOffCheck;
        private ComboBox spaceTypeBox;
        private TextBox offsetBox, profileBox, scaleBox;
        private CheckedListBox regionList;

        /// <summary>
        /// featureName preselects a node (empty: the first) and regionName an entry of the
        /// interface region list; bAllFeatures lists every node of the body, false only the
        /// preselected one. regionBodies and regionFeatures (null: none) are model objects picked
        /// for the preselected connection: they become its interface regions.
        /// </summary>
        public UIManageOptimizationFeatures(FrApp app, string featureName, string regionName, SiemensNXObjectMapper objectMapper, bool bAllFeatures, NXOpen.Body[] regionBodies, NXOpen.Features.Feature[] regionFeatures)
        {
            this.app = app;
            form = Build(TITLE, t =>
            {
                BodyRow(t, app, Apply, () =>
                {
                    // Each body has its own mapper; the picked one is synchronized as Sync does for the current body.
                    Program.FrustumApp.ObjectMapper.Synchronize(app, NXOpen.Session.GetSession().Parts.Work);
                    Load(string.Empty, string.Empty, Program.FrustumApp.ObjectMapper, true, null, null);
                });
                featureList = Row(t, "Features", new ListBox() { Name = "featureList", Height = 100 });
                var upButton = new Button() { Name = "upButton", Text = "Up" };
                var downButton = new Button() { Name = "downButton", Text = "Down" };
                Row(t, "Order", new FlowLayoutPanel() { AutoSize = true }).Controls.AddRange(new Control[] { upButton, downButton });
                upButton.Click += (s, a) => Move(-1);
                downButton.Click += (s, a) => Move(1);
                inOptimizationCheck = Row(t, "In optimization", new CheckBox() { Name = "inOptimizationCheck", AutoSize = true });
                spaceTypeBox = Row(t, "Space type", new ComboBox() { Name = "spaceTypeBox", DropDownStyle = ComboBoxStyle.DropDownList });
                spaceTypeBox.Items.AddRange(SPACE_TYPES);
                offsetBox = Row(t, "Offset distance", new TextBox() { Name = "offsetBox" });
                autoFallOffCheck = Row(t, "Automatic fall-off", new CheckBox() { Name = "autoFallOffCheck", AutoSize = true });
                profileBox = Row(t, "Fall-off profile", new TextBox() { Name = "profileBox" });
                scaleBox = Row(t, "Fall-off scale", new TextBox() { Name = "scaleBox" });
                regionList = Row(t, "Interface regions", new CheckedListBox() { Name = "regionList", Height = 100, CheckOnClick = true });
                foreach (Control c in t.Controls)
                {
                    c.Width = c is Label ? c.Width : 240;
                }
            }, (s, a) =>
            {
                if (Apply())
                {
                    form.DialogResult = DialogResult.OK;
                }
            });
            featureList.SelectedIndexChanged += (s, a) => Select();
            autoFallOffCheck.CheckedChanged += (s, a) => scaleBox.Enabled = !autoFallOffCheck.Checked;

            Load(featureName, regionName, objectMapper, bAllFeatures, regionBodies, regionFeatures);
        }

        /// <summary>
        /// Copies the settings of app's current body's nodes and shows them; the arguments are the
        /// constructor's.
        /// </summary>
        private void Load(string featureName, string regionName, SiemensNXObjectMapper objectMapper, bool bAllFeatures, NXOpen.Body[] regionBodies, NXOpen.Features.Feature[] regionFeatures)
        {
            edits = app.FeatureHierarchy.nodeList.Where(n => n.feature.eType != FrFeature.FeatureType.eEMPTY && (bAllFeatures || n.name == featureName)).Select(n => new Edit()
            {
                node = n,
                bInOptimization = n.bInOptimization,
                spaceType = n.feature.geometry.spaceType,
                offsetDistance = n.feature.geometry.offsetDistance,
                bAuto = n.feature.geometry.falloff.bAuto,
                profile = n.feature.geometry.falloff.profile,
                scale = n.feature.geometry.falloff.scale,
                regions = (n.feature.geometry as FrConnectionProperty)?.connectionFeatures.Select(f => f.name).ToList()
            }).ToList();
            int first = Math.Max(0, edits.FindIndex(e => e.node.name == featureName));
            List<string> picked = (regionBodies ?? new NXOpen.Body[0]).Cast<NXOpen.NXObject>().Concat(regionFeatures ?? new NXOpen.Features.Feature[0]).Select(o => SiemensNXObjectMapper.GetFrustumFeatureId(o)).ToList();
            if (edits.Count > 0 && edits[first].regions != null)
            {
                edits[first].regions = edits[first].regions.Union(picked).ToList();
            }
            // Candidates: the body's model objects, the picked ones and the regions already set.
            List<string> candidates = objectMapper.Components.Values.Cast<NXOpen.NXObject>().Select(o => SiemensNXObjectMapper.GetFrustumFeatureId(o)).Concat(picked).Concat(edits.SelectMany(e => e.regions ?? new List<string>())).Distinct().ToList();

            cur = null;
            bLoading = true;
            featureList.Items.Clear();
            featureList.Items.AddRange(edits.Select(e => e.node.name).ToArray());
            regionList.Items.Clear();
            regionList.Items.AddRange(candidates.ToArray());
            bLoading = false;
            featureList.SelectedIndex = edits.Count > 0 ? first : -1;
            regionList.SelectedItem = regionName;
        }

        /// <summary>
        /// Checks the shown fields and writes them into the shown node's copy; false (after
        /// telling the user) when one is invalid.
        /// </summary>
        private bool Commit()
        {
            double offset, scale;
            if (cur == null)
            {
                return true;
            }
            try
            {
                offset = Number(offsetBox);
                scale = scaleBox.Enabled ? Number(scaleBox) : 0;
            }
            catch (FormatException ex)
            {
                return Refuse(TITLE, ex.Message);
            }
            if (profileBox.Text.Trim().Length == 0)
            {
                return Refuse(TITLE, "The fall-off needs a profile.");
            }
            cur.bInOptimization = inOptimizationCheck.Checked;
            cur.spaceType = (FrFeatureProperty.SpaceType)spaceTypeBox.SelectedIndex;
            cur.offsetDistance = offset;
            cur.bAuto = autoFallOffCheck.Checked;
            cur.profile = profileBox.Text.Trim();
            cur.scale = scaleBox.Enabled ? scale : cur.scale;
            if (cur.regions != null)
            {
                cur.regions = regionList.CheckedItems.Cast<string>().ToList();
            }
            return true;
        }

        /// <summary>
        /// Keeps the shown node's edits, then shows the selected node; a refused edit keeps the old
        /// selection.
        /// </summary>
        private void Select()
        {
            if (bLoading)
            {
                return;
            }
            bLoading = true;
            if (!Commit())
            {
                featureList.SelectedIndex = edits.IndexOf(cur);
            }
            else
            {
                cur = edits[featureList.SelectedIndex];
                inOptimizationCheck.Checked = cur.bInOptimization;
                spaceTypeBox.SelectedIndex = (int)cur.spaceType;
                offsetBox.Text = Text(cur.offsetDistance);
                autoFallOffCheck.Checked = cur.bAuto;
                profileBox.Text = cur.profile;
                scaleBox.Text = Text(cur.scale);
                scaleBox.Enabled = !cur.bAuto;
                regionList.Enabled = cur.regions != null;
                for (int i = 0; i < regionList.Items.Count; i++)
                {
                    regionList.SetItemChecked(i, cur.regions != null && cur.regions.Contains((string)regionList.Items[i]));
                }
            }
            bLoading = false;
        }

        /// <summary>
        /// Moves the selected node up (-1) or down (1) in the order.
        /// </summary>
        private void Move(int step)
        {
            int i = featureList.SelectedIndex, j = i + step;
            if (i < 0 || j < 0 || j >= edits.Count)
            {
                return;
            }
            Edit e = edits[i];
            edits.RemoveAt(i);
            edits.Insert(j, e);
            bLoading = true;
            featureList.Items.RemoveAt(i);
            featureList.Items.Insert(j, e.node.name);
            featureList.SelectedIndex = j;
            bLoading = false;
        }

        /// <summary>
        /// Writes every node's copy back, the connections' interface regions and the new order;
        /// false (after telling the user) when a shown field is refused.
        /// </summary>
        private bool Apply()
        {
            if (!Commit())
            {
                return false;
            }
            List<FrFeatureNode> nodes = app.FeatureHierarchy.nodeList;
            foreach (Edit e in edits)
            {
                FrFeatureProperty g = e.node.feature.geometry;
                e.node.bInOptimization = e.bInOptimization;
                g.spaceType = e.spaceType;
                g.offsetDistance = e.offsetDistance;
                g.falloff.bAuto = e.bAuto;
                g.falloff.profile = e.profile;
                g.falloff.scale = e.scale;
                var conn = g as FrConnectionProperty;
                if (conn != null)
                {
                    // A region keeps its feature (and mesh path) while it stays picked.
                    conn.connectionFeatures = e.regions.Select(id => conn.connectionFeatures.Find(f => f.name == id) ?? new FrFeature()
                    {
                        name = id,
                        uid = id,
                        eType = FrFeature.FeatureType.eMESH,
                        geometry = new FrMeshProperty() { falloff = new FrFallOff() { profile = "arc" } }
                    }).ToList();
                }
            }
            // The listed nodes take their new order within the places they held in nodeList.
            List<int> places = edits.Select(e => nodes.IndexOf(e.node)).OrderBy(i => i).ToList();
            for (int i = 0; i < places.Count; i++)
            {
                nodes[places[i]] = edits[i].node;
            }
            for (int i = 0; i < nodes.Count; i++)
            {
                nodes[i].order = i;
            }
            return true;
        }

        /// <summary>
        /// Shows the dialog modally; returns 1 for OK, 2 for Cancel.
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
    }
}
