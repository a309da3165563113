// STAND-IN: a plain replacement for the Navisworks Manage 2027 API (Autodesk.Navisworks.Api), which
// only exists inside the Windows host program. It holds just the members the add-in, the stand-in
// host and the tests call, written from those calls. Documents come from the XML model files read by
// ModelFile.cs; nothing here renders, and sign-in is not rebuilt.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Navisworks.Api.DocumentParts;

namespace Autodesk.Navisworks.Api
{
    public static class Application
    {
        /// <summary>
        /// The setter is public here so tests and ModelFile can set the document; in the Navisworks
        /// API ActiveDocument is read-only.
        /// </summary>
        public static Document ActiveDocument { get; set; }
        public static readonly ApplicationGui Gui = new ApplicationGui();
        /// <summary>Reads a stand-in model file and makes it the active document.</summary>
        public static Document Open(string file) { return ActiveDocument = ModelFile.Read(file); }
    }

    public sealed class ApplicationGui
    {
        public IWin32Window MainWindow { get; set; }
        /// <summary>Autodesk sign-in is not rebuilt: nobody is signed in unless a test sets this.</summary>
        public string SignInUserId { get; set; }
        public event EventHandler Closed, SignedOut;
        public void RaiseClosed() { if (Closed != null) Closed(this, EventArgs.Empty); }
    }

    public sealed class Document
    {
        public string FileName { get; internal set; }
        public Units Units { get; internal set; }
        public DocumentModels Models { get; } = new DocumentModels();
        public DocumentCurrentSelection CurrentSelection { get; } = new DocumentCurrentSelection();
        public DocumentSavedViewpoints SavedViewpoints { get; } = new DocumentSavedViewpoints();
        public DocumentSelectionSets SelectionSets { get; } = new DocumentSelectionSets();
        public DocumentCurrentViewpoint CurrentViewpoint { get; } = new DocumentCurrentViewpoint();
    }

    public sealed class Model
    {
        public string FileName { get; internal set; }
        public ModelItem RootItem { get; internal set; }
    }

    public sealed class ModelItem
    {
        internal readonly List<ModelItem> children = new List<ModelItem>();
        internal readonly List<PropertyCategory> categories = new List<PropertyCategory>();
        internal BoundingBox3D geometry;
        public string DisplayName { get; internal set; }
        public ModelItem Parent { get; internal set; }
        public Model Model { get; internal set; }
        public Guid InstanceGuid { get; internal set; }
        public IEnumerable<ModelItem> Children { get { return children; } }
        public IEnumerable<PropertyCategory> PropertyCategories { get { return categories; } }
        public bool HasGeometry { get { return geometry != null; } }
        /// <summary>From the item itself up to its model's root item.</summary>
        public IEnumerable<ModelItem> AncestorsAndSelf { get { for (var item = this; item != null; item = item.Parent) yield return item; } }
        public IEnumerable<ModelItem> DescendantsAndSelf { get { yield return this; foreach (var child in children) foreach (var item in child.DescendantsAndSelf) yield return item; } }
        /// <summary>The union of the item's own geometry and its descendants'; empty when there is none.</summary>
        public BoundingBox3D BoundingBox() { return DescendantsAndSelf.Where(i => i.geometry != null).Aggregate(new BoundingBox3D(), (box, i) => box.Extend(i.geometry)); }
    }

