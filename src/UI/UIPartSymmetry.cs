using System;
using System.Windows.Forms;
using LannoLix.Core.Application;
using LannoLix.Core.Data;
using NXOpen;
using static LannoLix.UI.UIManufacturingConstraints;

namespace LannoLix.UI
{
    /// <summary>
    /// Adds one planar symmetry to the current design space, or to another body picked in the Body
    /// row (the plane shown is no value of a body, so picking one applies nothing): a datum plane
    /// through a point with the given normal, and its filter at the end of the filter order.
    /// </summary>
    public class UIPartSymmetry
    {
        private const string title = "Part Symmetry";
        private FrApp app;
        private Form form;
        private TextBox normalBox, pointBox;

        /// <summary>
        /// Starts with a plane through the origin normal to X.
        /// </summary>
        public UIPartSymmetry(FrApp app)
        {
            this.app = app;
            form = Build(title, t =>
            {
                BodyRow(t, app, () => true, () => { });
                normalBox = Row(t, "Plane normal", VectorBox("normalBox", new FrVector(1, 0, 0)));
                pointBox = Row(t, "Point through", VectorBox("pointBox", new FrVector(0, 0, 0)));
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

        private void Ok(object sender, EventArgs e)
        {
            FrVector n, o;
            try
            {
                n = Vector(normalBox, true);
                o = Vector(pointBox, false);
            }
            catch (FormatException ex)
            {
                Refuse(title, ex.Message);
                return;
            }
            // As the callback refuses it for the body it opens on.
            if (app.DesignSpace.symmetry.Count >= 3)
            {
                Refuse(title, "Can't add more than three symmetry planes.");
                return;
            }
            // The plane's X axis is any direction square to the normal, its Z axis the normal.
            double ax = Math.Abs(n.x) < 0.9 ? 1.0 : 0.0, ay = 1.0 - ax;
            double d = ax * n.x + ay * n.y;
            double xx = ax - d * n.x, xy = ay - d * n.y, xz = -d * n.z;
            double l = Math.Sqrt(xx * xx + xy * xy + xz * xz);
            xx /= l; xy /= l; xz /= l;
            var m = new Matrix3x3 { Xx = xx, Xy = xy, Xz = xz, Yx = n.y * xz - n.z * xy, Yy = n.z * xx - n.x * xz, Yz = n.x * xy - n.y * xx, Zx = n.x, Zy = n.y, Zz = n.z };
            var plane = Session.GetSession().Parts.Work.Datums.CreateFixedDatumPlane(new Point3d(o.x, o.y, o.z), m);
            app.DesignSpace.symmetry.Add(new FrSymmetry(n, o) { symmetryName = SiemensNXObjectMapper.SetFrustumFeatureId(plane) });
            app.ManufacturingConstraints.filterSequence.Add("Planar Symmetry:" + app.DesignSpace.symmetry.Count);
            form.DialogResult = DialogResult.OK;
        }
    }
}
