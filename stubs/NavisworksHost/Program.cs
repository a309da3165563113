// STAND-IN: a plain host in place of Navisworks Manage 2027. It opens a stand-in model file as the
// active document, shows a main window with one button per [Plugin] AddInPlugin found in the add-in
// assemblies it is given, runs Execute() on a click, lists the document's saved viewpoints and
// selection sets, and raises Gui.Closed when it closes. Nothing is rendered.
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Plugins;
using Application = Autodesk.Navisworks.Api.Application;

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        if (args.Length < 2) { Console.Error.WriteLine("Usage: NavisworksHost.exe MODEL.xml ADDIN.dll [ADDIN.dll ...]"); return 2; }
        var document = Application.Open(args[0]);
        var form = new Form { Text = "Navisworks Manage 2027 (stand-in) - " + document.FileName, Width = 720, Height = 480 };
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(8) };
        var results = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        foreach (var type in args.Skip(1).SelectMany(file => Assembly.LoadFrom(file).GetTypes()))
        {
            var plugin = type.GetCustomAttribute<PluginAttribute>();
            if (plugin == null || type.IsAbstract || !typeof(AddInPlugin).IsAssignableFrom(type)) continue;
            var button = new Button { Text = plugin.DisplayName, AutoSize = true };
            button.Click += delegate { ((AddInPlugin)Activator.CreateInstance(type)).Execute(); Show(document, results); };
            buttons.Controls.Add(button);
        }
        form.Shown += delegate { Show(document, results); };
        form.FormClosed += delegate
        {
            // An add-in's failure while closing is reported, as the host would, without stopping the close.
            try { Application.Gui.RaiseClosed(); } catch (Exception error) { Console.Error.WriteLine("Closed handler failed: " + error.Message); }
        };
        form.Controls.Add(results); form.Controls.Add(buttons);
        Application.Gui.MainWindow = form;
        System.Windows.Forms.Application.Run(form);
        return 0;
    }

    static void Show(Document document, TextBox results)
    {
        results.Text = "Current view: " + document.CurrentViewpoint.CreateCopy().Box + "\r\nSelected items: " + document.CurrentSelection.SelectedItems.Count
            + "\r\nSaved viewpoints:" + Tree(document.SavedViewpoints.RootItem, "\r\n  ") + "\r\nSelection sets:" + Tree(document.SelectionSets.RootItem, "\r\n  ");
    }

    static string Tree(GroupItem group, string indent)
    {
        return string.Concat(group.Children.Select(item => indent + item.DisplayName
            + (item is SavedViewpoint ? " " + ((SavedViewpoint)item).Viewpoint.Box : item is SelectionSet ? " (" + ((SelectionSet)item).ExplicitModelItems.Count + " items)" : "")
            + (item is GroupItem ? Tree((GroupItem)item, indent + "  ") : "")));
    }
}
