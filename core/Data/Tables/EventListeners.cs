/*
 * Describes an event listener with its description, configuration text, owning user, active flag
 * and plan text.
 */
using System;

namespace Privobex.BuildMaster.Data.Tables
{
    public sealed class EventListeners
    {
        public int EventListener_Id { get; set; }
        public string EventListener_Description { get; set; }
        public string EventListener_Configuration { get; set; }
        public string Owner_User_Name { get; set; }
        public bool Active_Indicator { get; set; }
        public string Plan_Text { get; set; }
    }
}
