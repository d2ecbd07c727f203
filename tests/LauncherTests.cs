using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

public class LauncherTests
{
    static readonly string Locator = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RacerRevenge.install-path");

    static Control[] All(Control root) { return root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))).ToArray(); }

    [Fact]
    public void StartsOnTheSetupPageWithoutAnInstall()
    {
        File.Delete(Locator);
        using (var form = new LauncherForm(false))
        {
            form.Show(); Application.DoEvents();
            Assert.Contains(All(form), c => c is Button && c.Text == "Install");
        }
    }

    [Fact]
    public void PhysicalKeysRegistersF5()
    {
        Assert.Equal(0x3e, PhysicalKeys.Code(0x3f));
        Assert.Equal("F5", PhysicalKeys.Name(PhysicalKeys.Code(0x3f)));
    }
}
