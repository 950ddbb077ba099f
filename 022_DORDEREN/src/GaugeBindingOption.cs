using System;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;

namespace DORDEREN
{
    /// <summary>
    /// Generic entry describing a typed binding option, listed in
    /// <c>GaugeEditor.GaugeBindingOptions</c>.
    /// A null <see cref="Type"/> means "no binding selected" and is rendered as a fixed
    /// "None" entry.
    /// </summary>
    public readonly record struct GaugeBindingOption(Type? Type) : IComboable
    {
        /// <summary>
        /// FullName separates same-named types in different namespaces; the null Type gets the key
        /// "None".
        /// </summary>
        public string GetKey() => Type?.FullName ?? Type?.Name ?? "None";
        public string GetName() => Type == null ? "None" : Type.Name;
        public bool IsEnabled => true;
    }
}
