/*
 * Adds the application group and the latest promotion and execution to the slim build shape; every
 * added property has a nullable type.
 */
using System;
using Privobex.BuildMaster.Data;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class Builds_Extended : Builds_Slim
    {
        public int? ApplicationGroup_Id { get; set; }
        public int? Latest_Promotion_Id { get; set; }
        public DateTime? Latest_Promotion_Date { get; set; }
        /// <summary>
        /// A promotion status name and a separate status text are kept side by side.
        /// </summary>
        public string Latest_PromotionStatus_Name { get; set; }
        public string Latest_Promotion_Status { get; set; }
        public int? Latest_Execution_Id { get; set; }
        public string Latest_Execution_RunState_Code { get; set; }
        public string Latest_Execution_Status_Code { get; set; }
    }
}
