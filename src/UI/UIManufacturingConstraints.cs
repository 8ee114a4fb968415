using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using NXOpen;

namespace LannoLix.UI
{
    /// <summary>
    /// Edits the manufacturing constraints of the current body: the filters, their settings and
    /// the order in which the solver applies them. Also holds the small helpers the other dialogs
    /// share.
    /// </summary>
    public class UIManufacturingConstraints
    {
        private const string title = "Manufacturing Constraints";
        private FrManufacturingConstraints mc;
        private Form form;
        private CheckBox extrudeBox, overhangBox, selfSupportBox, excludeVoidsBox, voidFillBox, materialSpreadingBox, rotationalBox, globalPatternBox, draftBox;
        private TextBox extrudeVectorBox, overhangNormalBox, overhangPositionBox, buildDirectionBox, overhangAngleBox, spreadingPercentBox, rotationAxisBox, rotationOriginBox, instancesBox, draftAngleBox, draftDirectionBox, draftPointBox;
        private ComboBox draftTypeBox, draftFaceBox;
        private ListBox filterList;
        private List<NXObject> draftFaces = new List<NXObject>();

        /// <summary>
        /// selectedFilter is selected in the filter order when listed; draftFace (a body or face
        /// id) is offered as parting surface when the constraints name none.
        /// </summary>
        public UIManufacturingConstraints(FrApp app, string selectedFilter, string draftFace)
        {
            mc = app.ManufacturingConstraints;
            FrRotationalSymmetry rs = mc.rotationalSymmetry;
            foreach (Body b in Session.GetSession().Parts.Work.Bodies)
            {
                draftFaces.Add(b);
                draftFaces.AddRange(b.GetFaces());
            }
            var filters = new Dictionary<string, CheckBox>();
            form = Build(title, t =>
            {
                filters["Extrude Along a Vector"] = extrudeBox = Row(t, "Extrude along a vector", new CheckBox { Name = "extrudeBox", Checked = mc.bExtrude });
                extrudeVectorBox = Row(t, "Extrude direction", VectorBox("extrudeVectorBox", mc.extrudeVector));
                filters["Overhang Prevention"] = overhangBox = Row(t, "Overhang prevention", new CheckBox { Name = "overhangBox", Checked = mc.bOverhang });
                overhangNormalBox = Row(t, "Overhang normal", VectorBox("overhangNormalBox", mc.overhangNormal));
                overhangPositionBox = Row(t, "Overhang position", VectorBox("overhangPositionBox", mc.overhangPosition));
                filters["Self-Supporting"] = selfSupportBox = Row(t, "Self-supporting", new CheckBox { Name = "selfSupportBox", Checked = mc.minOverhangAngle >= 0.0 });
                buildDirectionBox = Row(t, "Build direction", VectorBox("buildDirectionBox", mc.buildDirection));
                overhangAngleBox = Row(t, "Minimum overhang angle", NumberBox("overhangAngleBox", mc.minOverhangAngle >= 0.0 ? mc.minOverhangAngle : 45.0));
                filters["Void Fill"] = excludeVoidsBox = Row(t, "Exclude voids", new CheckBox { Name = "excludeVoidsBox", Checked = mc.bExcludeVoids });
                voidFillBox = Row(t, "Fill voids", new CheckBox { Name = "voidFillBox", Checked = mc.bEnableVoidFill });
                filters["Material Spreading"] = materialSpreadingBox = Row(t, "Material spreading", new CheckBox { Name = "materialSpreadingBox", Checked = mc.materialSpreading >= 0.0 });
                spreadingPercentBox = Row(t, "Spreading (%)", NumberBox("spreadingPercentBox", mc.materialSpreading >= 0.0 ? mc.materialSpreading : 50.0));
                filters["Rotational Symmetry"] = rotationalBox = Row(t, "Rotational symmetry", new CheckBox { Name = "rotationalBox", Checked = rs.symmetryName != string.Empty });
                rotationAxisBox = Row(t, "Rotation axis", VectorBox("rotationAxisBox", rs.axis));
                rotationOriginBox = Row(t, "Axis point", VectorBox("rotationOriginBox", rs.origin));
                instancesBox = Row(t, "Instances", NumberBox("instancesBox", rs.instances));
                globalPatternBox = Row(t, "Global pattern", new CheckBox { Name = "globalPatternBox", Checked = rs.bNeedsGlobalPattern });
                filters["Draft"] = draftBox = Row(t, "Draft", new CheckBox { Name = "draftBox", Checked = mc.bEnableDraftFilter });
                draftTypeBox = Row(t, "Draft type", new ComboBox { Name = "draftTypeBox", DropDownStyle = ComboBoxStyle.DropDownList });
                draftTypeBox.Items.AddRange(new object[] { "Auto", "Plane", "Surface" });
                draftTypeBox.SelectedItem = mc.draftType;
                draftAngleBox = Row(t, "Draft angle", NumberBox("draftAngleBox", mc.draftAngle));
                draftDirectionBox = Row(t, "Draw direction", VectorBox("draftDirectionBox", mc.draftDrawDirection));
                draftPointBox = Row(t, "Parting plane through", VectorBox("draftPointBox", mc.draftPartingPlaneThrough));
                draftFaceBox = Row(t, "Parting surface", new ComboBox { Name = "draftFaceBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
                draftFaceBox.Items.AddRange(draftFaces.Select(o => (object)SiemensNXObjectMapper.GetFrustumFeatureId(o)).ToArray());
                draftFaceBox.SelectedItem = mc.draftFaceFeatureName != string.Empty ? mc.draftFaceFeatureName : draftFace;
                filterList = Row(t, "Filter order", new ListBox { Name = "filterList", Width = 200 });
                filterList.Items.AddRange(mc.filterSequence.Where(f => !filters.ContainsKey(f) || filters[f].Checked).Concat(filters.Keys.Where(f => filters[f].Checked && !mc.filterSequence.Contains(f))).ToArray());
                var moves = Row(t, string.Empty, new FlowLayoutPanel { AutoSize = true });
                foreach (int step in new[] { -1, 1 })
                {
                    var move = new Button { Name = step < 0 ? "upButton" : "downButton", Text = step < 0 ? "Up" : "Down" };
                    move.Click += (s, e) => Move(step);
                    moves.Controls.Add(move);
                }
            }, Ok);
            foreach (var f in filters)
            {
                f.Value.CheckedChanged += (s, e) =>
                {
                    if (f.Value.Checked)
                        filterList.Items.Add(f.Key);
                    else
                        filterList.Items.Remove(f.Key);
                };
            }
            filterList.SelectedItem = selectedFilter;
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

        private void Move(int step)
        {
            int i = filterList.SelectedIndex;
            if (i < 0 || i + step < 0 || i + step >= filterList.Items.Count)
                return;
            object item = filterList.Items[i];
            filterList.Items.RemoveAt(i);
            filterList.Items.Insert(i + step, item);
            filterList.SelectedIndex = i + step;
        }

        private void Ok(object sender, EventArgs e)
        {
            FrVector extrude, overhangNormal, overhangPosition = null, build = null, axis, axisPoint = null, drawDir = null, partingPoint = null;
            double angle = mc.minOverhangAngle, spreading = mc.materialSpreading, draftAngle = mc.draftAngle;
            int instances = mc.rotationalSymmetry.instances;
            try
            {
                extrude = extrudeBox.Checked ? Vector(extrudeVectorBox, true) : null;
                overhangNormal = overhangBox.Checked ? Vector(overhangNormalBox, true) : null;
                if (overhangBox.Checked)
                    overhangPosition = Vector(overhangPositionBox, false);
                if (selfSupportBox.Checked)
                {
                    build = Vector(buildDirectionBox, true);
                    angle = Number(overhangAngleBox);
                }
                if (materialSpreadingBox.Checked)
                    spreading = Number(spreadingPercentBox);
                axis = rotationalBox.Checked ? Vector(rotationAxisBox, true) : null;
                if (rotationalBox.Checked)
                {
                    axisPoint = Vector(rotationOriginBox, false);
                    if (!int.TryParse(instancesBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out instances))
                        throw Invalid(instancesBox);
                }
                if (draftBox.Checked)
                {
                    draftAngle = Number(draftAngleBox);
                    drawDir = Vector(draftDirectionBox, true);
                    if ((string)draftTypeBox.SelectedItem == "Plane")
                        partingPoint = Vector(draftPointBox, false);
                    if ((string)draftTypeBox.SelectedItem == "Surface" && draftFaceBox.SelectedIndex < 0)
                        throw Invalid(draftFaceBox);
                }
            }
            catch (FormatException ex)
            {
                Refuse(title, ex.Message);
                return;
            }

            mc.bExtrude = extrudeBox.Checked;
            mc.extrudeVector = extrude ?? mc.extrudeVector;
            mc.extrudeVectorName = Axis(mc.extrudeVectorName, new FrVector(0, 0, 0), extrude);
            mc.bOverhang = overhangBox.Checked;
            mc.overhangNormal = overhangNormal ?? mc.overhangNormal;
            mc.overhangPosition = overhangPosition ?? mc.overhangPosition;
            mc.overhangName = Axis(mc.overhangName, mc.overhangPosition, overhangNormal);
            mc.bSelfSupport = selfSupportBox.Checked;
            mc.buildDirection = build ?? mc.buildDirection;
            mc.minOverhangAngle = selfSupportBox.Checked ? angle : -1.0;
            mc.bExcludeVoids = excludeVoidsBox.Checked;
            mc.bEnableVoidFill = voidFillBox.Checked;
            mc.materialSpreading = materialSpreadingBox.Checked ? spreading : -1.0;
            FrRotationalSymmetry rs = mc.rotationalSymmetry;
            rs.axis = axis ?? rs.axis;
            rs.origin = axisPoint ?? rs.origin;
            rs.instances = instances;
            rs.bNeedsGlobalPattern = globalPatternBox.Checked;
            rs.symmetryName = Axis(rs.symmetryName, rs.origin, axis);
            mc.bEnableDraftFilter = draftBox.Checked;
            if (draftBox.Checked)
            {
                mc.draftType = (string)draftTypeBox.SelectedItem;
                mc.draftAngle = draftAngle;
                mc.draftDrawDirection = drawDir;
                mc.draftPartingPlaneThrough = partingPoint ?? mc.draftPartingPlaneThrough;
                if (mc.draftType == "Surface")
                    mc.draftFaceFeatureName = SiemensNXObjectMapper.SetFrustumFeatureId(draftFaces[draftFaceBox.SelectedIndex]);
            }
            mc.filterSequence = filterList.Items.Cast<string>().ToList();
            form.DialogResult = DialogResult.OK;
        }

        /// <summary>
        /// A form titled title: a two-column table of the rows that rows adds, then the OK button
        /// (running ok, which closes the form when it accepts) and the Cancel button.
        /// </summary>
        internal static Form Build(string title, Action<TableLayoutPanel> rows, EventHandler ok)
        {
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            rows(table);
            var okButton = new Button { Name = "okButton", Text = "OK" };
            var cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel };
            okButton.Click += ok;
            table.Controls.Add(okButton);
            table.Controls.Add(cancelButton);
            var form = new Form { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, AcceptButton = okButton, CancelButton = cancelButton };
            form.Controls.Add(table);
            return form;
        }

        /// <summary>
        /// Adds a row of label and control to table; the label also names the control in messages.
        /// </summary>
        internal static T Row<T>(TableLayoutPanel table, string label, T control) where T : Control
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            control.AccessibleName = label;
            table.Controls.Add(control);
            return control;
        }

        internal static TextBox NumberBox(string name, double value)
        {
            return new TextBox { Name = name, Width = 200, Text = Text(value) };
        }

        internal static TextBox VectorBox(string name, FrVector v)
        {
            return new TextBox { Name = name, Width = 200, Text = Text(v) };
        }

        internal static string Text(double d)
        {
            return d.ToString(CultureInfo.InvariantCulture);
        }

        internal static string Text(FrVector v)
        {
            return v == null ? string.Empty : string.Join(", ", new[] { v.x, v.y, v.z }.Select(Text));
        }

        /// <summary>
        /// The refusal of box.
        /// </summary>
        internal static FormatException Invalid(Control box)
        {
            return new FormatException(box.AccessibleName + " is not valid.");
        }

        /// <summary>
        /// The number in box (or in text, a part of it).
        /// </summary>
        internal static double Number(TextBox box, string text = null)
        {
            double d;
            if (!double.TryParse(text ?? box.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
                throw Invalid(box);
            return d;
        }

        /// <summary>
        /// The "x, y, z" vector in box; with unit set it is scaled to length one, so a zero
        /// direction is refused.
        /// </summary>
        internal static FrVector Vector(TextBox box, bool unit)
        {
            string[] s = box.Text.Split(',');
            if (s.Length != 3)
                throw Invalid(box);
            double x = Number(box, s[0]), y = Number(box, s[1]), z = Number(box, s[2]);
            double n = unit ? Math.Sqrt(x * x + y * y + z * z) : 1.0;
            if (n == 0.0)
                throw new FormatException(box.AccessibleName + " cannot be a zero direction.");
            return new FrVector(x / n, y / n, z / n);
        }

        /// <summary>
        /// Deletes the datum named name, if any, and makes a datum axis from origin along dir
        /// (none when dir is null); returns the new datum's id or string.Empty.
        /// </summary>
        internal static string Axis(string name, FrVector origin, FrVector dir)
        {
            Session session = Session.GetSession();
            NXObject old = name != string.Empty ? SiemensNXObjectMapper.FindDatum(name) : null;
            if (old != null)
            {
                Session.UndoMarkId undo = session.SetUndoMark(Session.MarkVisibility.Invisible, "Delete Datum");
                session.UpdateManager.AddToDeleteList(old);
                session.UpdateManager.DoUpdate(undo);
            }
            if (dir == null)
                return string.Empty;
            var start = new Point3d(origin.x, origin.y, origin.z);
            return SiemensNXObjectMapper.SetFrustumFeatureId(session.Parts.Work.Datums.CreateFixedDatumAxis(start, new Point3d(start.X + dir.x, start.Y + dir.y, start.Z + dir.z)));
        }

        /// <summary>
        /// Reports message; false, for the callers that return the refusal.
        /// </summary>
        internal static bool Refuse(string title, string message)
        {
            NXOpen.UI.GetUI().NXMessageBox.Show(title, NXMessageBox.DialogType.Error, message);
            return false;
        }
    }
}
