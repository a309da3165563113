/*
 * Plain data holders for the analysis: a category with an optional element count, a numeric
 * quantity, one extracted element with its properties and values, and a result that gathers
 * elements for a document and scope. The only logic is display text and a creation stamp.
 */
using System;
using System.Collections.Generic;
namespace Elteza.ServiceAnalysis {
 /// <summary>
 /// ToString adds the count only when Count has a value, using the current culture's grouping. For
 /// example, 12345 shows as "Name — 12,345 elements".
 /// </summary>
 public class CategoryInfo { public string Name{get;set;} public int? Count{get;set;} public bool Mep{get;set;} public string Disciplines{get{return CategoryPresets.Describe(CategoryPresets.Classify(Name));}} public override string ToString(){return Name+(Count.HasValue?" — "+Count.Value.ToString("N0")+" elements":"");} }
 public class NumericQuantity { public string Category,Property,SourceText,Unit,DataType; public double? Value; }
 public class QuantityElement { public string Id,SourceElementId,Category,Name,Family,Type,Source,Path,Level,System,Size,LengthProperty,AreaProperty,VolumeProperty,Weight; public double? LengthM,AreaM2,VolumeM3; public string ModelKey,SystemName,SystemType,SystemClassification,Section,SizeSource,QuantityStatus,PipeCalculationStatus; public double? PipeCapacityM3,PipeMaterialM3,PipeOuterM3; public List<ExportProperty> Properties=new List<ExportProperty>(); public List<NumericQuantity> Values=new List<NumericQuantity>(); }
 /// <summary>
 /// CreatedUtc is stamped in round-trip ISO 8601 form when the object is constructed.
 /// </summary>
 public class QuantityResult { public string CreatedUtc=DateTime.UtcNow.ToString("o"),Document,Scope; public bool PipeCalculations; public List<string> SelectedCategories=new List<string>(); public List<QuantityElement> Elements=new List<QuantityElement>(); }
}
