/*
 * Gives every execution kind one way to run and end. ExecuteAsync opens a log scope and hands a
 * BatchLogger and the cancellation token to the subclass's RunAsync. It then combines the
 * subclass's result with the logger's status and stores the final status. Cancel and Dispose share
 * the one token source: ExecutionDispatcherRunner cancels it for a canceled execution and disposes
 * it when the run ends.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Privobex.BuildMaster.Data;
using Privobex.BuildMaster.Data.Domains;
using Privobex.BuildMaster.Execution;
using Privobex.Diagnostics;

namespace Privobex.BuildMaster.Windows.ServiceApplication.Executions
{
    /// <summary>
    /// An execution whose work logs into a new log scope of the execution; it is completed with
    /// the worst level logged (S normal, W warning, E error), or E when the work throws.
    /// </summary>
    internal abstract class ActiveLoggedExecution : ActiveExecution
    {
        private readonly CancellationTokenSource cancellation = new CancellationTokenSource();

        protected ActiveLoggedExecution(int executionId)
        {
            this.ExecutionId = executionId;
        }

        public int ExecutionId { get; }

        /// <summary>
        /// Throws ObjectDisposedException once Dispose has run, which the dispatcher catches.
        /// </summary>
        public override void Cancel() => this.cancellation.Cancel();

        public override ActiveExecutionStatus GetStatus() => new ActiveExecutionStatus(null);

        /// <summary>
        /// The execution's work; returns the status code it ends with, or null for the logger's.
        /// </summary>
        protected abstract Task<string> RunAsync(ILogger logger, CancellationToken cancellationToken);

        public override async Task ExecuteAsync()
        {
            // Starts as E so that a throw before the status is computed, such as a failing log
            // scope, still completes the execution as an error.
            string statusCode = ExecutionStatus.Error;
            try
            {
                int logScopeId;
                using (var db = new DB.Context())
                {
                    logScopeId = (await db.Executions_CreateLogScopeAsync(this.ExecutionId, new byte[0], null, DateTime.UtcNow, null).ConfigureAwait(false)).Value;
                }

                using (var logger = new BatchLogger(this.ExecutionId, logScopeId))
                {
                    logger.MessageLogged += (s, e) => this.OnMessageLogged(e);
                    string result = null;
                    try
                    {
                        result = await this.RunAsync(logger, this.cancellation.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        logger.LogError("Execution was canceled.");
                    }
                    catch (Exception ex)
                    {
                        logger.LogError("Unhandled error: " + ex);
                    }

                    // The worse of the two wins: a null result with a warning logged gives W, and
                    // a W result with an error logged gives E.
                    statusCode = result == ExecutionStatus.Error || logger.StatusCode == ExecutionStatus.Error ? ExecutionStatus.Error
                        : result == ExecutionStatus.Warning || logger.StatusCode == ExecutionStatus.Warning ? ExecutionStatus.Warning
                        : ExecutionStatus.Normal;
                }
            }
            finally
            {
                // In finally so the status is stored even when the steps above throw.
                await DB.Executions_CompleteExecutionAsync(this.ExecutionId, statusCode).ConfigureAwait(false);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                this.cancellation.Dispose();
            base.Dispose(disposing);
        }
    }
}
