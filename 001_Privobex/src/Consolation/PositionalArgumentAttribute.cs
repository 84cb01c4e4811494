/*
 * Marker with no data, allowed once on a parameter.
 */
using System;

namespace Privobex.Consolation
{
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false)]
    public sealed class PositionalArgumentAttribute : Attribute
    {
    }
}
