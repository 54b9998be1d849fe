/*
 * Builds the list of places a job can run and draws it as a single-choice list. Options lists
 * linked clusters first, ordered by running TFLOPS, and then each operational datacentre. Draw
 * rebuilds that list on every pass and keeps the picker's mode and id pointing at one of its
 * entries. GpuMix and Describe turn datacentres into display text.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace KSPAICorp
{
    public class LocationOption
    {
        public JobTargetMode mode;
        public string id;
        public string label;
        public string detail;
        public bool online;
    }

    /// <summary>A simple single-select picker over operational datacentres and clusters.</summary>
    public class LocationPicker
    {
        public JobTargetMode mode;
        public string id;

        public static List<LocationOption> Options(CompanyState c)
        {
            var list = new List<LocationOption>();
            // Only clusters with two or more members are listed, largest running compute first. A
            // lone datacentre appears only in the per-datacentre list below.
            foreach (var cl in NetworkService.Clusters.Where(x => x.members.Count > 1)
                         .OrderByDescending(x => x.members.Sum(m => m.RunningTFlops)))
            {
                // A cluster takes the controller id of its earliest-registered member, so the same
                // id can also appear as a datacentre entry. Entries are therefore matched by mode
                // as well as id.
                list.Add(new LocationOption
                {
                    mode = JobTargetMode.Cluster,
                    id = cl.members.OrderBy(m => m.registeredUT).First().controllerId,
                    label = "Cluster: " + string.Join(" + ", cl.members.Select(m => m.name).ToArray()),
                    detail = cl.members.Count + " datacentres • " +
                             cl.members.Sum(m => m.RunningGpuCount) + " running GPUs (" + GpuMix(cl.members) +
                             ") • " + Fmt.TFlops(cl.members.Sum(m => m.RunningTFlops)) +
                             " • " + Fmt.VramGB(cl.members.Sum(m => m.RunningVramGB)),
                    online = true
                });
            }
            // Operational datacentres that are offline or have no running GPUs are still listed,
            // but they are marked not online, so Draw's default prefers another entry.
            foreach (var d in c.datacentres.Where(x => x.IsOperational))
            {
                list.Add(new LocationOption
                {
                    mode = JobTargetMode.Datacentre,
                    id = d.controllerId,
                    label = d.name,
                    detail = d.bodyName + " • " + (d.IsOnline
                        ? d.RunningGpuCount + " running GPUs (" + GpuMix(new[] { d }) + ") • " + Fmt.TFlops(d.RunningTFlops)
                        : d.StatusText),
                    online = d.IsOnline && d.RunningGpuCount > 0
                });
            }
            return list;
        }

        /// <summary>Human-readable GPU list for a set of datacentres ("4× RTX 6000 Ada, 2× H100").</summary>
        public static string GpuMix(IEnumerable<DatacentreRecord> dcs)
        {
            // Counts GPUs only on running hardware and groups them by display name, with the
            // GeForce and NVIDIA prefixes removed. For example, two running servers of 4 GPUs each
            // with the same GPU name give a single entry "8× name".
            var groups = dcs.SelectMany(d => d.RunningHardware)
                .Where(h => h.Spec != null && h.Spec.Gpu != null)
                .GroupBy(h => h.Spec.Gpu.displayName)
                .Select(g => g.Sum(h => h.Spec.TotalGpus) + "× " + g.Key.Replace("GeForce ", "").Replace("NVIDIA ", ""))
                .ToArray();
            return groups.Length > 0 ? string.Join(", ", groups) : "none";
        }

        public static string Describe(CompanyState c, JobTargetMode mode, string id)
        {
            var dc = c.FindDatacentre(id);
            // An unknown id gives "?" instead of failing.
            if (dc == null) return "?";
            return mode == JobTargetMode.Cluster ? "cluster of '" + dc.name + "'" : "'" + dc.name + "'";
        }

        /// <returns>True if the selection changed.</returns>
        public bool Draw(CompanyState c)
        {
            var opts = Options(c);
            if (opts.Count == 0)
            {
                GUILayout.Label("No datacentres yet — connect one in the Possible Connections tab.", UIKit.Warn);
                return false;
            }
            // If nothing is chosen yet, or the chosen entry is no longer offered, the first online
            // option is taken, or else the first option. This automatic choice is not reported as
            // a change.
            if (id == null || !opts.Any(o => o.id == id && o.mode == mode))
            {
                var first = opts.FirstOrDefault(o => o.online) ?? opts[0];
                mode = first.mode;
                id = first.id;
            }
            bool changed = false;
            foreach (var o in opts)
            {
                bool sel = o.id == id && o.mode == mode;
                GUILayout.BeginHorizontal();
                // Toggle also returns true for the row that is already selected, so the !sel check
                // means only a click on a different row changes the selection.
                if (GUILayout.Toggle(sel, " " + o.label, UIKit.Toggle, GUILayout.Width(430)) && !sel)
                {
                    mode = o.mode;
                    id = o.id;
                    changed = true;
                }
                GUILayout.Label(o.detail, o.online ? UIKit.Small : UIKit.Muted);
                GUILayout.EndHorizontal();
            }
            return changed;
        }
    }
}
