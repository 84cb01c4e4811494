/*
 * Caches pipeline load results in two process-wide concurrent dictionaries: per-application lists
 * keyed by application id, and single pipelines keyed by raft item id. Loading a list also fills
 * the single-pipeline map, so later lookups by id reuse those results. Entries stay until an
 * invalidate method removes them. Lookups by name fall back from an application's own pipeline to
 * the global one of the same name.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;

namespace Privobex.BuildMaster.Pipelines
{
    /// <summary>
    /// Pipelines read from their rafts, kept until invalidated: the lists of the global pipelines and
    /// of each application's pipelines, and single pipelines by id.
    /// </summary>
    public static class PipelineCache
    {
        /// <summary>
        /// Keyed by ApplicationId.Id; the global list sits under the Id of ApplicationId.Global.
        /// </summary>
        private static readonly ConcurrentDictionary<int, List<PipelineLoadResults>> lists = new ConcurrentDictionary<int, List<PipelineLoadResults>>();
        private static readonly ConcurrentDictionary<RaftItemId, PipelineLoadResults> pipelines = new ConcurrentDictionary<RaftItemId, PipelineLoadResults>();

        /// <summary>
        /// A missing or invalid item is cached too, as a result carrying its error. Under
        /// concurrent calls, GetOrAdd may run the loader more than once for one id but keeps only
        /// one result.
        /// </summary>
        public static PipelineLoadResults GetPipeline(RaftItemId pipelineId) => pipelines.GetOrAdd(pipelineId, id => Pipeline.LoadFromRaft(id));

        /// <summary>
        /// The pipeline that <paramref name="name"/> names from the application (its own pipeline or,
        /// when it has none of that name, the global one); a result with an error when the name is empty.
        /// </summary>
        public static PipelineLoadResults GetPipeline(ApplicationId applicationId, string name)
        {
            var id = RaftItemId.TryParse(RaftItemType.Pipeline, applicationId, name);
            if (id == null)
                return new PipelineLoadResults(null, null, string.IsNullOrEmpty(name) ? "No pipeline is specified." : $"\"{name}\" does not name a pipeline.");

            var result = GetPipeline(id);
            // Falls back only when the application's lookup missed, the id is not already global,
            // it uses the default raft, and the name contains no "::". For example, "Deploy" in an
            // application without its own "Deploy" returns the global "Deploy".
            if (!result.Exists && !id.ApplicationId.IsGlobal && id.RaftId.IsDefault && name.IndexOf("::", StringComparison.Ordinal) < 0)
            {
                var global = GetPipeline(new RaftItemId(id.RaftId, ApplicationId.Global, RaftItemType.Pipeline, id.ItemName));
                if (global.Exists)
                    return global;
            }
            return result;
        }

        public static IEnumerable<PipelineLoadResults> GetGlobalPipelines(bool includeInactive = false, bool includeInvalid = true) => Filter(GetList(ApplicationId.Global), includeInactive, includeInvalid);
        public static IEnumerable<PipelineLoadResults> GetApplicationPipelines(ApplicationId applicationId, bool includeInactive = false, bool includeInvalid = true) => Filter(GetList(applicationId), includeInactive, includeInvalid);
        /// <summary>The application's pipelines, then the global ones.</summary>
        public static IEnumerable<PipelineLoadResults> GetPipelinesAccessibleToApplication(ApplicationId applicationId, bool includeInactive = false, bool includeInvalid = true)
        {
            // For the global application, only the global list is used, so global pipelines are
            // not listed twice.
            var all = applicationId.IsGlobal ? GetList(ApplicationId.Global) : GetList(applicationId).Concat(GetList(ApplicationId.Global));
            return Filter(all, includeInactive, includeInvalid);
        }

        public static void InvalidateAll()
        {
            lists.Clear();
            pipelines.Clear();
        }
        public static void InvalidateGlobals() => Invalidate(ApplicationId.Global);
        public static void InvalidateApplication(ApplicationId applicationId) => Invalidate(applicationId);

        private static void Invalidate(ApplicationId applicationId)
        {
            lists.TryRemove(applicationId.Id, out _);
            // Matching is by ApplicationId.Id alone, so single pipelines from every raft of that
            // application are dropped along with its list.
            foreach (var key in pipelines.Keys.Where(k => k.ApplicationId.Id == applicationId.Id).ToList())
                pipelines.TryRemove(key, out _);
        }

        private static List<PipelineLoadResults> GetList(ApplicationId applicationId)
        {
            return lists.GetOrAdd(applicationId.Id, _ =>
            {
                using (var source = new RaftItemSource())
                {
                    // The global list reads all pipeline items for a null context, while an
                    // application's list reads only that application's items.
                    var items = applicationId.IsGlobal
                        ? source.GetAllItemsForContext(null, RaftItemType.Pipeline)
                        : source.GetItems(applicationId, RaftItemType.Pipeline);
                    var results = items.Select(i => Pipeline.FromLoadResults(i.RaftItemId, i)).ToList();
                    // Each listed result overwrites its single-pipeline entry, so GetPipeline
                    // afterwards returns the list's copy.
                    foreach (var r in results)
                        pipelines[r.PipelineId] = r;
                    return results;
                }
            });
        }

        private static IEnumerable<PipelineLoadResults> Filter(IEnumerable<PipelineLoadResults> results, bool includeInactive, bool includeInvalid)
        {
            // Invalid results are dropped only when includeInvalid is false. Inactive ones are
            // dropped unless includeInactive is true, but a result with no pipeline always passes
            // that test.
            return results.Where(r => (includeInvalid || r.Valid) && (includeInactive || r.Pipeline == null || r.Pipeline.Active));
        }
    }
}
