/*
 * Turns a queued execution record into a runnable ActiveExecution. It branches on the record's
 * execution mode code, loads the related record and, where needed, loads and compiles a script and
 * wraps it in server or role context statements. A setup problem that is not thrown as an
 * exception becomes a CompletedExecution; its ExecuteAsync writes the collected error messages to
 * a new log scope and marks the execution complete with the logger's status. Subclasses supply
 * Description, GetStatus, Cancel and ExecuteAsync, and raise MessageLogged through
 * OnMessageLogged. The static GetOperationStatus helpers turn an executer thread's current
 * statement into readable progress text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Gibraltar.Agent.Metrics;
using Privobex.BuildMaster.Data;
using static Privobex.BuildMaster.Data.DB;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Data.Tables;
using Privobex.BuildMaster.Execution;
using Privobex.BuildMaster.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.Extensibility.RaftRepositories;
using Privobex.BuildMaster.Variables;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine.Variables;
using Privobex.IO;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// Represents an active execution, including associated threads, progress, and completion.
    /// </summary>
    internal abstract class ActiveExecution : IDisposable
    {
        /// <summary>
        /// Raised only through OnMessageLogged, so subclasses route their log output here rather
        /// than invoking the event directly.
        /// </summary>
        public event EventHandler<LogMessageEventArgs> MessageLogged;

        /// <summary>
        /// Short human-readable label for the execution; CompletedExecution builds it from the
        /// execution id alone.
        /// </summary>
        public abstract string Description { get; }

        /// <summary>
        /// Timing record for one CreateAsync call, written as an event metric in CreateAsync's
        /// finally block whether setup succeeded, failed or threw.
        /// </summary>
        [EventMetric("Privobex", "Executions", "Initialization")]
        private protected sealed class InitializationEventMetric
        {
            private readonly string code;
            /// <summary>
            /// Starts at construction, so Duration covers the whole setup from the moment
            /// CreateAsync creates this object.
            /// </summary>
            private readonly Stopwatch stopwatch = Stopwatch.StartNew();
            /// <summary>
            /// Runs only between StartCompilation and EndCompilation, so CompileDuration stays zero
            /// for branches that never call them.
            /// </summary>
            private readonly Stopwatch compileStopwatch = new Stopwatch();
            public InitializationEventMetric(string code) => this.code = code;
            [EventMetricValue("StartTime", SummaryFunction.Count, Caption = "Start Time")]
            public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;
            [EventMetricValue("Name", SummaryFunction.Count)]
            public string Name => ExecutionMode.GetName(this.code);
            [EventMetricValue("EndTime", SummaryFunction.Count, Caption = "End Time")]
            public DateTimeOffset EndTime => this.StartTime + this.Duration;
            [EventMetricValue("Duration", SummaryFunction.Average, "ms")]
            public TimeSpan Duration => this.stopwatch.Elapsed;
            [EventMetricValue("CompileDuration", SummaryFunction.Average, "ms", Caption = "Compile Duration")]
            public TimeSpan CompileDuration => this.compileStopwatch.Elapsed;
            public void StartCompilation() => this.compileStopwatch.Start();
            public void EndCompilation() => this.compileStopwatch.Stop();
        }

        private sealed class CompletedExecution : ActiveExecution
        {
            private readonly int executionId;
            private readonly List<IMessage> messages;
            private readonly string statusCode;

            public CompletedExecution(int executionId, string statusCode, IEnumerable<IMessage> messages)
            {
                this.executionId = executionId;
                this.statusCode = statusCode;
                // Copies the messages into a list so later changes to the source sequence do not
                // affect what gets written.
                this.messages = messages.ToList();
            }

            public override string Description => $"Execution ({this.executionId})";

            /// <summary>
            /// Nothing is running, so there is nothing to cancel.
            /// </summary>
            public override void Cancel()
            {
            }

            /// <summary>
            /// Creates a fresh log scope with an empty payload, writes the stored messages into it,
            /// and then marks the execution complete with the stored status code.
            /// </summary>
            public override async Task ExecuteAsync()
            {
                using (var db = new DB.Context())
                {
                    try
                    {
                        var logScopeId = await db.Executions_CreateLogScopeAsync(this.executionId, new byte[0], null, DateTime.UtcNow, null);
                        BatchLogger.WriteLogMessages(db, this.executionId, logScopeId.Value, this.messages, null);
                    }
                    finally
                    {
                        // Placed in finally so the execution is still marked complete, with the
                        // stored status, even if creating the log scope or writing the messages
                        // throws.
                        await db.Executions_CompleteExecutionAsync(this.executionId, this.statusCode);
                    }
                }
            }

            public override ActiveExecutionStatus GetStatus()
            {
                // Reports a status with no operation details, since no work is in progress.
                return new ActiveExecutionStatus(null);
            }
        }

        /// <summary>
        /// Shared, lazily built source for pipeline and script items with write access to all
        /// items; callers Acquire it inside a using block so each use is released when done.
        /// </summary>
        private static readonly LazyCached<RaftItemSource> raftItemSource = new LazyCached<RaftItemSource>(
            () => new RaftItemSource(canWriteAll: true)
        );

        public abstract ActiveExecutionStatus GetStatus();

        public abstract void Cancel();

        public abstract Task ExecuteAsync();

        /// <summary>
        /// Picks the concrete execution type from exec.ExecutionMode_Code. A missing mode-specific
        /// record, or an invalid retention policy, throws InvalidOperationException; an unknown
        /// code throws NotSupportedException. Invalid configuration such as a bad pipeline, stage,
        /// target or script returns a CompletedExecution that logs the reason. The initialization
        /// metric is written in finally, so it is also recorded when an exception escapes.
        /// </summary>
        public static async Task<ActiveExecution> CreateAsync(Executions_Extended exec)
        {
            if (exec == null)
                throw new ArgumentNullException(nameof(exec));

            var initializationEventMetric = new InitializationEventMetric(exec.ExecutionMode_Code);
            try
            {
                // Pipeline stage target branch: resolve pipeline, stage and target, compile the
                // named script, and wrap it according to the target's server context before
                // handing it to the deployment execution.
                if (exec.ExecutionMode_Code == "B")
                {
                    var buildExec = await DB.Builds_GetPipelineStageTargetExecutionAsync(exec.Execution_Id).ConfigureAwait(false);

                    if (buildExec == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding build execution.");

                    // A cancel recorded before setup short-circuits everything else, so no
                    // pipeline or script is loaded for it.
                    if (buildExec.CanceledOn_Date != null)
                    {
                        return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) was canceled before the execution started.");
                    }

                    // TryParse returns null rather than throwing for a name it cannot parse, which
                    // is turned into a logged failure here.
                    RaftItemId pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, buildExec.Application_Id, buildExec.Pipeline_Name);
                    if (pipelineId == null)
                    {
                        return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a valid pipeline name.");
                    }

                    var pipelineLoadResults = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
                    var pipeline = pipelineLoadResults.Pipeline;
                    if (pipeline == null)
                    {
                        return FailedExecution(buildExec, $"Execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a valid pipeline.");
                    }

                    // Stage names are matched case-insensitively, and the first match wins if
                    // names repeat.
                    var stage = pipeline.Stages.FirstOrDefault(s => string.Equals(s.Name, buildExec.PipelineStage_Name, StringComparison.OrdinalIgnoreCase));
                    if (stage == null)
                    {
                        return FailedExecution(buildExec, $"Pipeline \"{pipeline.Name}\" for execution {buildExec.Execution_Id} (release {buildExec.Release_Number}) does not have a pipeline stage \"{buildExec.PipelineStage_Name}\".");
                    }

                    // With no script name the deployment execution is created with an empty
                    // statement block, and target resolution and script loading are skipped
                    // entirely.
                    if (buildExec.Plan_Name == null)
                    {
                        return await ActivePipelineStageTargetDeploymentExecution.CreateAsync(buildExec, new ScopedStatementBlock());
                    }

                    // Resolution by index or by environment and script name; see ResolveTarget for
                    // which is used.
                    var target = ResolveTarget(stage, buildExec);
                    if (target == null)
                    {
                        return FailedExecution(
                            buildExec,
                            $"Could not find a target matching the execution of the \"{buildExec.Plan_Name}\" OtterScript to the \"{buildExec.Environment_Name}\" environment in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\", execution target index \"{buildExec.PipelineStageTarget_Index?.ToString() ?? "(null)"}\"."
                        );
                    }

                    using (var itemSource = raftItemSource.Acquire())
                    {
                        var loadResults = await itemSource.Value.GetItemAsync(RaftItemType.Script, buildExec.Application_Id, buildExec.Plan_Name, null).ConfigureAwait(false);
                        if (!loadResults.Exists)
                        {
                            return FailedExecution(buildExec, $"Could not find \"{buildExec.Plan_Name}\" script specified in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\" for target environment \"{target.EnvironmentName}\".");
                        }

                        ScriptProcessorOutput compilation;
                        using (var stream = loadResults.Item.OpenRead())
                        {
                            // Only the compile call is timed, so file access and stream opening
                            // are excluded from CompileDuration.
                            initializationEventMetric.StartCompilation();
                            compilation = Compiler.Compile(stream);
                            initializationEventMetric.EndCompilation();
                        }

                        // A null Script means compilation failed; the message lists only errors at
                        // Error level or above, so warnings are left out.
                        if (compilation.Script == null)
                        {
                            return FailedExecution(buildExec, $"Error processing OtterScript \"{loadResults.Name}\" specified in pipeline \"{pipeline.Name}\" stage \"{stage.Name}\" for target environment \"{target.EnvironmentName}\"." + Environment.NewLine
                                + "Reason(s):" + Environment.NewLine + string.Join(Environment.NewLine, compilation.Errors.Where(e => e.Level >= ScriptErrorLevel.Error)));
                        }

                        ScopedStatementBlock script;
                        // Role context: for each named role that exists in the database, iterate
                        // over that role's servers in the execution's environment and run the
                        // script with the role set as context.
                        if (target.DefaultServerContext == DefaultTargetServerContext.Role)
                        {
                            // generate a code that loops over each role in the build/deploy and then each server for that role
                            var filteredStmts = new List<Statement>(target.ServerRoleNames.Count);
                            // Role names may contain variable expressions, so they are evaluated
                            // against the build's application, release and build before being
                            // compared with database role names.
                            var evaluatedServerRoleNames = await EvaluateStrings(buildExec, target.ServerRoleNames);
                            using (var db = new DB.Context())
                            {
                                // Database roles are matched case-insensitively against the
                                // evaluated names; a name with no matching role is silently
                                // skipped.
                                var dbServerRoleNames = db.ServerRoles_GetServerRoles()
                                    .Where(r => evaluatedServerRoleNames.Contains(r.ServerRole_Name, StringComparer.OrdinalIgnoreCase))
                                    .Select(r => new { r.ServerRole_Id, r.ServerRole_Name })
                                    .ToList()
                                ;
                                foreach (var roleNameAndId in dbServerRoleNames)
                                {
                                    var serverNames = db.Servers_SearchServers(roleNameAndId.ServerRole_Id, buildExec.Environment_Id)
                                        .Servers
                                        .Select(s => s.Server_Name)
                                        .ToList()
                                    ;
                                    // Roles with no servers in this environment get no loop. For
                                    // example, with roles web (servers s1, s2) and db (no
                                    // servers), only one loop over "@(s1,s2)" with role web is
                                    // produced.
                                    if (serverNames.Count > 0)
                                    {
                                        filteredStmts.Add(
                                            new ContextIterationStatement(
                                                "server",
                                                "@(" + string.Join(",", serverNames) + ")",
                                                new ScopedStatementBlock(
                                                    new SetContextStatement("role", roleNameAndId.ServerRole_Name, compilation.Script)
                                                )
                                            )
                                        );
                                    }
                                }
                            }

                            // replace the compiled script with the loops
                            script = filteredStmts.Count > 0 ? new ScopedStatementBlock(filteredStmts) : compilation.Script;
                        }
                        else if (target.DefaultServerContext == DefaultTargetServerContext.ServerPool)
                        {
                            // The pool branch acquires one server from a single role, so any other
                            // count of role names is reported as a failure.
                            if (target.ServerRoleNames.Count != 1)
                            {
                                return FailedExecution(buildExec, "When using a Server Pool deployment target, there must be exactly one server role specified.");
                            }

                            // Runs Acquire-Server for the role, stores the chosen server name in
                            // $AcquiredServerName, and then runs the compiled script with that
                            // variable as the server context.
                            script = new ScopedStatementBlock(
                                new ActionStatement(
                                    "Acquire-Server",
                                    new Dictionary<string, string>
                                    {
                                        ["Role"] = target.ServerRoleNames[0],
                                    },
                                    null,
                                    new Dictionary<string, RuntimeVariableName>
                                    {
                                        ["ServerName"] = new RuntimeVariableName("AcquiredServerName", RuntimeValueType.Scalar)
                                    }
                                ),
                                new SetContextStatement(
                                    "server",
                                    "$AcquiredServerName",
                                    compilation.Script
                                )
                            );
                        }
                        else
                        {
                            // Server and Environment contexts both produce a plain list of server
                            // names; any other context value leaves the list empty.
                            var serverNames = new List<string>(100);
                            if (target.DefaultServerContext == DefaultTargetServerContext.Server)
                            {
                                serverNames.AddRange(target.ServerNames);
                            }
                            else if (target.DefaultServerContext == DefaultTargetServerContext.Environment)
                            {
                                // Uses every server assigned to the execution's environment, in
                                // the order the database returns them.
                                serverNames.AddRange(DB.Environments_GetEnvironment(buildExec.Environment_Id).Servers.Select(s => s.Server_Name));
                            }

                            if (serverNames.Count > 0)
                            {
                                // Builds a list literal from the names, for example servers a and
                                // b give "@(a,b)", and runs the script once per server in that
                                // list.
                                script = new ScopedStatementBlock(
                                    new ContextIterationStatement(
                                        "server",
                                        "@(" + string.Join(",", serverNames) + ")",
                                        compilation.Script
                                    )
                                );
                            }
                            else
                            {
                                // With no servers found, the script runs unwrapped, without any
                                // server loop.
                                script = compilation.Script;
                            }
                        }

                        return await ActivePipelineStageTargetDeploymentExecution.CreateAsync(buildExec, script);
                    }
                }
                else if (exec.ExecutionMode_Code == "D")
                {
                    // Change script branch: the mode-specific record is all the new execution
                    // needs, and no script is compiled here.
                    var executionInfo = DB.DatabaseChangeScripts_GetExecution(exec.Execution_Id);

                    if (executionInfo == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding database change script execution.");

                    return new ActiveChangeScriptExecution(executionInfo);
                }
                else if (exec.ExecutionMode_Code == "M")
                {
                    // Manual execution branch, handled the same way: look up the record, throw if
                    // it is missing, and wrap it.
                    var manualExec = DB.Executions_GetManualExecution(exec.Execution_Id);

                    if (manualExec == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding manual execution.");

                    return new ActiveGeneralExecution(manualExec);
                }
                else if (exec.ExecutionMode_Code == "T")
                {
                    // Trigger branch: either synthesize a script or load and compile the named
                    // one, then optionally pin it to the monitor's server.
                    var webTriggerExec = await DB.Executions_GetBuildTriggerExecutionAsync(exec.Execution_Id);

                    if (webTriggerExec == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding build trigger execution.");

                    ScriptProcessorOutput scriptCompilation;
                    ScopedStatementBlock script;
                    // With no script name, an application-scoped hook gets a generated script; a
                    // globally scoped hook has no application to build and is reported as a
                    // failure.
                    if (string.IsNullOrWhiteSpace(webTriggerExec.Plan_Name))
                    {
                        if (webTriggerExec.Application_Id == null)
                        {
                            // The failure message names the repository monitor if set, otherwise
                            // the webhook.
                            return FailedExecution(webTriggerExec, $"OtterScript script name must be specified for globally-scoped \"{AH.CoalesceString(webTriggerExec.RepositoryMonitor_Name, webTriggerExec.Webhook_Name)}\" hook to execute.");
                        }

                        // The generated script creates a build for the hook's application, waits
                        // for it, and passes the trigger's variables along. The release filter
                        // falls back to "all" when it is empty.
                        script = new ScopedStatementBlock(new ActionStatement(new QualifiedName("Create-Build", "BuildMaster"),
                            new Dictionary<string, string>
                            {
                                ["Application"] = webTriggerExec.Application_Name,
                                ["ReleaseNumber"] = AH.CoalesceString(webTriggerExec.ReleaseNumberFilter_Text, "all"),
                                ["Wait"] = "true",
                                ["Variables"] = "%BuildTriggerVariables"
                            }
                        ));
                    }
                    else
                    {
                        using (var itemSource = raftItemSource.Acquire())
                        {
                            // Unlike the pipeline branch, the compile here is not timed by the
                            // initialization metric.
                            var loadResults = (await itemSource.Value.GetItemAsync(RaftItemType.Script, webTriggerExec.Application_Id, webTriggerExec.Plan_Name, null).ConfigureAwait(false));
                            if (!loadResults.Exists)
                            {
                                return FailedExecution(webTriggerExec, $"Could not find \"{webTriggerExec.Plan_Name}\" OtterScript script specified in {(webTriggerExec.RepositoryMonitor_Name != null ? $"\"{webTriggerExec.RepositoryMonitor_Name}\" repository monitor" : $"\"{webTriggerExec.Webhook_Name}\" hook")}.");
                            }

                            using (var stream = loadResults.Item.OpenRead())
                            {
                                scriptCompilation = Compiler.Compile(stream);
                            }

                            if (scriptCompilation.Script == null)
                            {
                                return FailedExecution(
                                    webTriggerExec,
                                    $"Error processing OtterScript \"{loadResults.Name}\" specified in {(webTriggerExec.RepositoryMonitor_Name != null ? $"\"{webTriggerExec.RepositoryMonitor_Name}\" repository monitor" : $"\"{webTriggerExec.Webhook_Name}\" hook")}." + Environment.NewLine
                                    + "Reasons:" + Environment.NewLine
                                    + string.Join(Environment.NewLine, scriptCompilation.Errors.Where(e => e.Level >= ScriptErrorLevel.Error))
                                );
                            }

                            script = scriptCompilation.Script;
                        }
                    }

                    // Only repository monitor triggers can be pinned; webhook triggers keep the
                    // script as built above.
                    if (webTriggerExec.RepositoryMonitor_Id != null)
                    {
                        // The monitor lookup may return no rows, in which case the
                        // null-conditional below leaves the script unchanged.
                        var monitor = (await DB.RepositoryMonitors_GetRepositoryMonitorAsync(webTriggerExec.RepositoryMonitor_Id)).RepositoryMonitors_Extended.FirstOrDefault();
                        if (monitor?.ExecuteOn_Server_Id != null)
                        {
                            // Wraps the script so it runs with the monitor's configured server as
                            // the server context.
                            script = new ScopedStatementBlock(
                                new SetContextStatement(
                                    "server",
                                    monitor.ExecuteOn_Server_Name,
                                    script
                                )
                            );
                        }
                    }

                    return await ActiveBuildTriggerExecution.CreateAsync(webTriggerExec, script);
                }
                else if (exec.ExecutionMode_Code == "E")
                {
                    // Event listener branch: the script text is stored on the record itself rather
                    // than loaded as an item.
                    var eventExec = await DB.Executions_GetEventListenerExecutionAsync(exec.Execution_Id);

                    if (eventExec == null)
                        throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding event listener execution.");

                    // Null script bytes are treated as an empty script, so compilation still runs
                    // and decides whether the result is usable.
                    using (var stream = new MemoryStream(eventExec.PlanText_Bytes ?? new byte[0], false))
                    {
                        var scriptCompilation = Compiler.Compile(stream);
                        if (scriptCompilation.Script == null)
                        {
                            return FailedExecution(eventExec, "Error processing plan specified in event listener." + Environment.NewLine
                                + "Reasons:" + Environment.NewLine + string.Join(Environment.NewLine, scriptCompilation.Errors.Where(e => e.Level >= ScriptErrorLevel.Error)));
                        }

                        return await ActiveEventListenerExecution.CreateAsync(eventExec, scriptCompilation.Script);
                    }
                }
                else if (exec.ExecutionMode_Code == "R")
                {
                    // Retention branch: the execution record and its policy are both required, and
                    // a missing one throws rather than producing a logged failure.
                    using (var db = new DB.Context())
                    {
                        var execution = await db.Executions_GetRetentionPolicyExecutionAsync(exec.Execution_Id);

                        if (execution == null)
                            throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding retention policy execution.");

                        var policy = await db.RetentionPolicies_GetRetentionPolicyAsync(execution.RetentionPolicy_Id);

                        if (policy == null)
                            throw new InvalidOperationException($"Retention policy execution {exec.Execution_Id} has an invalid retention policy (ID={execution.RetentionPolicy_Id?.ToString() ?? "null"}).");

                        return new ActiveRetentionPolicyExecution(execution, policy);
                    }
                }
                else if (exec.ExecutionMode_Code == "S")
                {
                    // Stage deployment branch: load the pipeline and let the stage executer
                    // factory validate the rest.
                    using (var db = new DB.Context())
                    {
                        var deployExec = await db.Executions_GetPipelineStageDeploymentExecutionAsync(exec.Execution_Id);
                        if (deployExec == null)
                            throw new InvalidOperationException($"Execution {exec.Execution_Id} is type {exec.ExecutionMode_Code} but does not have a corresponding pipeline stage deployment execution.");

                        // A missing pipeline name is checked before parsing so it gets its own
                        // build-specific message.
                        if (deployExec.Pipeline_Name == null)
                            return FailedExecution(deployExec, $"Build {deployExec.Build_Number} has no pipeline defined.");

                        RaftItemId pipelineId = RaftItemId.TryParse(RaftItemType.Pipeline, deployExec.Application_Id, deployExec.Pipeline_Name);
                        if (pipelineId == null)
                        {
                            return FailedExecution(deployExec, $"Execution {deployExec.Execution_Id} (release {deployExec.Release_Number}) does not have a valid pipeline name.");
                        }

                        var pipelineLoadResults = await Pipeline.LoadFromRaftAsync(pipelineId).ConfigureAwait(false);
                        var pipeline = pipelineLoadResults.Pipeline;
                        if (pipeline == null)
                            return FailedExecution(deployExec, $"Build {deployExec.Build_Number} refers to an invalid pipeline (ID={deployExec.Pipeline_Name}).");

                        // The factory logs its own reasons into this logger; when it returns null,
                        // those messages and the logger's status are carried into the
                        // CompletedExecution.
                        var logger = new ProvisionalLogger();
                        var stageExecuter = PlanExecuter.PipelineStageExecuter.Create(deployExec, pipeline, logger);
                        if (stageExecuter == null)
                            return FailedExecution(deployExec.Execution_Id, logger);

                        return new ActivePipelineStageDeploymentExecution(stageExecuter);
                    }
                }
                else
                {
                    throw new NotSupportedException("Invalid execution mode.");
                }
            }
            finally
            {
                // Written only when the diagnostics metrics flag is on; this runs on every exit
                // path, including returns of failed executions and thrown exceptions.
                if (Diagnostics.Loupe.Enabled)
                    EventMetric.Write(initializationEventMetric);
            }
        }

        /// <summary>
        /// Each overload logs one error into a new provisional logger and builds a
        /// CompletedExecution from its status and messages; they differ only in which record
        /// supplies the execution id.
        /// </summary>
        private static ActiveExecution FailedExecution(PipelineStageTargetExecutions_Extended buildExec, string errorMessage)
        {
            var logger = new ProvisionalLogger();
            logger.LogError(errorMessage);
            return FailedExecution(buildExec.Execution_Id, logger);
        }

        private static ActiveExecution FailedExecution(BuildTriggerExecutions_Extended triggerExec, string errorMessage)
        {
            var logger = new ProvisionalLogger();
            logger.LogError(errorMessage);
            return FailedExecution(triggerExec.Execution_Id, logger);
        }

        private static ActiveExecution FailedExecution(EventListenerExecutions_Extended eventExec, string errorMessage)
        {
            var logger = new ProvisionalLogger();
            logger.LogError(errorMessage);
            return FailedExecution(eventExec.Execution_Id, logger);
        }

        private static ActiveExecution FailedExecution(PipelineStageDeploymentExecutions_Extended pipelineStageDeploymentExec, string errorMessage)
        {
            var logger = new ProvisionalLogger();
            logger.LogError(errorMessage);
            return FailedExecution(pipelineStageDeploymentExec.Execution_Id, logger);
        }

        /// <summary>
        /// Shared end point for all failure paths: the logger's status code becomes the status the
        /// execution is completed with.
        /// </summary>
        private static ActiveExecution FailedExecution(int executionId, ProvisionalLogger logger)
        {
            return new CompletedExecution(executionId, logger.StatusCode, logger.Messages);
        }

        /// <summary>
        /// Resolves the stage target. An explicit index wins, and an index at or past the target
        /// count yields null; for example, index 3 with 3 targets returns null. Without an index,
        /// the first target whose environment and script names both match case-insensitively is
        /// returned, with null names treated as empty.
        /// </summary>
        private static PipelineStageTarget ResolveTarget(PipelineStage stage, PipelineStageTargetExecutions_Extended buildExec)
        {
            if (buildExec.PipelineStageTarget_Index != null)
            {
                var index = (int)buildExec.PipelineStageTarget_Index;
                if (index < stage.Targets.Count)
                    return stage.Targets[index];
                else
                    return null;
            }
            else
            {
                return stage
                    .Targets
                    .Where(t => string.Equals(t.EnvironmentName ?? "", buildExec.Environment_Name ?? "", StringComparison.OrdinalIgnoreCase))
                    .Where(t => string.Equals(t.PlanName ?? "", buildExec.Plan_Name ?? "", StringComparison.OrdinalIgnoreCase))
                    .FirstOrDefault();
            }
        }

        /// <summary>
        /// Evaluates each string as a variable expression in a context built from the build's
        /// application group, application, release and build. Results that come out null or empty
        /// are dropped, so the output can be shorter than the input. An empty input returns a
        /// shared empty array without building a context.
        /// </summary>
        private static async ValueTask<IReadOnlyList<string>> EvaluateStrings(PipelineStageTargetExecutions_Extended buildExec, ICollection<string> items)
        {
            if (items.Count > 0)
            {
                var varContext = new BuildMasterVariableEvaluationContext(new SimpleBuildMasterContext(buildExec.ApplicationGroup_Id, buildExec.Application_Id, null, null, null, null, null, null, buildExec.Release_Id, buildExec.Build_Id), null);
                var results = new List<string>(items.Count);
                foreach (var item in items)
                {
                    var evaluated = (await ProcessedString.Parse(item).EvaluateValueAsync(varContext)).AsString();
                    if (!string.IsNullOrEmpty(evaluated))
                        results.Add(evaluated);
                }
                return results;
            }

            return PrivobexLib.EmptyArray<string>();
        }

        /// <summary>
        /// Standard dispose pattern: subclasses release resources by overriding Dispose(bool), and
        /// the finalizer call is suppressed because cleanup has already run.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Empty in the base class; overrides in subclasses do the actual cleanup.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// A null argument throws instead of raising the event with null, and a missing subscriber
        /// is simply skipped.
        /// </summary>
        protected virtual void OnMessageLogged(LogMessageEventArgs e)
        {
            if (e == null)
                throw new ArgumentNullException(nameof(e));

            this.MessageLogged?.Invoke(this, e);
        }

        /// <summary>
        /// Converts an executer thread status into an OperationStatus, using HTML-rendered short
        /// and long descriptions of the current statement. It calls itself for each background
        /// thread, so nested threads become nested statuses.
        /// </summary>
        public static OperationStatus GetOperationStatus(ExecuterThreadStatus s)
        {
            var current = GetStatementDescription(s.CurrentStatement);

            return new OperationStatus(
                current?.ShortDescription?.ToHtml(),
                current?.LongDescription?.ToHtml(),
                s.PercentComplete,
                s.BackgroundThreads.Select(GetOperationStatus),
                s.CurrentStatementProgress,
                s.AsyncTitle
            );
        }

        /// <summary>
        /// Dispatches on the runtime statement type to a matching description builder; a statement
        /// type without a case gets null, which leaves the description fields of the status null.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(Statement statement)
        {
            switch (statement)
            {
                case ActionStatement action:
                    return GetStatementDescription(action);

                case AssignVariableStatement assign:
                    return GetStatementDescription(assign);

                case AwaitStatement await:
                    return GetStatementDescription(await);

                case ExecutionDirectiveStatement exec:
                    return GetStatementDescription(exec);

                case IterationBlockStatement iterate:
                    return GetStatementDescription(iterate);

                case LogStatement log:
                    return GetStatementDescription(log);

                case PredicateStatement cond:
                    return GetStatementDescription(cond);

                case SetContextStatement context:
                    return GetStatementDescription(context);

                default:
                    return null;
            }
        }

        /// <summary>
        /// Asks the operation's definition for a description of this call; any exception, including
        /// one from an unknown operation, falls back to the qualified action name as plain text.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(ActionStatement statement)
        {
            try
            {
                var def = ExtensionsManager.TryGetOperation(statement.ActionName.Namespace, statement.ActionName.Name);
                var description = Operation.GetDescription(def, statement);
                return description;
            }
            catch
            {
                return new ExtendedRichDescription(new RichDescription(statement.ActionName.ToString()));
            }
        }

        private static ExtendedRichDescription GetStatementDescription(AssignVariableStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription("Assigning ", new Hilite(statement.TargetExpression), " to ", new Hilite(statement.VariableValue))
            );
        }

        /// <summary>
        /// Only a non-empty token adds the second description line naming the token.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(AwaitStatement statement)
        {
            if (string.IsNullOrEmpty(statement.Token))
            {
                return new ExtendedRichDescription(
                    new RichDescription("Waiting for background operations")
                );
            }

            return new ExtendedRichDescription(
                new RichDescription("Waiting for background operations"),
                new RichDescription("for token ", new Hilite(statement.Token))
            );
        }

        private static ExtendedRichDescription GetStatementDescription(ContextIterationStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription("Iterating ", new Hilite(statement.ContextType), " contexts over ", new Hilite(statement.Source))
            );
        }

        /// <summary>
        /// Only exclusive directives with a token are described, and all others return null. A
        /// leading "!" marks the token as applying across all executions and is trimmed for
        /// display: "!deploy" shows as deploy across all executions, while "deploy" shows as in
        /// this execution.
        /// </summary>
        private static ExtendedRichDescription GetStatementDescription(ExecutionDirectiveStatement statement)
        {
            if (!statement.Exclusive || string.IsNullOrEmpty(statement.ExclusiveToken))
            {
                return null;
            }

            return new ExtendedRichDescription(
                new RichDescription("Waiting for exclusive token ", new Hilite(statement.ExclusiveToken.TrimStart('!'))),
                new RichDescription(statement.ExclusiveToken.StartsWith("!") ? "across all executions" : "in this execution")
            );
        }

        private static ExtendedRichDescription GetStatementDescription(IterationBlockStatement statement)
        {
            return new ExtendedRichDescription(
                new RichDescription("Iterating over ", new Hilite(statement.Source))
            );
        }

        private static ExtendedRichDescription GetStatementDescription(LogStatement statement)
        {
            // The first line shows the logged text and the second line shows the log level's enum
            // name.
            return new ExtendedRichDescription(
                new RichDescription("Log ", new Hilite(statement.Text)),
                new RichDescription("as ", new Hilite(statement.Level.ToString()))
            );
        }

        private static ExtendedRichDescription GetStatementDescription(PredicateStatement statement)
        {
            // The predicate's own ToString is used as the condition text.
            return new ExtendedRichDescription(
                new RichDescription("If ", new Hilite(statement.Predicate.ToString()))
            );
        }

        private static ExtendedRichDescription GetStatementDescription(SetContextStatement statement)
        {
            // Shows the context type and the raw value expression, such as server and
            // $AcquiredServerName, without evaluating the value.
            return new ExtendedRichDescription(
                new RichDescription("Setting ", new Hilite(statement.ContextType), " context to ", new Hilite(statement.ContextValue))
            );
        }
    }
}