    public class ModelItemCollection : IEnumerable<ModelItem>
    {
        readonly List<ModelItem> items = new List<ModelItem>();
        public ModelItemCollection() { }
        public ModelItemCollection(IEnumerable<ModelItem> items) { this.items.AddRange(items); }
        public int Count { get { return items.Count; } }
        public void Add(ModelItem item) { items.Add(item); }
        public IEnumerator<ModelItem> GetEnumerator() { return items.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class PropertyCategory
    {
        internal readonly List<DataProperty> properties = new List<DataProperty>();
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public IEnumerable<DataProperty> Properties { get { return properties; } }
    }

    public sealed class DataProperty
    {
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public VariantData Value { get; internal set; }
    }

    public enum VariantDataType { Boolean, Int32, Double, DoubleLength, DoubleArea, DoubleVolume, DoubleAngle, DisplayString }

    /// <summary>A typed property value; lengths, areas and volumes are in the document's units.</summary>
    public sealed class VariantData
    {
        readonly object value;
        public VariantData(VariantDataType type, object value) { DataType = type; this.value = value; }
        public VariantDataType DataType { get; private set; }
        public bool IsDisplayString { get { return DataType == VariantDataType.DisplayString; } }
        public bool IsDoubleLength { get { return DataType == VariantDataType.DoubleLength; } }
        public bool IsDoubleArea { get { return DataType == VariantDataType.DoubleArea; } }
        public bool IsDoubleVolume { get { return DataType == VariantDataType.DoubleVolume; } }
        public bool IsDoubleAngle { get { return DataType == VariantDataType.DoubleAngle; } }
        public bool IsDouble { get { return DataType == VariantDataType.Double; } }
        public bool IsInt32 { get { return DataType == VariantDataType.Int32; } }
        public string ToDisplayString() { return Typed<string>(VariantDataType.DisplayString); }
        public double ToDoubleLength() { return Typed<double>(VariantDataType.DoubleLength); }
        public double ToDoubleArea() { return Typed<double>(VariantDataType.DoubleArea); }
        public double ToDoubleVolume() { return Typed<double>(VariantDataType.DoubleVolume); }
        public double ToDoubleAngle() { return Typed<double>(VariantDataType.DoubleAngle); }
        public double ToDouble() { return Typed<double>(VariantDataType.Double); }
        public int ToInt32() { return Typed<int>(VariantDataType.Int32); }
        T Typed<T>(VariantDataType type) { if (DataType != type) throw new InvalidOperationException("The value is " + DataType + ", not " + type + "."); return (T)value; }
        /// <summary>"Type:value", for example "DoubleLength:6000" or "Boolean:True".</summary>
        public override string ToString() { return DataType + ":" + Convert.ToString(value, CultureInfo.InvariantCulture); }
    }

    public sealed class Point3D
    {
        public Point3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }
        public override string ToString() { return string.Format(CultureInfo.InvariantCulture, "({0},{1},{2})", X, Y, Z); }
    }

    public sealed class BoundingBox3D
    {
        /// <summary>An empty box.</summary>
        public BoundingBox3D() { }
        public BoundingBox3D(Point3D min, Point3D max) { Min = min; Max = max; }
        public Point3D Min { get; private set; }
        public Point3D Max { get; private set; }
        public bool IsEmpty { get { return Min == null; } }
        public BoundingBox3D Extend(BoundingBox3D other)
        {
            if (other.IsEmpty) return this; if (IsEmpty) return other;
            return new BoundingBox3D(new Point3D(Math.Min(Min.X, other.Min.X), Math.Min(Min.Y, other.Min.Y), Math.Min(Min.Z, other.Min.Z)),
                new Point3D(Math.Max(Max.X, other.Max.X), Math.Max(Max.Y, other.Max.Y), Math.Max(Max.Z, other.Max.Z)));
        }
        public override string ToString() { return IsEmpty ? "(empty)" : Min + "-" + Max; }
    }

    /// <summary>
    /// This enum has only five units, while the Navisworks Units enum has more, such as yards and
    /// kilometres. Any unit outside this list would fall to the factor 1 in Metres.
    /// </summary>
    public enum Units { Meters, Centimeters, Millimeters, Feet, Inches }

    public static class UnitConversion
    {
        static double Metres(Units unit)
        {
            switch (unit) { case Units.Centimeters: return 0.01; case Units.Millimeters: return 0.001; case Units.Feet: return 0.3048; case Units.Inches: return 0.0254; default: return 1; }
        }
        /// <summary>The factor that turns a value in one unit into the other, e.g. 0.001 from millimetres to metres.</summary>
        public static double ScaleFactor(Units from, Units to) { return Metres(from) / Metres(to); }
    }

