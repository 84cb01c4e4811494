/*
 * Shows a link to the plan editor for a pipeline-extension raft item, or an info block when no
 * link can be made. Both public constructors run the private one. It takes preloaded load results
 * or resolves an item id from a script name, loads the item if needed and picks one outcome. When
 * a link is built, Enabled swaps it for a plain span showing the same text.
 */
using System;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.WebApplication.Pages.Plans.Editor;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.BuildMaster.Web.WebApplication.Controls
{
    [CodeDefinedControl]
    internal sealed class OtterScriptHyperlink : SimplePageControl
    {
        private readonly Element link;
        private readonly Element name;

        private OtterScriptHyperlink(
            RaftItemLoadResults? loadResults = null,
            string scriptName = null,
            ApplicationId? appContext = null)
        {
            // Local helper that opens a RaftItemSource, fetches one item and disposes the source
            // before returning.
            RaftItemLoadResults getItemNoFetch(RaftItemId raftItemId)
            {
                using (var source = new RaftItemSource(false))
                {
                    return source.GetItem(raftItemId);
                }
            }

            // Names starting with "$" are shown as they are, with a tooltip saying they resolve at
            // runtime. No lookup happens and link stays null, so Enabled has no effect.
            if (scriptName?.StartsWith("$") == true)
            {
                this.Controls.Add(new InfoBlock(scriptName) { BlockType = InfoBlockType.InfoAlt, Attributes = { { "title", "name will be resolved at runtime" } } });
                return;
            }

            // The context falls back to the load results' application, then to global. The id
            // comes from the load results, else from parsing the name, else from a default-raft
            // pipeline-extension id built from the name.
            appContext ??= loadResults?.ApplicationId ?? ApplicationId.Global;
            var id = loadResults?.RaftItemId ?? (RaftItemId.TryParse(RaftItemType.PipelineExtension, appContext.Value, scriptName) ?? new RaftItemId(RaftId.DefaultRaftId, appContext.Value, RaftItemType.PipelineExtension, scriptName));
            // Display text is the id made relative to the context, or the raw script name when
            // there is no id.
            var appRelativeId = id?.ToAppRelativeId(appContext) ?? scriptName;

            if (id is null)
            {
                this.Controls.Add(new InfoBlock(appRelativeId ?? "UNKNOWN") { BlockType = InfoBlockType.Error, Attributes = { { "title", "invalid name" } } });
                return;
            }

            // The item is fetched only when the caller supplied no load results.
            loadResults ??= getItemNoFetch(id);

            // A missing or failed item shows its name, or "UNKNOWN", in an error block. The
            // tooltip is the load error, or "not found".
            if (loadResults?.Exists != true)
            {
                this.Controls.Add(new InfoBlock(loadResults?.Name ?? "UNKNOWN") { BlockType = InfoBlockType.Error, Attributes = { { "title", loadResults?.Error ?? "not found" } } });
                return;
            }

            // The editor link and the hidden span carry the same text, and Enabled toggles which
            // one is visible.
            this.link = new PopupHyperlink
            {
                Href = PlanEditorPage.BuildUrl(id, null),
                InnerText = appRelativeId,
                Visible = true
            };
            this.name = new Span(appRelativeId) { Visible = false };
            this.Controls.Add(this.link, this.name);
        }

        public OtterScriptHyperlink(string scriptName, ApplicationId? applicationContext) : this(loadResults: null, scriptName: scriptName, appContext: applicationContext)
        {

        }

        public OtterScriptHyperlink(RaftItemLoadResults item, ApplicationId? applicationContext = null) : this(loadResults: item, scriptName: null, appContext: applicationContext)
        {

        }

        public bool Enabled
        {
            // Every info-block outcome leaves link null: the getter then reports true and the
            // setter does nothing.
            get { return this.link?.Visible ?? true; }
            set
            {
                if (this.link == null) return;
                this.link.Visible = value;
                this.name.Visible = !value;
            }
        }
    }
}
