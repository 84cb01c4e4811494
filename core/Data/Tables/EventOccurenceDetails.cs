/*
 * Holds one named detail value of an event occurrence, keyed by the occurrence id.
 */
namespace Privobex.BuildMaster.Data.Tables
{
    public sealed partial class EventOccurenceDetails
    {
        public int EventOccurence_Id { get; set; }
        public string Detail_Name { get; set; }
        public string Detail_Value { get; set; }
    }
}
