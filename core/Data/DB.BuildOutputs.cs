/*
 * Reads the outputs that executions captured. A build's list is found through the executions
 * carrying its Build_Id and leaves out Output_Bytes, so listing many outputs doesn't load their
 * content. A single output, content included, is then fetched by its execution id and sequence.
 */
using System.Collections.Generic;
using Privobex.BuildMaster.Data.Tables;

namespace Privobex.BuildMaster.Data
{
    partial class DB
    {
        /// <summary>
        /// Ordered by creation time, then execution and sequence, so outputs created at the same
        /// instant keep a fixed order.
        /// </summary>
        public static List<BuildOutputs> BuildOutputs_GetOutputs(int buildId) => Context.Default.BuildOutputs_GetOutputs(buildId);
        /// <summary>
        /// Picks the output by the execution id and sequence pair that BuildOutputs_GetOutputs
        /// lists for it.
        /// </summary>
        public static BuildOutputs BuildOutputs_GetOutput(int executionId, int outputSequence) => Context.Default.BuildOutputs_GetOutput(executionId, outputSequence);

        partial class Context
        {
            /// <summary>The outputs that the build's executions captured (without their content), oldest first.</summary>
            public List<BuildOutputs> BuildOutputs_GetOutputs(int buildId) => this.Query<BuildOutputs>(
                "SELECT o.Execution_Id, o.Output_Sequence, o.Output_Name, o.OutputType_Code, o.CreatedOn_Date FROM BuildOutputs o JOIN Executions e ON e.Execution_Id = o.Execution_Id"
                + " WHERE e.Build_Id = @buildId ORDER BY o.CreatedOn_Date, o.Execution_Id, o.Output_Sequence",
                new { buildId });

            /// <summary>One output with its content.</summary>
            public BuildOutputs BuildOutputs_GetOutput(int executionId, int outputSequence) => this.QueryFirst<BuildOutputs>(
                "SELECT Execution_Id, Output_Sequence, Output_Name, OutputType_Code, Output_Bytes, CreatedOn_Date FROM BuildOutputs WHERE Execution_Id = @executionId AND Output_Sequence = @outputSequence",
                new { executionId, outputSequence });
        }
    }
}
