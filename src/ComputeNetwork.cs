/*
 * Works out which operational datacentres can reach each other, and groups reachable ones into
 * clusters that can train together. Update recomputes at most once every 2 seconds of real time,
 * unless it is forced or MarkDirty was called. Compute then rebuilds the shared links and clusters
 * lists from scratch: it evaluates every pair of datacentres and merges in-range pairs with
 * union-find. Each online datacentre's clusterId is set to its cluster's index in Clusters, which
 * ClusterOf depends on.
 */
using System.Collections.Generic;
using System.Linq;

namespace KSPAICorp
{
    /// A pairwise connection between two datacentres, with its distance and state.
    public class DatacentreLink
    {
        /// <summary>
        /// a always comes earlier than b in the operational list, and each unordered pair appears
        /// once.
        /// </summary>
        public DatacentreRecord a;
        public DatacentreRecord b;
        /// <summary>
        /// The distance stays positive infinity when either position is unknown.
        /// </summary>
        public double distance;
        public LinkStatus status;
    }

    /// A connected group of datacentres that can train together.
    public class ComputeCluster
    {
        /// <summary>
        /// The id equals the cluster's index in NetworkService.Clusters; Name shows it 1-based.
        /// </summary>
        public int id;
        public readonly List<DatacentreRecord> members = new List<DatacentreRecord>();

        public int GpuCount
        {
            // Totals are summed from the member records on every read, so they follow changes to
            // those records without a recompute.
            get { return members.Sum(delegate(DatacentreRecord m) { return m.GpuCount; }); }
        }

        public double VramGB
        {
            get { return members.Sum(delegate(DatacentreRecord m) { return m.VramGB; }); }
        }

        public double TrainingTFlops
        {
            get { return members.Sum(delegate(DatacentreRecord m) { return m.TrainingTFlops; }); }
        }

        public string Name
        {
            get
            {
                // Body names are deduplicated in order of first appearance. For example, three
                // members on two bodies list two names.
                List<string> bodies = members.Select(delegate(DatacentreRecord m) { return m.bodyName; }).Distinct().ToList();
                return "Cluster " + (id + 1) + " (" + string.Join(" / ", bodies.ToArray()) + ")";
            }
        }
    }

    /// Connectivity between connected datacentres: range + connector links, and the clusters
    /// (connected groups) a run can draw VRAM and compute from.
    public static class NetworkService
    {
        /// <summary>
        /// These lists are cleared and refilled in place, so references obtained through Links and
        /// Clusters always show the latest computation.
        /// </summary>
        static readonly List<DatacentreLink> links = new List<DatacentreLink>();
        static readonly List<ComputeCluster> clusters = new List<ComputeCluster>();
        static double lastComputeRealtime = -1;
        static bool dirty = true;

        public static IList<DatacentreLink> Links { get { return links; } }
        public static IList<ComputeCluster> Clusters { get { return clusters; } }

        public static void MarkDirty() { dirty = true; }

        public static void Update(CompanyState company, AICorpSettings settings, bool force = false)
        {
            // A null company empties both lists at once, without applying the throttle.
            if (company == null) { links.Clear(); clusters.Clear(); return; }
            float now = UnityEngine.Time.realtimeSinceStartup;
            // For example, with nothing marked dirty, a call at 10.0 s recomputes, a call at 11.5
            // s is skipped, and a call at 12.1 s recomputes again.
            if (!force && !dirty && now - lastComputeRealtime < 2.0) return;
            lastComputeRealtime = now;
            dirty = false;
            Compute(company, settings);
        }

