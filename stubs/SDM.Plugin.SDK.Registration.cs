// Stands in for the SDM host's plug-in registration (SDM.Plugin.SDK.Registration), which can't be had here.
using System;

namespace SDM.Plugin.SDK.Registration;

/// <summary>Marks the class that the host registers as the one instance of TService.</summary>
[AttributeUsage(AttributeTargets.Class, Inherited = false)]
public sealed class SingletonAttribute<TService> : Attribute
{
}
