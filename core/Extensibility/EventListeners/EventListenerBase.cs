using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Documentation;

namespace Privobex.BuildMaster.Extensibility.EventListeners
{
    /// <summary>
    /// Something done when an event occurs (an event listener of the system, or a post-deployment
    /// listener of a pipeline stage); extensions derive from it. Stored as persisted object XML.
    /// </summary>
    public abstract class EventListenerBase
    {
        /// <summary>The user who owns the listener (set from its stored row when it is listed).</summary>
        [Browsable(false)]
        public string OwnerUsername { get; set; }

        /// <summary>The help text of a listener's event code setting: the events that are recorded.</summary>
        protected const string EventCodeHelp = "The code of the event to act on: DEPCMP (a pipeline stage deployment completed) or BLDDEP (a build was marked as deployed).";

        /// <summary>The codes of the events the listener acts on.</summary>
        public abstract IEnumerable<string> GetEventTypes();

        /// <summary>The OtterScript plan run (as an event listener execution) when one of its events occurs.</summary>
        public abstract string GetPlanText();

        /// <summary>The description shown in lists: the type's [Description] unless the listener says more.</summary>
        public virtual RichDescription GetCustomDescription()
        {
            var attr = (DescriptionAttribute)TypeDescriptor.GetAttributes(this)[typeof(DescriptionAttribute)];
            return new RichDescription(string.IsNullOrEmpty(attr?.Description) ? this.GetType().Name : attr.Description);
        }
    }
}