        static void Compute(CompanyState company, AICorpSettings settings)
        {
            links.Clear();
            clusters.Clear();
            double range = settings.EffectiveRangeMetres;
            // Only operational records take part, and only their clusterId is reset before
            // clusters are rebuilt.
            List<DatacentreRecord> nodes = company.datacentres.Where(delegate(DatacentreRecord d) { return d.IsOperational; }).ToList();
            foreach (DatacentreRecord d in nodes) d.clusterId = -1;

            // Pairwise link evaluation and union-find for clusters.
            Dictionary<DatacentreRecord, DatacentreRecord> parent = new Dictionary<DatacentreRecord, DatacentreRecord>();
            // find is declared first so the delegate can call itself. Each lookup points every
            // visited node straight at its root, which keeps later lookups short.
            System.Func<DatacentreRecord, DatacentreRecord> find = null;
            find = delegate(DatacentreRecord x)
            {
                DatacentreRecord p = parent[x];
                if (p == x) return x;
                DatacentreRecord root = find(p);
                parent[x] = root;
                return root;
            };
            foreach (DatacentreRecord d in nodes) parent[d] = d;

            for (int i = 0; i < nodes.Count; i++)
            {
                // Starting j at i + 1 evaluates each pair once, so n nodes give n(n-1)/2 links;
                // for example, 4 nodes give 6.
                for (int j = i + 1; j < nodes.Count; j++)
                {
                    DatacentreRecord a = nodes[i], b = nodes[j];
                    var link = new DatacentreLink { a = a, b = b, distance = double.PositiveInfinity };
                    if (a.positionValid && b.positionValid) link.distance = (a.worldPosition - b.worldPosition).magnitude;
                    // Conditions are checked in priority order, and the first failure sets the
                    // status. For example, a pair that is both offline and out of range reports
                    // Offline.
                    if (!a.positionValid || !b.positionValid) link.status = LinkStatus.PositionUnknown;
                    else if (!a.IsOnline || !b.IsOnline) link.status = LinkStatus.Offline;
                    else if (!a.hasConnector || !a.connectorEnabled || !b.hasConnector || !b.connectorEnabled) link.status = LinkStatus.NoConnector;
                    else if (link.distance > range) link.status = LinkStatus.OutOfRange;
                    else link.status = LinkStatus.InRange;
                    links.Add(link);
                    // Only InRange pairs are merged, and merges chain. If A–B and B–C are in
                    // range, A, B and C form one cluster even when A–C is out of range.
                    if (link.status == LinkStatus.InRange)
                        parent[find(a)] = find(b);
                }
            }

            // Build clusters from union-find components (online nodes only).
            Dictionary<DatacentreRecord, ComputeCluster> byRoot = new Dictionary<DatacentreRecord, ComputeCluster>();
            // Operational but offline records still appear in links, marked Offline, but they join
            // no cluster and keep clusterId -1.
            foreach (DatacentreRecord d in nodes.Where(delegate(DatacentreRecord x) { return x.IsOnline; }))
            {
                DatacentreRecord root = find(d);
                ComputeCluster c;
                if (!byRoot.TryGetValue(root, out c))
                {
                    // Clusters are numbered in creation order, so each id matches its index in the
                    // list.
                    c = new ComputeCluster { id = clusters.Count };
                    byRoot[root] = c;
                    clusters.Add(c);
                }
                c.members.Add(d);
                d.clusterId = c.id;
            }
        }

        public static ComputeCluster ClusterOf(DatacentreRecord d)
        {
            // The bounds check means a record that has no cluster, or an id beyond the current
            // list, gives null instead of throwing.
            return d == null || d.clusterId < 0 || d.clusterId >= clusters.Count ? null : clusters[d.clusterId];
        }

        public static IEnumerable<DatacentreLink> LinksFor(DatacentreRecord d)
        {
            // This is a linear scan over all links, returning those where the record is at either
            // end.
            return links.Where(delegate(DatacentreLink l) { return l.a == d || l.b == d; });
        }

        public static string StatusText(LinkStatus s)
        {
            switch (s)
            {
                case LinkStatus.InRange: return "Connected";
                case LinkStatus.OutOfRange: return "Out of range";
                case LinkStatus.NoConnector: return "No connector";
                case LinkStatus.Offline: return "Offline";
                // The default covers PositionUnknown as well as any other unlisted status.
                default: return "Position unknown";
            }
        }

        /// Human-readable description of a vessel's connectivity for the Datacentre Node window:
        /// the cluster it can train as, plus how many other datacentres are linked in that cluster.
        public static string DescribeClusterForVessel(Vessel v)
        {
            AICorpScenario scn = AICorpScenario.Instance;
            if (scn == null || scn.Company == null || v == null) return "-";
            // Only an Active record for this vessel counts as its datacentre.
            DatacentreRecord rec = scn.Company.datacentres
                .FirstOrDefault(delegate(DatacentreRecord d) { return d.vesselId == v.id && d.lifecycle == DatacentreLifecycle.Active; });
            if (rec == null) return "Not a connected datacentre";
            // When networking is unavailable, the message distinguishes a record that is online
            // with its link turned off from one that is offline.
            if (!rec.CanNetwork) return rec.IsOnline ? "Link disabled" : "Datacentre offline";
            ComputeCluster c = ClusterOf(rec);
            if (c == null) return "-";
            int others = c.members.Count - 1;
            // A cluster holding only this datacentre reports that none are in range.
            return others <= 0 ? "No datacentres in range" : "Linked with " + others + " datacentre" + (others == 1 ? "" : "s");
        }
    }
}
