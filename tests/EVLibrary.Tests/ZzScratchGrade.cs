using System.Drawing;
using System.Windows.Forms;
using Galmevo.EVLibrary;
using Galmevo.EVLibrary.Forms;
using Xunit;
using System.Linq;
namespace EVLibrary.Tests
{
    public class ZzScratchGrade
    {
        [Fact]
        public void GradeLineDialogRuns()
        {
            Galmevo.WinForms.AppUtils.UserData = new Galmevo.WinForms.UserDataStore(null);
            using (var form = new Form { ClientSize = new Size(300, 200) })
            {
                var glc = new EVOpenGLControl { Dock = DockStyle.Fill };
                form.Controls.Add(glc);
                form.Show();
                Application.DoEvents();
                glc.GradeLineObject.GradeVisible = false;
                var t = new Timer { Interval = 300 };
                t.Tick += (s, e) => { t.Stop(); foreach (Form f in new System.Collections.Generic.List<Form>(Application.OpenForms.Cast<Form>())) if (f is frmEditGradeLine g) { foreach (Control c in g.Controls) if (c.Controls.Count > 0) foreach (Control cc in c.Controls) if (cc is DevExpress.XtraEditors.CheckEdit ce) ce.Checked = true; g.DialogResult = DialogResult.OK; } };
                t.Start();
                Assert.True(frmEditGradeLine.Execute(form, glc));
                Assert.True(glc.GradeLineObject.GradeVisible);
                glc.DoPaint();
            }
        }
    }
}
