// Replacement for the outside Privobex.Extensibility library: the base class of issue sources (an
// external issue tracker's project whose issues are pulled into BuildMaster, reached through a
// named secure resource).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Documentation;
using Privobex.Extensibility.SecureResources;

namespace Privobex.Extensibility.IssueSources
{
    public abstract class IssueSource
    {
        /// <summary>The name of the secure resource the source reaches its tracker through; null for none.</summary>
        [Browsable(false)]
        public string ResourceName { get; set; }

        /// <summary>The kinds of secure resources the source can use; any by default.</summary>
        public virtual IEnumerable<Type> CompatibleResources => new[] { typeof(SecureResource) };

        public virtual RichDescription GetDescription() => null;
    }
}
