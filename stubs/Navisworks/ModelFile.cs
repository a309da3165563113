// STAND-IN: reads the Navisworks stand-in's own plain XML model format into a Document, in place of
// the host's NWD/NWC/RVT readers. The format:
//   <document file="Corridor.nwd" units="Millimeters">          file is optional (default: the path read)
//     <model file="C:\Projects\Services.rvt">                   the root item is named after the file
//       <item name="Pipes">                                      any depth of items
//         <item name="Pipe [1001]" guid="..." selected="true">  guid and selected are optional
//           <c n="Dimensions"><p n="Length" t="DoubleLength" v="2000"/></c>   property categories
//           <item name="Solid" box="minX minY minZ maxX maxY maxZ"/>          geometry, in document units
// A property's t is a VariantDataType name; its v is invariant text.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Autodesk.Navisworks.Api
{
    public static class ModelFile
    {
        public static Document Read(string file)
        {
            var root = XDocument.Load(file).Root;
            var document = new Document { FileName = (string)root.Attribute("file") ?? Path.GetFullPath(file), Units = (Units)Enum.Parse(typeof(Units), (string)root.Attribute("units") ?? "Meters") };
            foreach (var element in root.Elements("model"))
            {
                string name = (string)element.Attribute("file");
                var model = new Model { FileName = name };
                model.RootItem = Item(document, model, null, element, Path.GetFileName(name.Replace('\\', '/')));
                document.Models.models.Add(model);
            }
            var all = document.Models.Select(m => m.RootItem.BoundingBox()).Aggregate(new BoundingBox3D(), (box, next) => box.Extend(next));
            document.CurrentViewpoint.current.ZoomBox(all);
            return document;
        }

        static ModelItem Item(Document document, Model model, ModelItem parent, XElement element, string name)
        {
            var item = new ModelItem { DisplayName = name, Parent = parent, Model = model, InstanceGuid = element.Attribute("guid") == null ? Guid.Empty : new Guid((string)element.Attribute("guid")) };
            var box = (string)element.Attribute("box");
            if (box != null)
            {
                var v = box.Split((char[])null, StringSplitOptions.RemoveEmptyEntries).Select(x => double.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                item.geometry = new BoundingBox3D(new Point3D(v[0], v[1], v[2]), new Point3D(v[3], v[4], v[5]));
            }
            foreach (var c in element.Elements("c"))
            {
                var category = new PropertyCategory { Name = (string)c.Attribute("n"), DisplayName = (string)c.Attribute("n") };
                foreach (var p in c.Elements("p"))
                    category.properties.Add(new DataProperty { Name = (string)p.Attribute("n"), DisplayName = (string)p.Attribute("n"), Value = Value((string)p.Attribute("t"), (string)p.Attribute("v")) });
                item.categories.Add(category);
            }
            if ((bool?)element.Attribute("selected") == true) document.CurrentSelection.SelectedItems.Add(item);
            foreach (var child in element.Elements("item")) item.children.Add(Item(document, model, item, child, (string)child.Attribute("name")));
            return item;
        }

        static VariantData Value(string type, string text)
        {
            var kind = (VariantDataType)Enum.Parse(typeof(VariantDataType), type);
            switch (kind)
            {
                case VariantDataType.DisplayString: return new VariantData(kind, text);
                case VariantDataType.Boolean: return new VariantData(kind, bool.Parse(text));
                case VariantDataType.Int32: return new VariantData(kind, int.Parse(text, CultureInfo.InvariantCulture));
                default: return new VariantData(kind, double.Parse(text, CultureInfo.InvariantCulture));
            }
        }
    }
}
