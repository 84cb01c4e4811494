using System;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>
    /// How an event listener type may be used: by default only users who manage everything
    /// (<see cref="Web.Security.SecurityTasks.ManageAll"/>) may add or edit one.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class EventListenerPropertiesAttribute : Attribute
    {
        public bool RequiresManageAllPrivileges { get; set; } = true;
    }
}