    public sealed class Viewpoint
    {
        /// <summary>The box the camera is zoomed to.</summary>
        public BoundingBox3D Box { get; private set; } = new BoundingBox3D();
        /// <summary>
        /// Here the box is only stored; nothing is rendered and no camera moves, whereas the
        /// Navisworks viewpoint positions its camera to frame the box.
        /// </summary>
        public void ZoomBox(BoundingBox3D box) { Box = box; }
        public Viewpoint CreateCopy() { return new Viewpoint { Box = Box }; }
    }

    public abstract class SavedItem
    {
        public string DisplayName { get; set; }
        internal abstract SavedItem Copy();
    }

    public abstract class GroupItem : SavedItem
    {
        internal readonly List<SavedItem> children = new List<SavedItem>();
        public IEnumerable<SavedItem> Children { get { return children; } }
        protected T CopyInto<T>(T copy) where T : GroupItem { copy.DisplayName = DisplayName; copy.children.AddRange(children.Select(c => c.Copy())); return copy; }
    }

    public class FolderItem : GroupItem { internal override SavedItem Copy() { return CopyInto(new FolderItem()); } }

    public class SavedViewpoint : SavedItem
    {
        public SavedViewpoint(Viewpoint viewpoint) { Viewpoint = viewpoint.CreateCopy(); }
        public Viewpoint Viewpoint { get; private set; }
        internal override SavedItem Copy() { return new SavedViewpoint(Viewpoint) { DisplayName = DisplayName }; }
    }

    public class SelectionSet : SavedItem
    {
        public SelectionSet(ModelItemCollection items) { ExplicitModelItems = new ModelItemCollection(items); }
        public ModelItemCollection ExplicitModelItems { get; private set; }
        internal override SavedItem Copy() { return new SelectionSet(ExplicitModelItems) { DisplayName = DisplayName }; }
    }
}

namespace Autodesk.Navisworks.Api.DocumentParts
{
    public sealed class DocumentModels : IEnumerable<Model>
    {
        internal readonly List<Model> models = new List<Model>();
        public int Count { get { return models.Count; } }
        public Model this[int index] { get { return models[index]; } }
        public IEnumerator<Model> GetEnumerator() { return models.GetEnumerator(); }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetEnumerator(); }
    }

    public sealed class DocumentCurrentSelection
    {
        public ModelItemCollection SelectedItems { get; } = new ModelItemCollection();
    }

    /// <summary>Saved items are stored as copies, as in the host: the caller's object is not kept.</summary>
    public abstract class DocumentSavedItems
    {
        public FolderItem RootItem { get; } = new FolderItem();
        public void AddCopy(SavedItem item) { RootItem.children.Add(item.Copy()); }
        public void AddCopy(GroupItem parent, SavedItem item) { parent.children.Add(item.Copy()); }
    }

    public sealed class DocumentSavedViewpoints : DocumentSavedItems { }

    public sealed class DocumentSelectionSets : DocumentSavedItems { }

    public sealed class DocumentCurrentViewpoint
    {
        internal Viewpoint current = new Viewpoint();
        public Viewpoint CreateCopy() { return current.CreateCopy(); }
        public void CopyFrom(Viewpoint viewpoint) { current = viewpoint.CreateCopy(); }
    }
}

namespace Autodesk.Navisworks.Api.Plugins
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginAttribute : Attribute
    {
        /// <summary>
        /// The name and developer ID are dropped in this stub, so no property exposes them, unlike
        /// the Navisworks attribute, which keeps both.
        /// </summary>
        public PluginAttribute(string name, string developerId) { }
        public string DisplayName { get; set; }
        public string ToolTip { get; set; }
    }

    public abstract class AddInPlugin
    {
        public abstract int Execute(params string[] parameters);
    }
}
