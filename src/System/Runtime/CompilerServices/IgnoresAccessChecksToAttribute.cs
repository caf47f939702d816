/*
 * Declares the attribute letting this assembly bypass access checks on named assemblies.
 */
using System;

namespace System.Runtime.CompilerServices
{
    [AttributeUsageAttribute(AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute(string assemblyName) : Attribute;
}
