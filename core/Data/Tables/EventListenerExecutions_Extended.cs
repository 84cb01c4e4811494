/*
 * Adds the listener, the event occurrence and the plan text as raw bytes to the shared execution
 * columns.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class EventListenerExecutions_Extended : Executions_Extended
    {
        public int? EventListener_Id { get; set; }
        public int? EventOccurence_Id { get; set; }
        public byte[] PlanText_Bytes { get; set; }
    }
}
