// Replacement for the outside Privobex.Extensibility library: the base class of secure resources (a
// server, feed or repository address, with the name of the credentials used to reach it).
using System;
using System.Collections.Generic;
using Privobex.Documentation;
using Privobex.Extensibility.Credentials;

namespace Privobex.Extensibility.SecureResources
{
    public abstract class SecureResource
    {
        /// <summary>The kinds of credentials the resource can use; any by default.</summary>
        public virtual IEnumerable<Type> CompatibleCredentials => new[] { typeof(SecureCredentials) };

        public virtual RichDescription GetDescription() => null;
    }
}
