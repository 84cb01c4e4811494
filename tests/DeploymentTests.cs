/*
 * Deploys builds through real pipelines and checks the resulting executions, logs, statuses and
 * pages in the database. CreateBuild writes an application, its pipeline, release 1.0.0 and build
 * 1 with SQL, then makes the Deploy plan. DeployAsync promotes and deploys. RunDispatcherAsync
 * then drives the dispatcher runner until the awaited executions reach run state "C". Names carry
 * GUID fragments so tests can share the collection's database.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Npgsql;
using Privobex.BuildMaster.ApiKeys;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.DataModels;
using Privobex.BuildMaster.Extensibility.EventListeners;
using Privobex.BuildMaster.Infrastructure;
using Privobex.BuildMaster.Pipelines;
using Privobex.BuildMaster.Rafts;
using Privobex.BuildMaster.Web.Security;
using Privobex.BuildMaster.Windows.ServiceApplication;
using Privobex.Consolation;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Security;
using Privobex.Serialization;
using Xunit;

namespace Privobex.BuildMaster.Tests
{
    /// <summary>
    /// Builds deployed through their pipeline as the running service does it: the execution
    /// dispatcher starts the stage deployment, which queues a deployment of each target that the
    /// dispatcher's next run starts; the target runs the plan, and the stage ends with its targets.
    /// </summary>
    [Collection("Database")]
    public class DeploymentTests
    {
        public DeploymentTests(TestDatabase database)
        {
            // Resets the admin password through the service program so pages can be posted as
            // "Admin", then drops the cached user context.
            ConsoleApplication.Run(typeof(Program), new[] { "resetadminpassword" });
            WebUserContext.InvalidateCache();
        }

        /// <summary>
        /// Runs the service's execution dispatcher as its timer does, until the executions have ended.
        /// </summary>
        internal static Task RunDispatcherAsync(params int[] executionIds) => RunDispatcherAsync(CreateDispatcher(), executionIds);

        /// <summary>
        /// Waits until every listed execution has run state "C". With no ids All is true, so the
        /// first completed dispatcher run ends the wait.
        /// </summary>
        private static Task RunDispatcherAsync(TaskRunner runner, params int[] executionIds) => RunDispatcherAsync(runner, () => executionIds.All(id => DB.Executions_GetExecution(id).ExecutionRunState_Code == "C"));

        /// <summary>
        /// Each pass starts one RunOnceAsync and waits for it or for the time left until the
        /// 30-second deadline. It returns only when that run has finished and the condition holds.
        /// If WhenAny comes back with the run unfinished, the deadline has come, so the assertion
        /// fails before a second run can overlap the first. Otherwise the 100 ms delay, the for
        /// statement's step, runs before the next pass.
        /// </summary>
        private static async Task RunDispatcherAsync(TaskRunner runner, Func<bool> until)
        {
            for (var timeout = DateTime.UtcNow.AddSeconds(30); ; await Task.Delay(100))
            {
                var run = runner.RunOnceAsync();
                // Math.Max keeps the delay at zero once the deadline has passed, because
                // Task.Delay rejects negative spans other than the infinite one.
                await Task.WhenAny(run, Task.Delay(TimeSpan.FromTicks(Math.Max(0, (timeout - DateTime.UtcNow).Ticks))));
                if (run.IsCompleted && until())
                    return;
                Assert.True(DateTime.UtcNow < timeout, "The executions did not get there.");
            }
        }

        /// <summary>
        /// CreateRunner finds the runner type by full name in the service assembly and builds it
        /// with the nonPublic flag set. For an unknown name GetType returns null and CreateInstance
        /// throws. Each call makes a fresh dispatcher.
        /// </summary>
        private static TaskRunner CreateDispatcher() => CreateRunner("ExecutionDispatcherRunner");

        /// <summary>One of the service's task runners, as the service makes it.</summary>
        internal static TaskRunner CreateRunner(string name) => (TaskRunner)Activator.CreateInstance(typeof(Program).Assembly.GetType("Privobex.BuildMaster.Windows.ServiceApplication." + name), true);

        /// <summary>
        /// Tests check this array with Assert.Contains, which compares whole elements. An expected
        /// message must therefore equal one log entry exactly, not just appear inside one.
        /// </summary>
        private static string[] LogLines(int executionId) => DB.Executions_GetLogEntries(executionId).Select(e => PrivobexLib.UTF8Encoding.GetString(e.LogEntry_Text)).ToArray();

        /// <summary>
        /// A new application with the pipeline (each stage's target runs the plan "Deploy" in the
        /// environment of the stage's name, for the server <paramref name="serverName"/> when given),
        /// a release 1.0.0 of it, and a build 1; returns the build.
        /// </summary>
        private static BuildModel CreateBuild(string plan, string serverName, params PipelineStage[] stages)
        {
            DB.Builds_GetBuildSlimById(0); // applies the schema
            var name = "App" + Guid.NewGuid().ToString("N").Substring(0, 12);
            var pipeline = new Pipeline { Name = "Standard" };
            foreach (var stage in stages)
            {
                var target = new PipelineStageTarget { EnvironmentName = stage.Name, PlanName = "Deploy" };
                if (serverName != null)
                {
                    target.DefaultServerContext = DefaultTargetServerContext.Server;
                    target.ServerNames.Add(serverName);
                }
                // The target is added after any the caller already put on the stage, so a stage
                // passed in with one target ends up with two.
                stage.Targets.Add(target);
                pipeline.Stages.Add(stage);
            }

            int buildId;
            // Inserts the stage names as environments, skipping existing ones through ON CONFLICT.
            // Chained CTEs then insert the application, a raft item named Standard holding the
            // pipeline JSON, release 1.0.0 on that pipeline, and build 1, whose Build_Id is
            // returned. Each CTE reads the id returned before it, so all rows belong to the one
            // new application. With no stages the array is empty and no environment is inserted.
            using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
            using (var cmd = new NpgsqlCommand(
                "INSERT INTO Environments (Environment_Name) SELECT unnest(@stages) ON CONFLICT DO NOTHING;"
                + " WITH a AS (INSERT INTO Applications (Application_Name) VALUES (@name) RETURNING Application_Id),"
                + " i AS (INSERT INTO RaftItems (Application_Id, RaftItemType_Code, RaftItem_Name, Content_Bytes) SELECT Application_Id, 4, 'Standard', @pipeline FROM a),"
                + " r AS (INSERT INTO Releases (Application_Id, Release_Number, Pipeline_Name) SELECT Application_Id, '1.0.0', 'Standard' FROM a RETURNING Release_Id)"
                + " INSERT INTO Builds (Release_Id, Build_Number) SELECT Release_Id, '1' FROM r RETURNING Build_Id", conn))
            {
                cmd.Parameters.AddWithValue("stages", stages.Select(s => s.Name).ToArray());
                cmd.Parameters.AddWithValue("name", name);
                cmd.Parameters.AddWithValue("pipeline", PrivobexLib.UTF8Encoding.GetBytes(pipeline.ToJson()));
                conn.Open();
                buildId = (int)cmd.ExecuteScalar();
            }
            // The rows bypass the data layer, so the application cache is cleared before
            // BuildModel and the pages read them.
            ApplicationCache.Invalidate();

            // the plan is made on the scripts page, then written as its editor does
            var build = new BuildModel(buildId);
            // Assert.Single fails if the create form made no plan or more than one. The pipeline
            // check confirms that the SQL-written item is the application's only pipeline and is
            // named Standard.
            WebPageTestHelper.PostBack("/scripts/create?ItemType=Pipeline&ApplicationId=" + build.Build.Application_Id, "Create  Deployment Plan", "Admin", "Deploy");
            RaftItems.WriteItem(Assert.Single(RaftItems.GetItems(build.Build.Application_Id.Value, RaftItemType.Plan)).RaftItemId, plan);
            Assert.Equal("Standard", Assert.Single(RaftItems.GetItems(build.Build.Application_Id.Value, RaftItemType.Pipeline)).Name);
            return build;
        }

        private static byte[] Bytes(string text) => PrivobexLib.UTF8Encoding.GetBytes(text);

        /// <summary>Promotes the build to the stage and deploys it there, as the promote page does.</summary>
        private static async Task<int> DeployAsync(BuildModel build, string stageName, DateTime? startTime = null, IDictionary<string, string> variables = null)
        {
            // The promotion id feeds DeployBuildAsync, whose result is the execution id the tests
            // wait on. A given startTime schedules the deployment.
            int promotionId = await build.PromoteBuildAsync(stageName, null, false);
            return await build.DeployBuildAsync(promotionId, variables, startTime);
        }

        [Fact]
        public async Task BuildIsDeployedThroughBothStagesWithItsVariables()
        {
            var server = "srv" + Guid.NewGuid().ToString("N").Substring(0, 8);
            // The plan logs one variable from each scope: build, release, application,
            // environment, server and no scope. Color is also set with no scope to grey, so the
            // expected blue shows the build value winning. Rack reaches the plan because the
            // target runs on the named server.
            var build = CreateBuild("Log-Information \"Deploying $Color $Ring $Owner $Zone $Rack $Org\";", server, new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Testing" });
            int serverId = DB.Servers_CreateOrUpdateServer(server).Value;
            DB.Variables_CreateOrUpdateBuildVariable(build.BuildId, "Color", "S", Bytes("blue"), false);
            DB.Variables_CreateOrUpdateReleaseVariable(build.Build.Release_Id.Value, "Ring", "S", Bytes("beta"), false);
            DB.Variables_CreateOrUpdateVariable("Owner", null, Bytes("ops"), applicationId: build.Build.Application_Id);
            // Each environment gets its own Zone, so the first pass expects zone-Integration and
            // the second zone-Testing.
            foreach (var environment in DB.Environments_GetEnvironments().Where(e => e.Environment_Name == "Integration" || e.Environment_Name == "Testing"))
                DB.Variables_CreateOrUpdateVariable("Zone", null, Bytes("zone-" + environment.Environment_Name), environmentId: environment.Environment_Id);
            DB.Variables_CreateOrUpdateVariable("Rack", null, Bytes("r7"), serverId: serverId);
            DB.Variables_CreateOrUpdateVariable("Org", null, Bytes("acme"));
            DB.Variables_CreateOrUpdateVariable("Color", null, Bytes("grey"));

            foreach (var stage in new[] { "Integration", "Testing" })
            {
                int stageExecutionId = await DeployAsync(new BuildModel(build.BuildId), stage);
                await RunDispatcherAsync(stageExecutionId);

                // Exactly one related execution has mode "B". Its status and the stage execution's
                // must both be "S".
                var target = Assert.Single(DB.Executions_GetExecutionAndRelated(stageExecutionId), e => e.ExecutionMode_Code == "B");
                Assert.Contains($"Deploying blue beta ops zone-{stage} r7 acme", LogLines(target.Execution_Id));
                Assert.Equal("S", target.ExecutionStatus_Code);
                Assert.Equal("S", DB.Executions_GetExecution(stageExecutionId).ExecutionStatus_Code);
                Assert.Equal("Completed", new BuildModel(build.BuildId).BuildPromotions.Single(p => p.PipelineStage_Name == stage).PromotionStatus_Name);
            }
        }

        [Fact]
        public async Task PromptedAndStageVariablesReachThePlanOverBuildAndConfigurationValues()
        {
            // The stage's Region of eu competes with the application's us, and the prompted
            // Approver alice competes with the build's bob. The expected line "Deploying alice eu"
            // shows the stage and prompted values winning.
            var stage = new PipelineStage { Name = "Integration" };
            stage.Variables["Region"] = new VariableValueJsonModel("eu", false);
            var build = CreateBuild("Log-Information \"Deploying $Approver $Region\";", null, stage);
            DB.Variables_CreateOrUpdateBuildVariable(build.BuildId, "Approver", "S", Bytes("bob"), false);
            DB.Variables_CreateOrUpdateVariable("Region", null, Bytes("us"), applicationId: build.Build.Application_Id);

            int stageExecutionId = await DeployAsync(build, "Integration", null, new Dictionary<string, string> { ["Approver"] = "alice" });
            await RunDispatcherAsync(stageExecutionId);

            var target = Assert.Single(DB.Executions_GetExecutionAndRelated(stageExecutionId), e => e.ExecutionMode_Code == "B");
            Assert.Contains("Deploying alice eu", LogLines(target.Execution_Id));
        }

        [Fact]
        public async Task DeploymentToTheFinalStageMarksTheBuildAndReleaseDeployed()
        {
            var build = CreateBuild("Log-Information \"Deploying\";", null, new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Testing" });
            // After Integration both the build and the release read Active. After Testing, the
            // last stage, both read Deployed.
            foreach (var (stage, status) in new[] { ("Integration", "Active"), ("Testing", "Deployed") })
            {
                await RunDispatcherAsync(await DeployAsync(new BuildModel(build.BuildId), stage));
                var deployed = DB.Builds_GetBuildSlimById(build.BuildId);
                Assert.Equal((status, status), (deployed.BuildStatus_Name, deployed.ReleaseStatus_Name));
            }
        }

        [Fact]
        public async Task SequentialStageDeploysItsTargetsOneAfterTheOther()
        {
            // The stage already holds one target here and CreateBuild adds its own, so two targets
            // run in the stage.
            var stage = new PipelineStage { Name = "Integration", TargetExecutionMode = TargetExecutionMode.Sequential };
            stage.Targets.Add(new PipelineStageTarget { EnvironmentName = "Integration", PlanName = "Deploy" });
            var build = CreateBuild("Log-Information \"Deploying\";", null, stage);
            int stageExecutionId = await DeployAsync(build, "Integration");
            await RunDispatcherAsync(stageExecutionId);

            var targets = DB.Executions_GetExecutionAndRelated(stageExecutionId).Where(e => e.ExecutionMode_Code == "B").Select(e => DB.Executions_GetExecution(e.Execution_Id)).OrderBy(e => e.Execution_Id).ToList();
            Assert.Equal(2, targets.Count);
            // Sorted by execution id, the second target must not start before the first one ended.
            Assert.True(targets[1].Start_Date >= targets[0].End_Date);
        }

        [Fact]
        public async Task PostDeploymentStepRunsAfterTheTargets()
        {
            var stage = new PipelineStage { Name = "Integration" };
            // Of the two post-deployment steps, only the one built with false may log on this
            // successful deployment.
            stage.PostDeploymentSteps.Add(new CustomOtterScriptStep("Log-Information \"Deployed\";").ToPostDeploymentStep(false));
            stage.PostDeploymentSteps.Add(new CustomOtterScriptStep("Log-Information \"Failed\";").ToPostDeploymentStep(true));
            var build = CreateBuild("Log-Information \"Deploying\";", null, stage);
            int stageExecutionId = await DeployAsync(build, "Integration");
            await RunDispatcherAsync(stageExecutionId);

            Assert.Contains("Deployed", LogLines(stageExecutionId));
            Assert.DoesNotContain("Failed", LogLines(stageExecutionId));
        }

        [Fact]
        public async Task PreDeploymentStepSetsAVariableThatTheTargetsAndPostDeploymentStepsSee()
        {
            var stage = new PipelineStage { Name = "Integration" };
            // The pre-deployment step sets StepVar, and both the target's plan and the
            // post-deployment step must log its value.
            stage.PreDeploymentSteps.Add(new SetVariableStep("StepVar", "stepval").ToPreDeploymentStep());
            stage.PostDeploymentSteps.Add(new CustomOtterScriptStep("Log-Information \"Post $StepVar\";").ToPostDeploymentStep(false));
            var build = CreateBuild("Log-Information \"Target $StepVar\";", null, stage);
            int stageExecutionId = await DeployAsync(build, "Integration");
            await RunDispatcherAsync(stageExecutionId);

            var target = Assert.Single(DB.Executions_GetExecutionAndRelated(stageExecutionId), e => e.ExecutionMode_Code == "B");
            Assert.Contains("Target stepval", LogLines(target.Execution_Id));
            Assert.Contains("Post stepval", LogLines(stageExecutionId));
        }

        [Fact]
        public async Task StageEventListenerSeesTheDeploymentsApplicationAndBuild()
        {
            var stage = new PipelineStage { Name = "Integration" };
            stage.PostDeploymentEventListeners.Add(new PlanEventListener { PlanText = "Log-Information \"Listener $ApplicationId $BuildId\";" });
            var build = CreateBuild("Log-Information \"Deploying\";", null, stage);
            int stageExecutionId = await DeployAsync(build, "Integration");
            await RunDispatcherAsync(stageExecutionId);

            // The stage log is joined with newlines so the regex can find the queued listener's id
            // anywhere in it. The listener is its own execution and needs its own dispatcher wait.
            // With no match, int.Parse of the empty group throws.
            int listenerExecutionId = int.Parse(Regex.Match(string.Join("\n", LogLines(stageExecutionId)), @"listener queued as execution (\d+)").Groups[1].Value);
            await RunDispatcherAsync(listenerExecutionId);
            Assert.Contains($"Listener {build.Build.Application_Id} {build.BuildId}", LogLines(listenerExecutionId));
        }

        [Fact]
        public async Task ScheduledDeploymentStartsAtItsTimeNotBefore()
        {
            var build = CreateBuild("Log-Information \"Deploying\";", null, new PipelineStage { Name = "Integration" });
            var startTime = DateTime.UtcNow.AddSeconds(2);
            int executionId = await DeployAsync(build, "Integration", startTime);

            // One dispatcher run straight away, before the start time, must leave the run state at
            // "P".
            await CreateDispatcher().RunOnceAsync();
            Assert.Equal("P", DB.Executions_GetExecution(executionId).ExecutionRunState_Code);

            await RunDispatcherAsync(executionId);
            var execution = DB.Executions_GetExecution(executionId);
            Assert.Equal("S", execution.ExecutionStatus_Code);
            Assert.True(execution.Start_Date.ToUniversalTime() >= startTime.AddMilliseconds(-1));
        }

        [Fact]
        public async Task CanceledDeploymentStopsWhileRunning()
        {
            // With @L = @(1,2,...,40) the nested loops log 40 × 40 × 40 = 64,000 lines before
            // done, which leaves time for the cancel to land.
            var list = "@(" + string.Join(",", Enumerable.Range(1, 40)) + ")";
            var build = CreateBuild($"set @L = {list};\nforeach $a in @L {{ foreach $b in @L {{ foreach $c in @L {{ Log-Information \"$a $b $c\"; }} }} }}\nLog-Information \"done\";", null, new PipelineStage { Name = "Integration" });
            int stageExecutionId = await DeployAsync(build, "Integration");
            int targetExecutionId = 0;
            var dispatcher = CreateDispatcher();
            // Drives the dispatcher until a related execution of mode "B" exists and has logged
            // its first line, 1 1 1. Until then targetExecutionId stays 0.
            await RunDispatcherAsync(dispatcher, () =>
            {
                targetExecutionId = DB.Executions_GetExecutionAndRelated(stageExecutionId).FirstOrDefault(e => e.ExecutionMode_Code == "B")?.Execution_Id ?? 0;
                return targetExecutionId != 0 && LogLines(targetExecutionId).Contains("1 1 1");
            });

            // canceled through the Cancel the execution's page offers
            var page = WebPageTestHelper.Get("/executions/execution-in-progress?ExecutionId=" + stageExecutionId).Body;
            Assert.Contains("\"CanCancel\":true", page);
            // Posts to the CancelUrl found in the page's JSON with an empty form. The same
            // dispatcher then runs until both the stage and the target executions reach "C".
            WebPageTestHelper.Post(Regex.Match(page, "\"CancelUrl\":\"([^\"]+)\"").Groups[1].Value, new KeyValuePair<string, string>[0]);
            await RunDispatcherAsync(dispatcher, stageExecutionId, targetExecutionId);

            Assert.Equal("E", DB.Executions_GetExecution(targetExecutionId).ExecutionStatus_Code);
            Assert.Contains("Execution was canceled.", LogLines(targetExecutionId));
            Assert.DoesNotContain("done", LogLines(targetExecutionId));
            Assert.Equal("E", DB.Executions_GetExecution(stageExecutionId).ExecutionStatus_Code);
        }

        [Fact]
        public async Task DeployApiRefusesStageWithUnmetApprovalUnlessForced()
        {
            // Only Testing has a gate: one approval by Admin, which is never given. Integration is
            // promoted to but not deployed.
            var testing = new PipelineStage { Name = "Testing" };
            testing.Gate.UserApprovals.Add(new UserApproval { Name = "Admin" });
            var build = CreateBuild("Log-Information \"Deploying\";", null, new PipelineStage { Name = "Integration" }, testing);
            await build.PromoteBuildAsync("Integration");
            var key = "key" + Guid.NewGuid().ToString("N");
            // as the HTTP module does on the first request
            WebPageTestHelper.WebAssembly.GetType(WebPageTestHelper.WebAssemblyName + ".SimpleHandlers.Api.BuildMasterApiKeySecuredHandler").GetMethod("Initialize").Invoke(null, null);
            DB.ApiKeys_CreateOrUpdateApiKey(key, null, new ApiKey { AllowReleaseAndPackageDeploymentApi = true, ImpersonateUser = "Admin" }.SerializeToPersistedObjectXml());
            // Posts the key, the build, the stage Testing and the force flag as a form to the
            // deploy API.
            WebPageResponse Deploy(string force) => WebPageTestHelper.Post("/api/releases/builds/deploy",
                new[] { WebPageTestHelper.Value("key", key), WebPageTestHelper.Value("buildId", build.BuildId.ToString()), WebPageTestHelper.Value("toStage", "Testing"), WebPageTestHelper.Value("force", force) }, null);

            // Without force the unmet approval gives 400 and the build stays at Integration. With
            // force it gets 200 and moves to Testing.
            Assert.Equal(400, Deploy("false").StatusCode);
            Assert.Equal("Integration", DB.Builds_GetBuildSlimById(build.BuildId).Latest_PipelineStage_Name);

            Assert.Equal(200, Deploy("true").StatusCode);
            Assert.Equal("Testing", DB.Builds_GetBuildSlimById(build.BuildId).Latest_PipelineStage_Name);
        }

        [Fact]
        public void ApprovalGivenAndDeletedOnTheBuildPageShowsAtOnce()
        {
            var integration = new PipelineStage { Name = "Integration" };
            integration.Gate.UserApprovals.Add(new UserApproval { Name = "Admin" });
            var build = CreateBuild("Log-Information \"Deploying\";", null, integration);
            var url = "/applications/" + build.Build.Application_Id + "/builds/build?BuildId=" + build.BuildId;
            // the checklist's script raises its event as the approve icon or an approval's delete mark does
            WebPageResponse Raise(string name, string argument)
            {
                // Finds the checklist div's id and copies the page's inputs, setting that
                // control's $value field to 0. It then adds postback fields naming the checklist
                // as event target, with the event's name and argument. The post must redirect to
                // the same URL, and the redirected page is returned.
                var page = WebPageTestHelper.Get(url);
                var list = Regex.Match(page.Body, "<div id=\"([^\"]+)\" class=\"manual-approval-checklist\"").Groups[1].Value;
                var form = page.Inputs.Select(i => i.Key == list + "$value" ? WebPageTestHelper.Value(i.Key, "0") : i).ToList();
                form.AddRange(new[] { WebPageTestHelper.Value("__postback", ""), WebPageTestHelper.Value("__eventTarget", list), WebPageTestHelper.Value("__eventName", name), WebPageTestHelper.Value("__eventArgument", argument) });
                var posted = WebPageTestHelper.Post(url, form);
                Assert.Equal(url, posted.RedirectLocation);
                return WebPageTestHelper.Get(posted.RedirectLocation);
            }

            var approved = Raise("add", "looks good");
            Assert.Contains("1/1 manual approvals received", approved.Text);
            Assert.Contains("looks good", approved.Text);
            // The delete mark's data-id is sent as the delete event's argument. Afterwards both
            // the count and the comment must be gone.
            var deleted = Raise("delete", Regex.Match(approved.Body, "class=\"delete\" data-id=\"(\\d+)\"").Groups[1].Value);
            Assert.Contains("0/1 manual approvals received", deleted.Text);
            Assert.DoesNotContain("looks good", deleted.Text);
        }

        [Fact]
        public void BuildPageOfAPipelineWithNoStagesShowsTheBuild()
        {
            var build = CreateBuild("", null);

            var page = WebPageTestHelper.Get("/applications/" + build.Build.Application_Id + "/builds/build?BuildId=" + build.BuildId);

            Assert.Equal(200, page.StatusCode);
            Assert.Contains("Build 1", page.Text);
        }

        [Fact]
        public void BuildPageOfAPipelineWithoutStageOrder_OffersEveryStage()
        {
            var build = CreateBuild("", null, new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Testing" });
            var pipelineId = Assert.Single(RaftItems.GetItems(build.Build.Application_Id.Value, RaftItemType.Pipeline)).RaftItemId;
            // The pipeline is rewritten with EnforceStageSequence off, so both stages must offer a
            // deploy link.
            RaftItems.WriteItem(pipelineId, new Pipeline { Name = "Standard", EnforceStageSequence = false, Stages = { new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Testing" } } }.ToJson());

            var page = WebPageTestHelper.Get("/applications/" + build.Build.Application_Id + "/builds/build?BuildId=" + build.BuildId);

            Assert.Equal(2, Regex.Matches(page.Body, ">deploy</a>").Count);
        }

        [Fact]
        public async Task PromotionDetailsOpenToADeployerOfItsStagesEnvironment()
        {
            var build = CreateBuild("Log-Information \"Deploying\";", null, new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Testing" });
            foreach (var stage in new[] { "Integration", "Testing" })
                await RunDispatcherAsync(await DeployAsync(new BuildModel(build.BuildId), stage));
            int testing = DB.Environments_GetEnvironments().Single(e => e.Environment_Name == "Testing").Environment_Id;
            // The user may only deploy releases of this application in the Testing environment,
            // and must still be able to open the Testing promotion.
            string deployer = PermissionsTests.CreateUser("deployer", null, build.Build.Application_Id, BuildMasterSecuredTask.DeployRelease, testing);
            var promotion = new BuildModel(build.BuildId).BuildPromotions.Single(p => p.PipelineStage_Name == "Testing");

            Assert.Equal(200, WebPageTestHelper.Get("/builds/promotion?PromotionId=" + promotion.Promotion_Id, deployer).StatusCode);
        }

        [Fact]
        public void BuildVariableSetFromTheTemplate_KeepsTheTemplatesSensitivity()
        {
            var build = CreateBuild("", null);
            var template = new Applications.ReleaseTemplate { Name = "Secret", Pipeline = "Standard" };
            template.TemplateVariables.Add(new Applications.TemplateVariable { Name = "Token", Usage = Applications.TemplateVariableUsage.Build, Sensitive = true });
            RaftItems.WriteItem(new RaftItemId(RaftId.DefaultRaftId, build.Build.Application_Id.Value, RaftItemType.ReleaseTemplate, "Secret"), template.ToJson());
            using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
            using (var cmd = new NpgsqlCommand("UPDATE Releases SET ReleaseTemplate_Name = 'Secret' WHERE Release_Id = @releaseId", conn))
            {
                cmd.Parameters.AddWithValue("releaseId", build.Build.Release_Id.Value);
                conn.Open();
                cmd.ExecuteNonQuery();
            }

            // Saves abc123 for the template's sensitive build variable Token. The release was
            // linked to the template by SQL above, and the stored variable must keep the sensitive
            // flag.
            WebPageTestHelper.PostBack("/builds/variables/edit-by-template?BuildId=" + build.BuildId, "Save Variables", "Admin", "abc123");

            var token = Assert.Single(DB.Variables_GetBuildVariables(build.BuildId));
            Assert.Equal(("Token", true), (token.Variable_Name, (bool)token.Sensitive_Indicator));
        }

        [Fact]
        public async Task FailedStageHoldsTheBuildBackUntilItsPromotionIsOverridden()
        {
            // The plan calls an unknown operation, so the Integration deployment fails and its
            // promotion reads Failed.
            var build = CreateBuild("Do-Something-Unknown;", null, new PipelineStage { Name = "Integration" }, new PipelineStage { Name = "Testing" });
            await RunDispatcherAsync(await DeployAsync(build, "Integration"));
            var failed = Assert.Single(new BuildModel(build.BuildId).BuildPromotions);
            Assert.Equal("Failed", failed.PromotionStatus_Name);

            // The promote page for Testing names the failed stage, and deploying to Testing
            // throws. After the override is posted, the same deploy goes through.
            Assert.Contains("stage Integration is Failed", WebPageTestHelper.Get("/builds/promote?BuildId=" + build.BuildId + "&StageName=Testing").Body);
            await Assert.ThrowsAsync<InvalidOperationException>(() => DeployAsync(new BuildModel(build.BuildId), "Testing"));

            WebPageTestHelper.PostBack("/builds/promote/override?PromotionId=" + failed.Promotion_Id, "Override Deployment as Completed");
            await DeployAsync(new BuildModel(build.BuildId), "Testing");
            Assert.Equal("Testing", DB.Builds_GetBuildSlimById(build.BuildId).Latest_PipelineStage_Name);
        }

        [Fact]
        public async Task RetentionSimulationRunFromItsPageDeletesNothing()
        {
            DB.Builds_GetBuildSlimById(0); // applies the schema
            int policyId;
            // Creates an application, three of its executions with run state "C" and status "S"
            // (one per generate_series row), and a retention policy for that application with
            // Retention_Count 1. The statement returns the policy id.
            using (var conn = new NpgsqlConnection(SharedConfig.ConnectionString))
            using (var cmd = new NpgsqlCommand(
                "WITH a AS (INSERT INTO Applications (Application_Name) VALUES (@name) RETURNING Application_Id),"
                + " e AS (INSERT INTO Executions (ExecutionMode_Code, ExecutionRunState_Code, ExecutionStatus_Code, Application_Id) SELECT 'M', 'C', 'S', Application_Id FROM a, generate_series(1, 3))"
                + " INSERT INTO RetentionPolicies (RetentionPolicy_Name, PurgeType_Code, PurgeIn_Application_Id, Retention_Count) SELECT @name, 'L', Application_Id, 1 FROM a RETURNING RetentionPolicy_Id", conn))
            {
                cmd.Parameters.AddWithValue("name", "Retain" + Guid.NewGuid().ToString("N").Substring(0, 12));
                conn.Open();
                policyId = (int)cmd.ExecuteScalar();
            }
            var applicationId = DB.RetentionPolicies_GetRetentionPolicies(Privobex.Data.YNIndicator.Yes).Single(p => p.RetentionPolicy_Id == policyId).PurgeIn_Application_Id;
            int Executions() => DB.Executions_GetExecutions(1000, "C", null).Count(e => e.Application_Id == applicationId);

            // the run-now page with "Run as a simulation" checked
            var url = "/administration/retention/run-now?RetentionPolicyId=" + policyId;
            var page = WebPageTestHelper.Get(url);
            // The first checkbox in the markup is the one posted as true, together with the
            // Execute Policy button's postback.
            var simulation = Regex.Match(page.Body, "type=\"checkbox\" name=\"([^\"]+)\"").Groups[1].Value;
            var response = WebPageTestHelper.Post(url, page.Inputs.Concat(new[] { WebPageTestHelper.Value(simulation, "true"), WebPageTestHelper.Value("__postback", page.GetButtonId("Execute Policy")) }));
            int executionId = int.Parse(Regex.Match(response.Body, "ExecutionId=(\\d+)").Groups[1].Value);
            await RunDispatcherAsync(executionId);

            Assert.Equal("S", DB.Executions_GetExecution(executionId).ExecutionStatus_Code);
            // With three executions and one retained, the simulation reports 2 to purge, and all 3
            // must still exist.
            Assert.Contains("Would purge 2 execution(s) with their logs.", LogLines(executionId));
            Assert.Equal(3, Executions());
        }
    }
}
