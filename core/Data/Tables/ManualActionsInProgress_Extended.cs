/*
 * Carries one manual action of an execution, keyed by execution id and sequence, with its task,
 * assignee, timing, completion, comment and external link, and exposes its build through
 * IBuildData.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    /// <summary>
    /// A manual action of an execution that has not completed, with the execution's application,
    /// release and build.
    /// </summary>
    public sealed class ManualActionsInProgress_Extended : IBuildData
    {
        /// <summary>
        /// This explicit IBuildData member turns a null Build_Id into 0, so code reading builds
        /// through the interface gets 0 for an action with no build.
        /// </summary>
        int IBuildData.Build_Id => this.Build_Id ?? 0;
        public int Execution_Id { get; set; }
        public int ManualAction_Sequence { get; set; }
        public string Task_Name { get; set; }
        public string Task_Description { get; set; }
        public string AssignedTo_Principal_Name { get; set; }
        public DateTime ActionStarted_Date { get; set; }
        /// <summary>
        /// The completion flag and the nullable completion date and user sit side by side, with no
        /// check here that they agree.
        /// </summary>
        public bool ActionComplete_Indicator { get; set; }
        public string Complete_User_Name { get; set; }
        public DateTime? ActionCompleted_Date { get; set; }
        public string Comment_Text { get; set; }
        public string ExternalLink_Text { get; set; }
        public string ExternalLink_Url { get; set; }
        public int? Application_Id { get; set; }
        public string Application_Name { get; set; }
        public int? Release_Id { get; set; }
        /// <summary>
        /// Has Release_Name but no Release_Number.
        /// </summary>
        public string Release_Name { get; set; }
        public int? Build_Id { get; set; }
        public string Build_Number { get; set; }
    }
}
