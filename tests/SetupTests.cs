using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Valrirex.Setup;
using Xunit;

public class SetupTests
{
    [Fact]
    public void BuiltSetupVerifiesItsPayload()
    {
        Assert.Equal(0, Fixture.Run(Path.Combine(Fixture.Build, "VALRIREX.Quantity.Setup.exe"), "/verify"));
    }

    static Dictionary<string, byte[]> Payload(string tag) { return InstallEngine.Managed.ToDictionary(name => name, name => Encoding.UTF8.GetBytes(tag + name)); }

    [Fact]
    public void InstallWritesTheBundleRegistersLastAndUninstallRemovesIt()
    {
        var root = Path.Combine(Fixture.Folder(), InstallEngine.BundleName);
        int registered = 0;
        InstallEngine.Install(root, Payload("new:"), () => { registered++; Assert.All(InstallEngine.Managed, name => Assert.True(File.Exists(Path.Combine(root, name)))); });
        Assert.Equal(1, registered);
        Assert.Equal("new:Contents/2027/VALRIREX.Updater.exe", File.ReadAllText(Path.Combine(root, "Contents", "2027", "VALRIREX.Updater.exe")));
        InstallEngine.Uninstall(root, () => registered--);
        Assert.Equal(0, registered);
        Assert.False(Directory.Exists(root));
    }

    [Fact]
    public void FailedRegistrationPutsEveryFileBack()
    {
        var root = Path.Combine(Fixture.Folder(), InstallEngine.BundleName);
        Directory.CreateDirectory(root);
        File.WriteAllText(Path.Combine(root, "PackageContents.xml"), "previous");
        Assert.Throws<InvalidOperationException>(() => InstallEngine.Install(root, Payload("new:"), () => { throw new InvalidOperationException("registry"); }));
        Assert.Equal("previous", File.ReadAllText(Path.Combine(root, "PackageContents.xml")));
        Assert.Equal(new[] { Path.Combine(root, "PackageContents.xml") }, Directory.GetFileSystemEntries(root));
    }

    [Fact]
    public void InstallRefusesOtherRootsAndIncompletePayloads()
    {
        var folder = Fixture.Folder();
        Assert.Throws<IOException>(() => InstallEngine.Install(Path.Combine(folder, "Other.bundle"), Payload("x"), () => { }));
        var incomplete = Payload("x"); incomplete.Remove(InstallEngine.SetupFile);
        Assert.Throws<IOException>(() => InstallEngine.Install(Path.Combine(folder, InstallEngine.BundleName), incomplete, () => { }));
        Assert.Empty(Directory.GetFileSystemEntries(folder));
    }

    [Fact]
    public void UpdaterRefusesAManifestThatDoesNotVerify()
    {
        var manifest = Path.Combine(Fixture.Folder(), "update.jwt");
        File.WriteAllText(manifest, "eyJhbGciOiJSUzI1NiJ9.eyJwdXJwb3NlIjoidXBkYXRlIn0.c2lnbmF0dXJl");
        int code = -1;
        var updater = new Thread(() => code = Valrirex.Updater.Program.Main(new[] { manifest }));
        updater.SetApartmentState(ApartmentState.STA); updater.Start();
        // The refusal is shown in a message box; the test closes it as the user would.
        Form box = null;
        for (int i = 0; i < 200 && box == null; i++) { Thread.Sleep(50); box = Application.OpenForms.Cast<Form>().FirstOrDefault(); }
        Assert.NotNull(box);
        Assert.Equal("VALRIREX update", box.Text);
        box.Invoke(new Action(box.Close));
        Assert.True(updater.Join(10000));
        Assert.Equal(1, code);
    }
}
