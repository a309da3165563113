/*
 * Analyze runs three passes over a Session. First it places detections at the ends or centres of
 * services. Then it clusters those detections into review groups per zone and level. Finally it
 * sweeps along the chosen axis and cuts segments wherever the set of overlapping services changes.
 * Ids are built from hashes of input text, so rerunning on the same input reproduces them. The
 * cancel callback is polled inside the loops; it throws OperationCanceledException and leaves the
 * session's result lists partly filled.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;

namespace Elteza.ServiceAnalysis
{
    public static class Analyzer
    {
        /// <summary>
        /// Returns the first 16 uppercase hex characters of the SHA-256 hash of the UTF-8 bytes,
        /// which is 64 bits of the digest.
        /// </summary>
        public static string Hash(string text)
        {
            using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").Substring(0, 16);
        }
        /// <summary>
        /// Rounds v / t to the nearest whole number, with halves rounding away from zero, and
        /// writes it in invariant culture. For example, 0.12 with t 0.05 gives 2.4 and "2", and
        /// -0.13 gives "-3".
        /// </summary>
        static string Bucket(double v, double t) { return Math.Round(v / t, MidpointRounding.AwayFromZero).ToString(CultureInfo.InvariantCulture); }
        public static void Analyze(Session s, Func<bool> cancel = null)
        {
            // Clearing the old results first keeps reruns from accumulating duplicates.
            s.Options.Validate(); s.Detections.Clear(); s.Groups.Clear(); s.Segments.Clear();
            Options o = s.Options;
            foreach (Service v in s.Services)
            {
                // For Min (0,0,0) and Max (4,1,1), Longest returns 0 and half is 2. Centre minus
                // and plus the offset then places the two end detections at x 0 and x 4.
                int axis = Longest(v.Max - v.Min); double half = (v.Max - v.Min).At(axis) * 0.5;
                V offset = axis == 2 ? new V(0, 0, half) : axis == 1 ? new V(0, half, 0) : new V(half, 0, 0);
                Add(s, v, v.Fitting ? v.Center : v.Center - offset, v.Fitting ? "Fitting / geometry transition" : "Service start / configuration boundary");
                if (!v.Fitting) Add(s, v, v.Center + offset, "Service end / configuration boundary");
                // Any quality text other than this exact string adds an extra review point at the
                // centre.
                if (v.GeometryQuality != "Axis-aligned bounds inference") Add(s, v, v.Center, "Uncertain geometry / orientation review");
                if (cancel != null && cancel()) throw new OperationCanceledException();
            }
            Group(s, cancel);
            // The unit separator keeps keys distinct, so zone "A" with level "BC" never collides
            // with zone "AB" with level "C".
            foreach (var zoneLevel in s.Services.GroupBy(v => v.Zone + "\u001f" + v.Level))
            {
                List<Service> ls = zoneLevel.ToList();
                double start = o.StartM.HasValue ? o.StartM.Value : ls.Min(v => v.Min.At(o.Axis));
                double end = o.EndM.HasValue ? o.EndM.Value : ls.Max(v => v.Max.At(o.Axis));
                // Sorted by station. A true flag marks a service entering and false marks it
                // leaving.
                var events = new SortedDictionary<double, List<Tuple<Service, bool>>>();
                foreach (var v in ls) {
                    // Clips each service to the corridor. Spans shorter than MinSegmentM are
                    // skipped, including services wholly outside the corridor, where b is below a.
                    double a = Math.Max(start, v.Min.At(o.Axis)), b = Math.Min(end, v.Max.At(o.Axis));
                    if (b - a < o.MinSegmentM) continue;
                    if (!events.ContainsKey(a)) events[a] = new List<Tuple<Service, bool>>();
                    if (!events.ContainsKey(b)) events[b] = new List<Tuple<Service, bool>>();
                    events[a].Add(Tuple.Create(v, true)); events[b].Add(Tuple.Create(v, false));
                }
                var active = new Dictionary<string, Service>(); double current = start; int serial = 0;
                foreach (var e in events) {
                    // The span from the previous station is emitted only if it is long enough and
                    // at least one service covers it. current still advances afterwards, so short
                    // or empty spans are dropped rather than merged.
                    if (e.Key - current >= o.MinSegmentM && active.Count > 0) {
                        Segment segment = new Segment { Id = "SEG-" + Hash(zoneLevel.Key) + "-" + (++serial).ToString("D4"), Zone = ls[0].Zone, Level = ls[0].Level, StartM = current, EndM = e.Key };
                        segment.ServiceIds = active.Keys.OrderBy(x => x).ToList();
                        // Per-service signatures are sorted before hashing, so two spans holding
                        // the same mix of services get equal signatures whatever the dictionary
                        // order.
                        segment.Signature = Hash(string.Join(";", active.Values.Select(v => Signature(v, o)).OrderBy(x=>x)));
                        s.Segments.Add(segment);
                    }
                    // Leaving services are removed before entering ones are added, so a service
                    // ending exactly where another starts is never counted in the next span.
                    foreach (var ev in e.Value.Where(x=>!x.Item2)) active.Remove(ev.Item1.Id);
                    foreach (var ev in e.Value.Where(x=>x.Item2)) active[ev.Item1.Id] = ev.Item1;
                    current = e.Key;
                    if (cancel != null && cancel()) throw new OperationCanceledException();
                }
            }
            foreach (var zl in s.Segments.GroupBy(v => v.Zone + "\u001f" + v.Level)) {
                // Sorting by station is what allows NearStation to use a binary search.
                var groups = s.Groups.Where(g => g.Zone == zl.First().Zone && g.Level == zl.First().Level).OrderBy(g => g.Point.At(o.Axis)).ToList();
                foreach (var seg in zl) { seg.StartGroups = NearStation(groups, seg.StartM, o); seg.EndGroups = NearStation(groups, seg.EndM, o); }
            }
        }
        /// <summary>
        /// The binary search finds the first group at or beyond station minus GroupM, then the loop
        /// scans while groups stay within station plus GroupM. With GroupM 0.3 and station 10,
        /// groups at 9.6, 9.8, 10.2 and 10.4 yield only 9.8 and 10.2.
        /// </summary>
        static string NearStation(List<ReviewGroup> groups, double station, Options o) {
            int low = 0, high = groups.Count;
            while (low < high) { int mid = (low + high) / 2; if (groups[mid].Point.At(o.Axis) < station - o.GroupM) low = mid + 1; else high = mid; }
            List<string> ids = new List<string>();
            for (int i = low; i < groups.Count && groups[i].Point.At(o.Axis) <= station + o.GroupM; i++) ids.Add(groups[i].Id);
            return string.Join(";", ids);
        }
        static string Signature(Service v, Options o) {
            // With the X axis the lateral coordinate is Y; with the Y or Z axis it is X.
            double lateral = o.Axis == 0 ? v.Center.Y : v.Center.X;
            return v.Kind + "|" + v.System + "|" + v.Size + "|" + v.Orientation + "|Z" + Bucket(v.Center.Z, o.ElevationM) + "|P" + Bucket(lateral, o.ArrangementM);
        }
        /// <summary>
        /// Ties go to X first, then Y.
        /// </summary>
        public static int Longest(V v) { return v.X >= v.Y && v.X >= v.Z ? 0 : v.Y >= v.Z ? 1 : 2; }
        static void Add(Session s, Service v, V p, string reason)
        {
            // The Id depends only on the service Id and the reason, so services that share an Id
            // and a reason produce identical detection Ids.
            string id = "D-" + Hash(v.Id + "|" + reason); s.Detections.Add(new Detection { Id = id, ServiceId = v.Id, Point = p, Reason = reason, Zone = v.Zone, Level = v.Level });
        }
        /// <summary>
        /// Greedy clustering on a grid of GroupM-sized cells. A detection joins the first group in
        /// the 27 surrounding cells whose every member lies within GroupM of it; otherwise it
        /// starts a new group. Processing in Id order makes the result repeatable.
        /// </summary>
        static void Group(Session s, Func<bool> cancel)
        {
            // ToDictionary throws ArgumentException if two services share an Id.
            double tolerance = s.Options.GroupM; var services = s.Services.ToDictionary(v => v.Id);
            foreach (var zone in s.Detections.GroupBy(d => d.Zone + "\u001f" + d.Level))
            {
                var buckets = new Dictionary<string, List<ReviewGroup>>(); var members = new Dictionary<string, List<Detection>>(); var byId = new Dictionary<string, ReviewGroup>();
                foreach (var d in zone.OrderBy(d => d.Id))
                {
                    int bx = (int)Math.Floor(d.Point.X / tolerance), by = (int)Math.Floor(d.Point.Y / tolerance), bz = (int)Math.Floor(d.Point.Z / tolerance);
                    ReviewGroup found = null;
                    for (int dx=-1; dx<=1 && found==null; dx++) for (int dy=-1; dy<=1 && found==null; dy++) for (int dz=-1; dz<=1 && found==null; dz++) {
                        List<ReviewGroup> candidates; if (!buckets.TryGetValue((bx+dx)+":"+(by+dy)+":"+(bz+dz), out candidates)) continue;
                        found = candidates.FirstOrDefault(g => members[g.Id].All(m => m.Point.Distance(d.Point) <= tolerance));
                    }
                    // A new group takes its point and its grid cell from its first detection and
                    // never moves afterwards. Its Id reuses that detection's hash after the "D-"
                    // prefix.
                    if (found == null) { found = new ReviewGroup { Id = "G-" + d.Id.Substring(2), Zone = d.Zone, Level = d.Level, Point = d.Point }; s.Groups.Add(found); byId[found.Id] = found; members[found.Id] = new List<Detection>(); string key = bx+":"+by+":"+bz; if (!buckets.ContainsKey(key)) buckets[key] = new List<ReviewGroup>(); buckets[key].Add(found); }
                    found.DetectionIds.Add(d.Id); members[found.Id].Add(d); d.GroupId = found.Id; if (cancel != null && cancel()) throw new OperationCanceledException();
                }
                foreach (var item in members) {
                    ReviewGroup g = byId[item.Key]; List<Service> vs = item.Value.Select(d => services[d.ServiceId]).Distinct().ToList();
                    List<string> reasons = item.Value.Select(d => d.Reason).Distinct().ToList();
                    if (vs.Select(v => v.Kind + "|" + v.System).Distinct().Count() > 1) reasons.Add("Nearby service or system difference");
                    if (vs.Select(v => v.Size).Distinct().Count() > 1) reasons.Add("Nearby size difference");
                    if (vs.Select(v => v.Orientation).Distinct().Count() > 1) reasons.Add("Nearby orientation difference");
                    // Flags the group when the centre heights of its services span more than
                    // ElevationM.
                    if (vs.Max(v => v.Center.Z) - vs.Min(v => v.Center.Z) > s.Options.ElevationM) reasons.Add("Nearby elevation difference");
                    g.Reasons = string.Join("; ", reasons);
                }
            }
        }
    }
}
