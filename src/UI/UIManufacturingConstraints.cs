/*
 * Edits one body's manufacturing constraints in a modal form. Build and Row lay out label/control
 * pairs. Each filter checkbox adds or removes its filter name in the order list. Load copies
 * app.ManufacturingConstraints into the controls. Apply parses every control first: Vector, Number
 * and Invalid throw FormatException, and Refuse reports it. Only then does Apply write to mc and
 * rebuild the datum axes through Axis. The Body row calls Apply before switching bodies and Load
 * after. The static helpers are also imported by UIPartSymmetry.
 */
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
    /// Edits the manufacturing constraints of the current body (or of another body picked in its
    /// Body row): the filters, their settings and the order in which the solver applies them. Also
    /// holds the small helpers the other dialogs share.
    /// </summary>
    public class UIManufacturingConstraints
    {
        private const string title = "Manufacturing Constraints";
        /// <summary>
        /// Set by Load, which the constructor runs before the form can be shown, so Apply always
        /// has an object to write into; Apply writes to whatever Load read last.
        /// </summary>
        private FrManufacturingConstraints mc;
        private Form form;
        private CheckBox extrudeBox, overhangBox, selfSupportBox, excludeVoidsBox, voidFillBox, materialSpreadingBox, rotationalBox, globalPatternBox, draftBox;
        private TextBox extrudeVectorBox, overhangNormalBox, overhangPositionBox, buildDirectionBox, overhangAngleBox, spreadingPercentBox, rotationAxisBox, rotationOriginBox, instancesBox, draftAngleBox, draftDirectionBox, draftPointBox;
        private ComboBox draftTypeBox, draftFaceBox;
        private ListBox filterList;
        /// <summary>
        /// Each work-part body followed by its faces. draftFaceBox lists ids in this same order, so
        /// combo index i is draftFaces[i], which Apply relies on.
        /// </summary>
        private List<NXObject> draftFaces = new List<NXObject>();

        /// <summary>
        /// selectedFilter is selected in the filter order when listed; draftFace (a body or face
        /// id) is offered as parting surface when the constraints name none.
        /// </summary>
        public UIManufacturingConstraints(FrApp app, string selectedFilter, string draftFace)
        {
            foreach (Body b in Session.GetSession().Parts.Work.Bodies)
            {
                draftFaces.Add(b);
                draftFaces.AddRange(b.GetFaces());
            }
            // Maps each filter name, as stored in filterSequence, to the checkbox that switches
            // it. Names in the sequence that no checkbox controls, such as "Planar Symmetry:1"
            // added by UIPartSymmetry, are never added or removed here.
            var filters = new Dictionary<string, CheckBox>();
            form = Build(title, t =>
            {
                // The show step calls Load with an empty name, which matches no entry, so after a
                // body switch the refilled order has nothing selected.
                BodyRow(t, app, Apply, () => Load(string.Empty));
                filters["Extrude Along a Vector"] = extrudeBox = Row(t, "Extrude along a vector", new CheckBox { Name = "extrudeBox" });
                extrudeVectorBox = Row(t, "Extrude direction", new TextBox { Name = "extrudeVectorBox", Width = 200 });
                filters["Overhang Prevention"] = overhangBox = Row(t, "Overhang prevention", new CheckBox { Name = "overhangBox" });
                overhangNormalBox = Row(t, "Overhang normal", new TextBox { Name = "overhangNormalBox", Width = 200 });
                overhangPositionBox = Row(t, "Overhang position", new TextBox { Name = "overhangPositionBox", Width = 200 });
                filters["Self-Supporting"] = selfSupportBox = Row(t, "Self-supporting", new CheckBox { Name = "selfSupportBox" });
                buildDirectionBox = Row(t, "Build direction", new TextBox { Name = "buildDirectionBox", Width = 200 });
                overhangAngleBox = Row(t, "Minimum overhang angle", new TextBox { Name = "overhangAngleBox", Width = 200 });
                // The "Void Fill" filter name is driven by the Exclude voids box. The Fill voids
                // box on the next row only sets bEnableVoidFill and does not touch the order.
                filters["Void Fill"] = excludeVoidsBox = Row(t, "Exclude voids", new CheckBox { Name = "excludeVoidsBox" });
                voidFillBox = Row(t, "Fill voids", new CheckBox { Name = "voidFillBox" });
                filters["Material Spreading"] = materialSpreadingBox = Row(t, "Material spreading", new CheckBox { Name = "materialSpreadingBox" });
                spreadingPercentBox = Row(t, "Spreading (%)", new TextBox { Name = "spreadingPercentBox", Width = 200 });
                filters["Rotational Symmetry"] = rotationalBox = Row(t, "Rotational symmetry", new CheckBox { Name = "rotationalBox" });
                rotationAxisBox = Row(t, "Rotation axis", new TextBox { Name = "rotationAxisBox", Width = 200 });
                rotationOriginBox = Row(t, "Axis point", new TextBox { Name = "rotationOriginBox", Width = 200 });
                instancesBox = Row(t, "Instances", new TextBox { Name = "instancesBox", Width = 200 });
                globalPatternBox = Row(t, "Global pattern", new CheckBox { Name = "globalPatternBox" });
                filters["Draft"] = draftBox = Row(t, "Draft", new CheckBox { Name = "draftBox" });
                draftTypeBox = Row(t, "Draft type", new ComboBox { Name = "draftTypeBox", DropDownStyle = ComboBoxStyle.DropDownList });
                draftTypeBox.Items.AddRange(new object[] { "Auto", "Plane", "Surface" });
                draftAngleBox = Row(t, "Draft angle", new TextBox { Name = "draftAngleBox", Width = 200 });
                draftDirectionBox = Row(t, "Draw direction", new TextBox { Name = "draftDirectionBox", Width = 200 });
                draftPointBox = Row(t, "Parting plane through", new TextBox { Name = "draftPointBox", Width = 200 });
                draftFaceBox = Row(t, "Parting surface", new ComboBox { Name = "draftFaceBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
                // Ids are added in draftFaces order, so Load can find a stored id with IndexOf and
                // Apply can map the selected index back to the object.
                draftFaceBox.Items.AddRange(draftFaces.Select(o => (object)SiemensNXObjectMapper.GetFrustumFeatureId(o)).ToArray());
                filterList = Row(t, "Filter order", new ListBox { Name = "filterList", Width = 200 });
                // An empty label keeps the Up/Down panel in the control column under the order
                // list.
                var moves = Row(t, string.Empty, new FlowLayoutPanel { AutoSize = true });
                // -1 moves the selected filter up one place and +1 moves it down.
                foreach (int step in new[] { -1, 1 })
                {
                    var move = new Button { Name = step < 0 ? "upButton" : "downButton", Text = step < 0 ? "Up" : "Down" };
                    move.Click += (s, e) => Move(step);
                    moves.Controls.Add(move);
                }
            }, (s, e) =>
            {
                // The form closes only when Apply accepts; on a refusal the dialog stays open with
                // the user's input intact.
                if (Apply())
                    form.DialogResult = DialogResult.OK;
            });
            // Handlers are attached before Load, so Load's Checked assignments fire them too; Load
            // then clears and rebuilds the list to undo those effects.
            foreach (var f in filters)
            {
                f.Value.CheckedChanged += (s, e) =>
                {
                    // CheckedChanged fires only on a real change, so while the list matches the
                    // boxes a name is added when absent and removed when present.
                    if (f.Value.Checked)
                        filterList.Items.Add(f.Key);
                    else
                        filterList.Items.Remove(f.Key);
                };
            }
            Load(selectedFilter);

            // Shows the current body's constraints; the checked filters fill the filter order anew.
            void Load(string selected)
            {
                // Read anew on each call, so after the Body row switches bodies, mc and every row
                // follow what app.ManufacturingConstraints now returns.
                mc = app.ManufacturingConstraints;
                FrRotationalSymmetry rs = mc.rotationalSymmetry;
                extrudeBox.Checked = mc.bExtrude;
                extrudeVectorBox.Text = Text(mc.extrudeVector);
                overhangBox.Checked = mc.bOverhang;
                overhangNormalBox.Text = Text(mc.overhangNormal);
                overhangPositionBox.Text = Text(mc.overhangPosition);
                // A negative minimum angle means self-supporting is off, matching the -1.0 that
                // Apply stores. For example, -1 shows unchecked with the angle box at 45.
                selfSupportBox.Checked = mc.minOverhangAngle >= 0.0;
                buildDirectionBox.Text = Text(mc.buildDirection);
                overhangAngleBox.Text = Text(mc.minOverhangAngle >= 0.0 ? mc.minOverhangAngle : 45.0);
                excludeVoidsBox.Checked = mc.bExcludeVoids;
                voidFillBox.Checked = mc.bEnableVoidFill;
                // Same convention as the overhang angle: a negative value is off, and the box then
                // shows 50.
                materialSpreadingBox.Checked = mc.materialSpreading >= 0.0;
                spreadingPercentBox.Text = Text(mc.materialSpreading >= 0.0 ? mc.materialSpreading : 50.0);
                // Rotational symmetry counts as on when a symmetry datum name is stored. Apply
                // stores an empty name whenever the box is unchecked, because Axis gets a null
                // direction.
                rotationalBox.Checked = rs.symmetryName != string.Empty;
                rotationAxisBox.Text = Text(rs.axis);
                rotationOriginBox.Text = Text(rs.origin);
                instancesBox.Text = Text(rs.instances);
                globalPatternBox.Checked = rs.bNeedsGlobalPattern;
                draftBox.Checked = mc.bEnableDraftFilter;
                draftTypeBox.SelectedItem = mc.draftType;
                draftAngleBox.Text = Text(mc.draftAngle);
                draftDirectionBox.Text = Text(mc.draftDrawDirection);
                draftPointBox.Text = Text(mc.draftPartingPlaneThrough);
                // Uses the stored parting surface id, or the constructor's draftFace when none is
                // stored. An id missing from the list gives -1, i.e. no selection, which Apply
                // refuses for the Surface type.
                draftFaceBox.SelectedIndex = draftFaceBox.Items.IndexOf(mc.draftFaceFeatureName != string.Empty ? mc.draftFaceFeatureName : draftFace);
                // Clears the names that the handlers added while the boxes above were set.
                filterList.Items.Clear();
                // Keeps the stored order, dropping only names whose checkbox is unchecked, then
                // appends checked filters not yet stored. Example: stored ["Draft", "Planar
                // Symmetry:1"] with Draft off and Overhang on gives ["Planar Symmetry:1",
                // "Overhang Prevention"].
                filterList.Items.AddRange(mc.filterSequence.Where(f => !filters.ContainsKey(f) || filters[f].Checked).Concat(filters.Keys.Where(f => filters[f].Checked && !mc.filterSequence.Contains(f))).ToArray());
                filterList.SelectedItem = selected;
            }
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
            // Does nothing with no selection or at an end. Example: the first item with step -1
            // gives i + step = -1, so the method returns.
            int i = filterList.SelectedIndex;
            if (i < 0 || i + step < 0 || i + step >= filterList.Items.Count)
                return;
            object item = filterList.Items[i];
            // Removing the item drops the selection, so it is set again at the new place.
            filterList.Items.RemoveAt(i);
            filterList.Items.Insert(i + step, item);
            filterList.SelectedIndex = i + step;
        }

        /// <summary>
        /// Writes the shown values into the current body's constraints; false (after telling the
        /// user) when one is invalid.
        /// </summary>
        private bool Apply()
        {
            // Every value is parsed into locals before anything is written. Fields that a section
            // leaves unset start as null, and in the write phase ?? then keeps the stored vector.
            FrVector extrude, overhangNormal, overhangPosition = null, build = null, axis, axisPoint = null, drawDir = null, partingPoint = null;
            // Start from the stored values so an unchecked section writes its old number back
            // unchanged.
            double angle = mc.minOverhangAngle, spreading = mc.materialSpreading, draftAngle = mc.draftAngle;
            int instances = mc.rotationalSymmetry.instances;
            // All parsing happens in this block, so a refusal returns before mc is touched.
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
                    // Parses with the invariant culture. The error message names the Instances
                    // row.
                    if (!int.TryParse(instancesBox.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out instances))
                        throw Invalid(instancesBox);
                }
                if (draftBox.Checked)
                {
                    draftAngle = Number(draftAngleBox);
                    drawDir = Vector(draftDirectionBox, true);
                    // A Plane draft needs a point, a Surface draft needs a chosen parting surface,
                    // and Auto needs neither.
                    if ((string)draftTypeBox.SelectedItem == "Plane")
                        partingPoint = Vector(draftPointBox, false);
                    if ((string)draftTypeBox.SelectedItem == "Surface" && draftFaceBox.SelectedIndex < 0)
                        throw Invalid(draftFaceBox);
                }
            }
            catch (FormatException ex)
            {
                // Refuse shows the error and returns false; BodyRow then keeps the shown body.
                return Refuse(title, ex.Message);
            }

            mc.bExtrude = extrudeBox.Checked;
            mc.extrudeVector = extrude ?? mc.extrudeVector;
            // Deletes the previous extrude datum and makes a new one from the origin, or none when
            // the filter is off, in which case the stored name becomes empty. This runs on every
            // Apply, even when nothing changed.
            mc.extrudeVectorName = Axis(mc.extrudeVectorName, new FrVector(0, 0, 0), extrude);
            mc.bOverhang = overhangBox.Checked;
            mc.overhangNormal = overhangNormal ?? mc.overhangNormal;
            mc.overhangPosition = overhangPosition ?? mc.overhangPosition;
            // Must follow the overhangPosition update above so the new datum starts at the
            // position just entered.
            mc.overhangName = Axis(mc.overhangName, mc.overhangPosition, overhangNormal);
            mc.bSelfSupport = selfSupportBox.Checked;
            mc.buildDirection = build ?? mc.buildDirection;
            // -1.0 marks the filter as off; Load reads this back.
            mc.minOverhangAngle = selfSupportBox.Checked ? angle : -1.0;
            mc.bExcludeVoids = excludeVoidsBox.Checked;
            mc.bEnableVoidFill = voidFillBox.Checked;
            mc.materialSpreading = materialSpreadingBox.Checked ? spreading : -1.0;
            FrRotationalSymmetry rs = mc.rotationalSymmetry;
            rs.axis = axis ?? rs.axis;
            rs.origin = axisPoint ?? rs.origin;
            // Written even when the filter is off; the value then comes from the stored count
            // taken at the start.
            rs.instances = instances;
            rs.bNeedsGlobalPattern = globalPatternBox.Checked;
            // Uses rs.origin after it was updated above, so the axis datum passes through the new
            // point.
            rs.symmetryName = Axis(rs.symmetryName, rs.origin, axis);
            mc.bEnableDraftFilter = draftBox.Checked;
            // Draft settings change only while the draft filter is on, and drawDir is always
            // parsed in that case.
            if (draftBox.Checked)
            {
                mc.draftType = (string)draftTypeBox.SelectedItem;
                mc.draftAngle = draftAngle;
                mc.draftDrawDirection = drawDir;
                mc.draftPartingPlaneThrough = partingPoint ?? mc.draftPartingPlaneThrough;
                // The parting surface is stored only for the Surface type; Apply has already
                // refused Surface with no selection.
                if (mc.draftType == "Surface")
                    mc.draftFaceFeatureName = SiemensNXObjectMapper.SetFrustumFeatureId(draftFaces[draftFaceBox.SelectedIndex]);
            }
            // Stores the order exactly as shown, including names that no checkbox controls.
            mc.filterSequence = filterList.Items.Cast<string>().ToList();
            return true;
        }

        /// <summary>
        /// A form titled title: a two-column table of the rows that rows adds, then the OK button
        /// (running ok, which closes the form when it accepts) and the Cancel button.
        /// </summary>
        internal static Form Build(string title, Action<TableLayoutPanel> rows, EventHandler ok)
        {
            // Two columns place each Row label beside its control; OK and Cancel then fill the
            // last row.
            var table = new TableLayoutPanel { ColumnCount = 2, AutoSize = true, Padding = new Padding(8) };
            // Rows are added first so the buttons come last.
            rows(table);
            var okButton = new Button { Name = "okButton", Text = "OK" };
            // Cancel closes the form through its DialogResult; OK has none, so it closes only when
            // ok sets form.DialogResult.
            var cancelButton = new Button { Name = "cancelButton", Text = "Cancel", DialogResult = DialogResult.Cancel };
            okButton.Click += ok;
            table.Controls.Add(okButton);
            table.Controls.Add(cancelButton);
            // AcceptButton makes Enter run ok, and CancelButton makes Esc cancel.
            var form = new Form { Text = title, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, StartPosition = FormStartPosition.CenterScreen, AcceptButton = okButton, CancelButton = cancelButton };
            form.Controls.Add(table);
            return form;
        }

        /// <summary>
        /// Adds the "Body" row, on app's current body, to table. Picking another body first applies
        /// the values shown (apply refuses bad input, and the shown body stays), then makes the
        /// picked body app's current body and shows its values.
        /// </summary>
        internal static void BodyRow(TableLayoutPanel table, FrApp app, Func<bool> apply, Action show)
        {
            var box = Row(table, "Body", new ComboBox { Name = "bodyBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 200 });
            box.Items.AddRange(app.Bodies.Select(b => (object)b.designSpaceName).ToArray());
            box.SelectedItem = app.CurrentBody;
            box.SelectedIndexChanged += (s, e) =>
            {
                // Resetting the selection further down fires this handler again; this check makes
                // that second call return at once.
                if ((string)box.SelectedItem == app.CurrentBody)
                    return;
                // Writes the shown values to the body that is still current before switching.
                if (!apply())
                {
                    box.SelectedItem = app.CurrentBody;
                    return;
                }
                app.CurrentBody = (string)box.SelectedItem;
                show();
            };
        }

        /// <summary>
        /// Adds a row of label and control to table; the label also names the control in messages.
        /// </summary>
        internal static T Row<T>(TableLayoutPanel table, string label, T control) where T : Control
        {
            table.Controls.Add(new Label { Text = label, AutoSize = true, Anchor = AnchorStyles.Left });
            // Invalid and Vector put this label into their messages, e.g. "Draft angle is not
            // valid."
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
            // Invariant culture, so text written here parses back with Number on any system
            // locale.
            return d.ToString(CultureInfo.InvariantCulture);
        }

        internal static string Text(FrVector v)
        {
            // A null vector shows as empty text. Vector refuses that text, because it splits into
            // one part, if the row is checked. (1, 0, 0) shows as "1, 0, 0".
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
            // When text is one component of a vector, a parse failure still names the whole box.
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
            // Example: "0, 0, 2" with unit set gives n = 2 and the result (0, 0, 1); without unit,
            // n = 1 and the values are kept.
            string[] s = box.Text.Split(',');
            if (s.Length != 3)
                throw Invalid(box);
            double x = Number(box, s[0]), y = Number(box, s[1]), z = Number(box, s[2]);
            double n = unit ? Math.Sqrt(x * x + y * y + z * z) : 1.0;
            // Only an exact zero length is refused; with unit unset n is 1, so this check never
            // trips.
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
            // An empty name skips the lookup, so nothing is deleted.
            NXObject old = name != string.Empty ? SiemensNXObjectMapper.FindDatum(name) : null;
            if (old != null)
            {
                // The deletion is queued on an invisible undo mark and carried out by DoUpdate.
                Session.UndoMarkId undo = session.SetUndoMark(Session.MarkVisibility.Invisible, "Delete Datum");
                session.UpdateManager.AddToDeleteList(old);
                session.UpdateManager.DoUpdate(undo);
            }
            if (dir == null)
                return string.Empty;
            // The axis runs from origin to origin + dir. The callers here pass unit directions, so
            // the datum is one unit long.
            var start = new Point3d(origin.x, origin.y, origin.z);
            return SiemensNXObjectMapper.SetFrustumFeatureId(session.Parts.Work.Datums.CreateFixedDatumAxis(start, new Point3d(start.X + dir.x, start.Y + dir.y, start.Z + dir.z)));
        }

        /// <summary>
        /// Reports message; false, for the callers that return the refusal.
        /// </summary>
        internal static bool Refuse(string title, string message)
        {
            // Shows an error-type message box in the NX session.
            NXOpen.UI.GetUI().NXMessageBox.Show(title, NXMessageBox.DialogType.Error, message);
            return false;
        }
    }
}
