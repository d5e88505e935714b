using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace WarzoneSupport.Tests
{
    public class MainWindowTests
    {
        private static IEnumerable<Control> Descendants(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control grandchild in Descendants(child)) yield return grandchild;
            }
        }

        [Fact]
        public void MainWindowOpensWithItsPartsAndRefusesTheDnsRepairWithoutApproval()
        {
            File.Delete(PortalStandIn.IdentityPath);
            var form = new MainForm();
            form.Show();
            Application.DoEvents();
            List<Control> controls = Descendants(form).ToList();

            Assert.Equal(new[] { "CPU", "RAM", "GPU", "TEMP. GPU", "VRAM" }, controls.OfType<MetricGauge>().Select(gauge => gauge.Caption));
            Assert.Contains(controls.OfType<Label>(), label => label.Text == "Warzone no se encontró en este equipo.  ·  No está en ejecución");
            List<Button> buttons = controls.OfType<Button>().ToList();
            Assert.Equal(new[] { "Abrir panel de la GPU", "Diagnosticar red", "Reparar caché DNS", "Registrar PC" }, buttons.Select(button => button.Text));
            buttons[2].PerformClick();
            Assert.Contains("necesita que el soporte apruebe", controls.OfType<TextBox>().Single(box => box.Multiline).Text);

            form.Close();
            Assert.True(form.IsDisposed);
        }
    }
}
