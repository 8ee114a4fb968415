/*
 * Keeps the dialog's own copies of every feature node's load data (Edit) and a list of load case
 * names, and changes them in place while the user moves between features and load cases; nothing
 * reaches app until Apply. Load fills the copies from the current body. Select runs Commit on the
 * shown fields before showing a new selection, and restores the old selection if Commit refuses.
 * Changed records user edits and enables only the boxes that the chosen load type, constraint and
 * criteria use. bLoading makes the handlers ignore the control events the code raises itself, and
 * origin lets Apply carry renames over into the global list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using LannoLix.Core.Data.Features;
using Newtonsoft.Json;
using static LannoLix.UI.UIManufacturingConstraints;

namespace LannoLix.UI
{
    /// <summary>
    /// Edits the current body's load cases (add, rename, remove) and, for a chosen feature and
    /// load case, the load, the feature's constraint and its displacement criteria; the Body row
    /// picks another body.
    /// </summary>
    public class UIManageLoadCases
    {
        private const string TITLE = "Load Cases";
        /// <summary>
        /// These strings are stored as force.type, and Changed compares them by text.
        /// </summary>
        private static readonly string[] LOAD_TYPES = { "Force", "Torque", "Bearing Load", "Enforced Displacement", "Pressure" };
        // In FrConstraint.ConstraintType order.
        private static readonly string[] CONSTRAINTS = { "None", "Fixed", "Pin", "Linear Slider", "Planar Slider" };

        /// <summary>
        /// The dialog's copy of one feature's load data; OK writes it back.
        /// </summary>
        private class Edit
        {
            public FrFeatureNode node;
            public FrConstraint.ConstraintType eConstraintType;
            public FrConstraint constraint;
            public bool bEnableDisplacementCriteria;
            public bool bEnableDisplacementVector;
            public double displacementCriteria;
            public FrVector displacementVector;
            /// <summary>
            /// Keyed by load case name; it holds an entry for every name in names, so renames,
            /// additions and removals are applied to every Edit.
            /// </summary>
            public Dictionary<string, FrLoadCase> loadCases = new Dictionary<string, FrLoadCase>();
        }

        private FrApp app;
        /// <summary>
        /// The dialog's load case order; it stays parallel to loadCaseList's items and to origin.
        /// </summary>
        private List<string> names;
        // The name each load case had when the dialog opened; null for an added one.
        private List<string> origin;
        /// <summary>
        /// One per node of the body, connections and the empty placeholder included; loadable is
        /// the subset shown in featureBox, in the same index order.
        /// </summary>
        private List<Edit> edits;
        private List<Edit> loadable;
        /// <summary>
        /// The feature shown; null before the first selection or when no feature can take loads.
        /// </summary>
        private Edit cur;
        /// <summary>
        /// The entry of cur.loadCases that is shown; null when no load case is selected.
        /// </summary>
        private FrLoadCase curCase;
        /// <summary>
        /// Set while the code itself changes controls, so Select ignores the resulting events and
        /// Changed records no edit.
        /// </summary>
        private bool bLoading;
        /// <summary>
        /// Set by any user change; when it is false, Commit accepts without validating.
        /// </summary>
        private bool bEdited;
        private Form form;
        private ComboBox featureBox, loadTypeBox, constraintBox;
        private ListBox loadCaseList;
        private TextBox loadCaseNameBox, magnitudeBox, directionBox, maxAngleBox, pinAxisBox, pinPointBox, linearSlideBox, planarSlideBox, displacementBox, displacementVectorBox;
        private CheckBox axialSlideCheck, displacementCheck, displacementVectorCheck;

        /// <summary>
        /// featureName and loadCaseName preselect a feature node and a load case of app's current
        /// body (empty: the first).
        /// </summary>
        public UIManageLoadCases(FrApp app, SiemensNXObjectMapper objectMapper, string featureName, string loadCaseName)
        {
            this.app = app;
            form = Build(TITLE, t =>
            {
                // The body row gets Apply and a reload that shows the newly picked body with no
                // preselection.
                BodyRow(t, app, Apply, () => Load(string.Empty, string.Empty));
                featureBox = Row(t, "Feature", new ComboBox() { Name = "featureBox", DropDownStyle = ComboBoxStyle.DropDownList });
                loadCaseList = Row(t, "Load cases", new ListBox() { Name = "loadCaseList", Height = 80 });
                var addButton = new Button() { Name = "addButton", Text = "Add" };
                var removeButton = new Button() { Name = "removeButton", Text = "Remove" };
                Row(t, "", new FlowLayoutPanel() { AutoSize = true }).Controls.AddRange(new Control[] { addButton, removeButton });
                addButton.Click += (s, a) => Add();
                removeButton.Click += (s, a) => Remove();
                loadCaseNameBox = Row(t, "Load case name", new TextBox() { Name = "loadCaseNameBox" });
                loadTypeBox = Row(t, "Load type", new ComboBox() { Name = "loadTypeBox", DropDownStyle = ComboBoxStyle.DropDownList });
                loadTypeBox.Items.AddRange(LOAD_TYPES);
                magnitudeBox = Row(t, "Magnitude", new TextBox() { Name = "magnitudeBox" });
                directionBox = Row(t, "Direction (x, y, z)", new TextBox() { Name = "directionBox" });
                maxAngleBox = Row(t, "Max angle (deg)", new TextBox() { Name = "maxAngleBox" });
                constraintBox = Row(t, "Constraint", new ComboBox() { Name = "constraintBox", DropDownStyle = ComboBoxStyle.DropDownList });
                constraintBox.Items.AddRange(CONSTRAINTS);
                pinAxisBox = Row(t, "Pin axis (x, y, z)", new TextBox() { Name = "pinAxisBox" });
                pinPointBox = Row(t, "Pin point (x, y, z)", new TextBox() { Name = "pinPointBox" });
                axialSlideCheck = Row(t, "Axial slide", new CheckBox() { Name = "axialSlideCheck", AutoSize = true });
                linearSlideBox = Row(t, "Slide direction (x, y, z)", new TextBox() { Name = "linearSlideBox" });
                planarSlideBox = Row(t, "Slide plane normal (x, y, z)", new TextBox() { Name = "planarSlideBox" });
                displacementCheck = Row(t, "Displacement criteria", new CheckBox() { Name = "displacementCheck", AutoSize = true });
                displacementVectorCheck = Row(t, "Criteria as vector", new CheckBox() { Name = "displacementVectorCheck", AutoSize = true });
                displacementBox = Row(t, "Max displacement", new TextBox() { Name = "displacementBox" });
                displacementVectorBox = Row(t, "Max displacement (x, y, z)", new TextBox() { Name = "displacementVectorBox" });
                // Labels keep their size; every other control in the table, the button panel
                // included, is set to 240 wide.
                foreach (Control c in t.Controls)
                {
                    c.Width = c is Label ? c.Width : 240;
                }
            }, (s, a) =>
            {
                // The dialog closes only when Apply succeeds; a refused field keeps it open.
                if (Apply())
                {
                    form.DialogResult = DialogResult.OK;
                }
            });

            foreach (TextBox b in new[] { loadCaseNameBox, magnitudeBox, directionBox, maxAngleBox, pinAxisBox, pinPointBox, linearSlideBox, planarSlideBox, displacementBox, displacementVectorBox })
            {
                // Every field edit goes through Changed, which records the edit and refreshes
                // which boxes are enabled.
                b.TextChanged += Changed;
            }
            foreach (CheckBox c in new[] { axialSlideCheck, displacementCheck, displacementVectorCheck })
            {
                c.CheckedChanged += Changed;
            }
            loadTypeBox.SelectedIndexChanged += Changed;
            constraintBox.SelectedIndexChanged += Changed;
            // Both selection controls go through Select, so the previously shown feature and load
            // case are committed first.
            featureBox.SelectedIndexChanged += (s, a) => Select();
            loadCaseList.SelectedIndexChanged += (s, a) => Select();

            // Runs after the handlers are attached; Load suppresses their events and then calls
            // Select itself.
            Load(featureName, loadCaseName);
        }

        /// <summary>
        /// Copies the load data of app's current body and shows it; featureName and loadCaseName
        /// preselect a feature node and a load case (empty: the first).
        /// </summary>
        private void Load(string featureName, string loadCaseName)
        {
            // Copied, so renames and removals do not touch the body's list until Apply.
            names = new List<string>(app.LoadCases);
            // Starts equal to names; each position remembers the name its load case had on
            // opening.
            origin = new List<string>(names);
            edits = new List<Edit>();
            foreach (FrFeatureNode node in app.FeatureHierarchy.nodeList)
            {
                FrFeature f = node.feature;
                // The constraint and displacement vector are deep copies, so Cancel discards the
                // dialog's changes.
                var e = new Edit() { node = node, eConstraintType = f.eConstraintType, constraint = Copy(f.constraint), bEnableDisplacementCriteria = f.bEnableDisplacementCriteria, bEnableDisplacementVector = f.bEnableDisplacementVector, displacementCriteria = f.displacementCriteria, displacementVector = Copy(f.displacementVector) };
                foreach (string n in names)
                {
                    // A feature without this load case gets a blank one, so lookups by name never
                    // miss.
                    e.loadCases[n] = f.loadCases.ContainsKey(n) ? Copy(f.loadCases[n]) : new FrLoadCase() { name = n };
                }
                edits.Add(e);
            }
            // Connections and the empty placeholder carry no loads.
            loadable = edits.Where(e => e.node.feature.eType != FrFeature.FeatureType.eCONNECTION && e.node.feature.eType != FrFeature.FeatureType.eEMPTY).ToList();

            // Cleared so that the explicit Select below has nothing from a previous body to
            // commit.
            cur = null;
            curCase = null;
            // The list refills and index changes below raise events that must not reach Select
            // with half-built state.
            bLoading = true;
            featureBox.Items.Clear();
            featureBox.Items.AddRange(loadable.Select(e => e.node.name).ToArray());
            loadCaseList.Items.Clear();
            loadCaseList.Items.AddRange(names.ToArray());
            // IndexOf gives -1 for an empty or unknown name, and Math.Max turns that into the
            // first entry, e.g. "" gives -1, then 0; -1 is kept only when the list is empty.
            featureBox.SelectedIndex = loadable.Count > 0 ? Math.Max(0, featureBox.Items.IndexOf(featureName)) : -1;
            loadCaseList.SelectedIndex = names.Count > 0 ? Math.Max(0, names.IndexOf(loadCaseName)) : -1;
            // The copies start unedited, so the first switch needs no validation.
            bEdited = false;
            bLoading = false;
            // With cur null, Commit returns true at once and the preselected feature and case are
            // shown.
            Select();
        }

        private static T Copy<T>(T o)
        {
            // A JSON round trip gives an independent object graph; a null input comes back as
            // null.
            return JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(o));
        }

        private void Changed(object sender, EventArgs a)
        {
            // Events raised while loading do not count as edits; once set, the flag stays until
            // Commit or Remove clears it.
            bEdited |= !bLoading;
            bool bCase = curCase != null;
            // A Fixed constraint takes no load: with the load type box disabled, Commit leaves the
            // stored force alone.
            bool bLoad = bCase && constraintBox.SelectedIndex != (int)FrConstraint.ConstraintType.Fixed;
            string type = loadTypeBox.SelectedItem as string;
            loadCaseNameBox.Enabled = bCase;
            loadTypeBox.Enabled = magnitudeBox.Enabled = bLoad;
            // Pressure has no direction, and only a bearing load uses the maximum angle.
            directionBox.Enabled = bLoad && type != "Pressure";
            maxAngleBox.Enabled = bLoad && type == "Bearing Load";
            // The constraint boxes follow the constraint index alone, whether or not a load case
            // is selected.
            pinAxisBox.Enabled = pinPointBox.Enabled = axialSlideCheck.Enabled = constraintBox.SelectedIndex == (int)FrConstraint.ConstraintType.Pin;
            linearSlideBox.Enabled = constraintBox.SelectedIndex == (int)FrConstraint.ConstraintType.LinearSlider;
            planarSlideBox.Enabled = constraintBox.SelectedIndex == (int)FrConstraint.ConstraintType.PlanarSlider;
            // The scalar and vector displacement boxes are mutually exclusive, and both need the
            // criteria ticked.
            displacementVectorCheck.Enabled = displacementCheck.Checked;
            displacementBox.Enabled = displacementCheck.Checked && !displacementVectorCheck.Checked;
            displacementVectorBox.Enabled = displacementCheck.Checked && displacementVectorCheck.Checked;
        }

        /// <summary>
        /// Keeps the edits of the shown feature and load case, then shows the newly selected ones;
        /// a refused edit keeps the old selection.
        /// </summary>
        private void Select()
        {
            if (bLoading)
            {
                // This also swallows the events raised by Select's own index changes below.
                return;
            }
            bLoading = true;
            // Writes the previously shown feature and load case before cur changes.
            if (!Commit())
            {
                // Puts the old selection back; since bLoading is set, these changes do not call
                // Select again.
                featureBox.SelectedIndex = loadable.IndexOf(cur);
                loadCaseList.SelectedIndex = curCase == null ? -1 : names.IndexOf(curCase.name);
            }
            else if (featureBox.SelectedIndex >= 0)
            {
                cur = loadable[featureBox.SelectedIndex];
                // Looked up by name through names, which stays in the list box's order.
                curCase = loadCaseList.SelectedIndex >= 0 ? cur.loadCases[names[loadCaseList.SelectedIndex]] : null;
                // With no load case, a blank FrForce fills the force boxes with its defaults.
                FrForce force = curCase?.force ?? new FrForce();
                loadCaseNameBox.Text = curCase?.name ?? "";
                loadTypeBox.SelectedItem = force.type;
                magnitudeBox.Text = Text(force.magnitude);
                directionBox.Text = Text(force.unitVector);
                // Stored in radians and shown in degrees, e.g. π/4 shows as 45; Commit converts it
                // back.
                maxAngleBox.Text = Text(force.maxAngle * 180 / Math.PI);
                // The combo index is the enum value, which relies on CONSTRAINTS being in enum
                // order.
                constraintBox.SelectedIndex = (int)cur.eConstraintType;
                pinAxisBox.Text = Text(cur.constraint.pinnedAxis);
                pinPointBox.Text = Text(cur.constraint.pinnedPointThrough);
                axialSlideCheck.Checked = cur.constraint.pinnedAxialSlide;
                linearSlideBox.Text = Text(cur.constraint.linearSlide);
                planarSlideBox.Text = Text(cur.constraint.planarSlide);
                displacementCheck.Checked = cur.bEnableDisplacementCriteria;
                displacementVectorCheck.Checked = cur.bEnableDisplacementVector;
                displacementBox.Text = Text(cur.displacementCriteria);
                displacementVectorBox.Text = Text(cur.displacementVector);
            }
            // Runs while bLoading is still set, so refreshing the enabled states records no edit.
            Changed(null, null);
            bLoading = false;
        }

        /// <summary>
        /// Checks the shown fields and writes them into the dialog's copies; false (after telling
        /// the user) when one is empty or invalid.
        /// </summary>
        private bool Commit()
        {
            // With nothing edited or nothing shown, moving away from the fields can never be
            // refused.
            if (!bEdited || cur == null)
            {
                return true;
            }
            string name = loadCaseNameBox.Text.Trim();
            double magnitude, angle, disp;
            FrVector dir, axis, point, linear, planar, dispVector;
            // The name checks apply only when a load case is shown.
            if (curCase != null && name.Length == 0)
            {
                return Refuse(TITLE, "A load case needs a name.");
            }
            // Keeping the same name passes; taking another existing name is refused.
            if (curCase != null && name != curCase.name && names.Contains(name))
            {
                return Refuse(TITLE, "Load case '" + name + "' already exists.");
            }
            // A disabled box gives no value.
            Func<TextBox, double> number = b => b.Enabled ? Number(b) : 0;
            // A null vector means that the stored vector is kept, through the ?? writes below.
            Func<TextBox, bool, FrVector> vector = (b, bUnit) => b.Enabled ? Vector(b, bUnit) : null;
            try
            {
                magnitude = number(magnitudeBox);
                angle = number(maxAngleBox);
                disp = number(displacementBox);
                // An empty direction is none: the force has no direction.
                dir = directionBox.Text.Trim().Length == 0 ? null : vector(directionBox, true);
                axis = vector(pinAxisBox, true);
                point = vector(pinPointBox, false);
                linear = vector(linearSlideBox, true);
                planar = vector(planarSlideBox, true);
                dispVector = vector(displacementVectorBox, false);
            }
            catch (FormatException ex)
            {
                // Everything is parsed before anything is written, so a refusal leaves the copies
                // as they were.
                return Refuse(TITLE, ex.Message);
            }
            if (curCase != null && name != curCase.name)
            {
                string was = curCase.name;
                // The renamed case keeps its index, so origin[i] still holds its name from when
                // the dialog opened.
                int i = names.IndexOf(was);
                // Each Edit holds an entry under the old name, so each one is re-keyed.
                foreach (Edit e in edits)
                {
                    FrLoadCase lc = e.loadCases[was];
                    e.loadCases.Remove(was);
                    lc.name = name;
                    e.loadCases[name] = lc;
                }
                names[i] = name;
                // Commit can be reached from Select with bLoading already set, so the previous
                // value is restored rather than cleared.
                bool bWas = bLoading;
                bLoading = true;
                // Replacing the item may raise list events, which bLoading keeps away from Select.
                loadCaseList.Items[i] = name;
                bLoading = bWas;
            }
            // The box is enabled only when a load case is shown and the constraint is not Fixed,
            // so curCase is not null here.
            if (loadTypeBox.Enabled)
            {
                curCase.force.type = (string)loadTypeBox.SelectedItem;
                curCase.force.magnitude = magnitude;
                curCase.force.unitVector = dir;
                // Converts degrees to radians, e.g. 90 gives π/2; when the box is disabled, the
                // stored angle stays.
                curCase.force.maxAngle = maxAngleBox.Enabled ? angle * Math.PI / 180 : curCase.force.maxAngle;
            }
            // One index sets both the copy's constraint type and its constraint object's type.
            cur.eConstraintType = cur.constraint.eConstraintType = (FrConstraint.ConstraintType)constraintBox.SelectedIndex;
            // The disabled boxes give null, so the vectors of the other constraint kinds survive a
            // change of constraint.
            cur.constraint.pinnedAxis = axis ?? cur.constraint.pinnedAxis;
            cur.constraint.pinnedPointThrough = point ?? cur.constraint.pinnedPointThrough;
            cur.constraint.pinnedAxialSlide = axialSlideCheck.Checked;
            cur.constraint.linearSlide = linear ?? cur.constraint.linearSlide;
            cur.constraint.planarSlide = planar ?? cur.constraint.planarSlide;
            cur.bEnableDisplacementCriteria = displacementCheck.Checked;
            cur.bEnableDisplacementVector = displacementVectorCheck.Checked;
            // The scalar and the vector criteria are each kept while their box is disabled.
            cur.displacementCriteria = displacementBox.Enabled ? disp : cur.displacementCriteria;
            cur.displacementVector = dispVector ?? cur.displacementVector;
            // Cleared so that the next switch commits nothing.
            bEdited = false;
            return true;
        }

        private void Add()
        {
            // The shown fields are written before the selection moves to the new case.
            if (!Commit())
            {
                return;
            }
            // Numbering starts at count + 1 and skips taken names, e.g. with "Load Case 1" and
            // "Load Case 3" the first try, 3, is taken, so "Load Case 4" is used.
            int k = names.Count + 1;
            while (names.Contains("Load Case " + k))
            {
                k++;
            }
            string name = "Load Case " + k;
            names.Add(name);
            // A null origin marks an added case, which Apply appends to the global list instead of
            // renaming.
            origin.Add(null);
            foreach (Edit e in edits)
            {
                // Every Edit gets a blank entry, so each one keeps an entry for every name.
                e.loadCases[name] = new FrLoadCase() { name = name };
            }
            loadCaseList.Items.Add(name);
            // bLoading is false here, so Select runs and shows the new, empty case.
            loadCaseList.SelectedIndex = names.Count - 1;
        }

        private void Remove()
        {
            int i = loadCaseList.SelectedIndex;
            // With nothing selected or a refused edit, nothing is removed.
            if (i < 0 || !Commit())
            {
                return;
            }
            foreach (Edit e in edits)
            {
                e.loadCases.Remove(names[i]);
            }
            names.RemoveAt(i);
            // Kept parallel to names.
            origin.RemoveAt(i);
            // Clearing these stops the following Select from committing into the removed case.
            curCase = null;
            bEdited = false;
            bLoading = true;
            loadCaseList.Items.RemoveAt(i);
            // The same position stays selected, or the previous one when the last case went, e.g.
            // removing index 2 of 3 selects index 1; an empty list gives -1.
            loadCaseList.SelectedIndex = Math.Min(i, names.Count - 1);
            bLoading = false;
            // Called directly because the index change above was suppressed.
            Select();
        }

        /// <summary>
        /// Writes the load cases into the body's and the global lists and every feature of the
        /// body, in the dialog's order; false (after telling the user) when a shown field is
        /// refused.
        /// </summary>
        private bool Apply()
        {
            if (!Commit())
            {
                return false;
            }
            // The body's names before this Apply; only these may be dropped from the global list.
            List<string> old = new List<string>(app.LoadCases);
            // The body's list may be app.loadCases itself, so it is refilled, not replaced.
            app.LoadCases.Clear();
            app.LoadCases.AddRange(names);
            // A name is in use while the body's new list or any list in bodyLoadCases holds it.
            Func<string, bool> used = n => app.LoadCases.Contains(n) || app.bodyLoadCases.Values.Any(l => l.Contains(n));
            for (int i = 0; i < names.Count; i++)
            {
                // A renamed case replaces its old global entry in place only when that old name is
                // no longer in use; e.g. renaming "Load Case 1" to "Front" when no other body uses
                // "Load Case 1" gives g as its index; otherwise g is -1 and "Front" is appended.
                int g = origin[i] == null || used(origin[i]) ? -1 : app.loadCases.IndexOf(origin[i]);
                if (g >= 0)
                {
                    app.loadCases[g] = names[i];
                }
                else if (!app.loadCases.Contains(names[i]))
                {
                    app.loadCases.Add(names[i]);
                }
            }
            // Global names this body had that no body uses any more are removed; names that were
            // never in this body stay.
            app.loadCases.RemoveAll(n => old.Contains(n) && !used(n));
            // Every node gets its copy back, the connections and the empty placeholder included.
            foreach (Edit e in edits)
            {
                FrFeature f = e.node.feature;
                f.eConstraintType = e.eConstraintType;
                f.constraint = e.constraint;
                f.bEnableDisplacementCriteria = e.bEnableDisplacementCriteria;
                f.bEnableDisplacementVector = e.bEnableDisplacementVector;
                f.displacementCriteria = e.displacementCriteria;
                f.displacementVector = e.displacementVector;
                // Rebuilt from names, so removed cases disappear; Commit and Add keep names free
                // of duplicates, which ToDictionary would reject.
                f.loadCases = names.ToDictionary(n => n, n => e.loadCases[n]);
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
