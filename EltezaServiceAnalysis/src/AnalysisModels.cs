/*
 * Holds the data contracts for one analysis run. A Session carries the Options and the input
 * Services. Analyzer fills the Session's Detections, ReviewGroups and Segments from those
 * Services, and later links them back by Id strings. Options.Validate is the guard that Analyze
 * calls before it clears and rebuilds the results.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Collections.Generic;

namespace Elteza.ServiceAnalysis
{
    [DataContract]
    public class Service
    {
        /// <summary>
        /// All of these are plain strings, Size and Weight included. Analyzer compares Kind,
        /// System, Size and Orientation by exact text, so "100" and "100mm" count as different
        /// sizes.
        /// </summary>
        [DataMember] public string Id, Path, Source, Name, Kind, Category, System, Size, Level, Zone, Orientation, GeometryQuality, LengthSource, Weight;
        [DataMember] public double? LengthM;
        [DataMember] public V Min, Max;
        [DataMember] public bool Fitting;
        [DataMember] public List<PropertyValue> Properties = new List<PropertyValue>();
        /// <summary>
        /// Computed on every read from Min and Max. It has no DataMember, so it is never
        /// serialized.
        /// </summary>
        public V Center { get { return (Min + Max) * 0.5; } }
    }

    [DataContract]
    public class Options
    {
        /// <summary>
        /// GroupM is both the clustering distance for detections and the station window in
        /// NearStation. ElevationM and ArrangementM set the bucket widths used in segment
        /// signatures. Validate requires all five of these values to be finite and above zero.
        /// </summary>
        [DataMember] public double GroupM = 0.3, ElevationM = 0.05, ArrangementM = 0.05, MinSegmentM = 0.001, ContextM = 2.0;
        /// <summary>
        /// Axis picks the station direction for segments and must be 0, 1 or 2. Validate only
        /// checks that MaxServices is at least 1.
        /// </summary>
        [DataMember] public int Axis = 0, MaxServices = 100000;
        [DataMember] public bool SelectionOnly = true;
        [DataMember] public string Area = "Selected area", LevelFilter = "", ZoneFilter = "";
        /// <summary>
        /// These corridor limits must be set together or left null together. When they are null,
        /// Analyze uses the extent of each zone and level group instead.
        /// </summary>
        [DataMember] public double? StartM, EndM;
        /// <summary>
        /// Validate needs all six keys to be present with non-null arrays. An empty array still
        /// passes.
        /// </summary>
        [DataMember] public Dictionary<string, string[]> Map = new Dictionary<string, string[]>{
            {"Length",new[]{"Dimensions|Length","Dimensions|Duct Length","Length"}},{"Size",new[]{"Dimensions|Size","Size","Diameter"}},
            {"System",new[]{"Mechanical|System Type","System Type","System Classification","System Name","Service"}},
            {"Level",new[]{"Constraints|Reference Level","Constraints|Level","Reference Level","Level","Base Level"}},
            {"Zone",new[]{"Zone","Room","Room Name","Space","Area"}},{"Weight",new[]{"Weight","Mass","Vic_Weight"}}};
        /// <summary>
        /// Throws ArgumentException on the first rule that fails. For example, StartM 5 with EndM 5
        /// fails, because the end must be strictly greater than the start.
        /// </summary>
        public void Validate()
        {
            double[] positive = {GroupM, ElevationM, ArrangementM, ContextM, MinSegmentM};
            // The explicit NaN checks are needed because v <= 0 is false for NaN, so a NaN value
            // would otherwise pass.
            if (Array.Exists(positive, v => v <= 0 || double.IsNaN(v) || double.IsInfinity(v)) || MaxServices < 1 || Axis < 0 || Axis > 2) throw new ArgumentException("Tolerances, context and service limit must be finite and positive; axis must be X, Y or Z.");
            if (StartM.HasValue != EndM.HasValue || (StartM.HasValue && (EndM<=StartM || double.IsNaN(StartM.Value) || double.IsNaN(EndM.Value) || double.IsInfinity(StartM.Value) || double.IsInfinity(EndM.Value)))) throw new ArgumentException("Enter both corridor limits, with finite end greater than start.");
            if (Map == null || !Array.TrueForAll(new[]{"Length","Size","System","Level","Zone","Weight"}, k => Map.ContainsKey(k) && Map[k]!=null)) throw new ArgumentException("Settings must contain property mappings for Length, Size, System, Level, Zone and Weight.");
        }
    }

    [DataContract]
    public class Detection
    {
        /// <summary>
        /// GroupId stays null until Analyzer.Group assigns the detection to a ReviewGroup.
        /// </summary>
        [DataMember] public string Id, ServiceId, Reason, Zone, Level, GroupId;
        [DataMember] public V Point;
    }

    [DataContract]
    public class ReviewGroup
    {
        [DataMember] public string Id, Zone, Level;
        [DataMember] public V Point;
        [DataMember] public List<string> DetectionIds = new List<string>();
        /// <summary>
        /// Reasons is filled in by Analyzer.Group. Decision, Notes and Viewpoint are not touched by
        /// the analysis itself.
        /// </summary>
        [DataMember] public string Decision = "Pending", Reasons, Notes = "", Viewpoint = "";
    }

    [DataContract]
    public class Segment
    {
        [DataMember] public string Id, Zone, Level;
        [DataMember] public List<string> ServiceIds = new List<string>();
        [DataMember] public string Signature;
        /// <summary>
        /// Each holds the semicolon-joined Ids of review groups within GroupM of that end station,
        /// or an empty string if there are none.
        /// </summary>
        [DataMember] public string StartGroups, EndGroups;
        [DataMember] public double StartM, EndM;
        public double LengthM { get { return EndM - StartM; } }
    }

    [DataContract]
    public class Session
    {
        /// <summary>
        /// Combines a UTC timestamp with the first six hex characters of a new GUID. Data contract
        /// deserialization skips field initializers, so a loaded session keeps the RunId from its
        /// data.
        /// </summary>
        [DataMember] public string Document, ModelKey, RunId = DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        [DataMember] public string CreatedUtc = DateTime.UtcNow.ToString("o");
        [DataMember] public Options Options = new Options();
        [DataMember] public List<Service> Services = new List<Service>();
        [DataMember] public List<Detection> Detections = new List<Detection>();
        [DataMember] public List<ReviewGroup> Groups = new List<ReviewGroup>();
        [DataMember] public List<Segment> Segments = new List<Segment>();
        [DataMember] public List<string> Warnings = new List<string>();
    }

    /// <summary>
    /// Derives from InvalidOperationException, so handlers for that base type also catch it.
    /// </summary>
    public sealed class AccessDeniedException : InvalidOperationException
    {
        public AccessDeniedException(string text) : base(text) {}
    }
}
