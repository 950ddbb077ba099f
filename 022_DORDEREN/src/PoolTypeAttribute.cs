using System;

namespace DORDEREN;

/// <summary>
/// Names, on a module's state struct, the module and the state types of the pool that stores it.
/// </summary>
[AttributeUsage(AttributeTargets.Struct)]
public sealed class PoolTypeAttribute<TModule, TState, TGlobalState, TFxState> : Attribute;
