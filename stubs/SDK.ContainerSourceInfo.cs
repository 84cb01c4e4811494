// Stand-in: container sources are outside container registries. No container source types are
// installed in this program, so none are found.
using System.Collections.Generic;

namespace Privobex
{
    partial class SDK
    {
        /// <summary>The container sources (secure resources of a container source type) the product knows.</summary>
        public static IEnumerable<ContainerSourceInfo> GetContainerSources() => new ContainerSourceInfo[0];

        public sealed class ContainerSourceInfo
        {
            public SecureResourceInfo ResourceInfo { get; set; }
        }
    }
}
