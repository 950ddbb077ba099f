/*
 * Creates decoupler modules for a part from its template entries, each bound to one named
 * connector, and splits the vehicle at that connector. Activation does not split at once:
 * SetIsActive queues a decouple input event, and Decouple later does the split with the module's
 * force, then plays a sound and attaches scaled particle emitters. Enabled state and sequence
 * number round-trip through save data, and each is written only when it differs from its default.
 */
using Ellatix.Logging;
using Ellatix.Numerics;
using System;
using System.Xml.Serialization;

namespace DORDEREN;

public class Decoupler : Module<Decoupler>, ISequenced, IActivate, IPartParent, IEnable, IDisposable, IRescale
{
    [XmlType(TypeName = "Decoupler")]
    public class TemplateData : TemplateDataBase
    {
        [XmlAttribute] public string ConnectorId = "";
        [XmlAttribute] public float Force;

        public override void OnDataLoad(Mod mod)
        {
            // An empty id is logged as an error but not rejected; CreateComponents then finds no
            // matching connector and skips the module with a warning.
            if (ConnectorId.Length == 0)
                DefaultCategory.Log.Error($"Decoupler '{Id}' does not list an associated connector");
        }
    }
    [XmlType(TypeName = "DecouplerData")]
    public class SaveData : SaveDataBase
    {
        [XmlAttribute] public bool Enabled = true;
        [XmlAttribute] public int Sequence;

        /// <summary>
        /// XmlSerializer consults ShouldSerialize methods, so Enabled is written only when false
        /// and Sequence only when non-zero.
        /// </summary>
        public bool ShouldSerializeEnabled() => !Enabled;
        public bool ShouldSerializeSequence() => Sequence != 0;
        public override void OnDataLoad(Mod mod) { }
    }

    public required Part.Connector Connector;
    public float Force;
    private readonly TemplateData _template;
    public int Sequence { get; set; }

    public bool IsEnabled { get; private set; } = true;
    public bool IsActive { get; private set; }

    public Decoupler(string templateId, TemplateData template) : base(templateId)
    {
        _template = template;
        Force = template.Force;
    }

    public static void CreateComponents(Part part, PartTemplate template, PartInstance instance)
    {
        // A part may carry several decoupler entries, and each gets its own module, bound to the
        // first connector whose id equals its ConnectorId.
        foreach (var c in template.Components)
        {
            if (c is not TemplateData template2) continue;

            Part.Connector? connector = null;
            foreach (var conn in part.Connectors)
            {
                if (conn.Id == template2.ConnectorId)
                {
                    connector = conn;
                    break;
                }
            }

            if (connector == null)
            {
                DefaultCategory.Log.Warning(
                    $"Decoupler connector id '{template2.ConnectorId}' could not be found for part '{template.Id}'");
                continue;
            }

            var decoupler = new Decoupler(template2.Id, template2)
            {
                Parent = part,
                Connector = connector
            };

            part.Modules.Add(decoupler);
        }
    }

    /// <summary>
    /// On a real change, the parent part is reset, then its full part if that is a different part,
    /// then the sequence list caches, so properties and staging reflect the new state.
    /// </summary>
    public void SetIsEnabled(bool enabled)
    {
        if (IsEnabled == enabled)
            return;
        IsEnabled = enabled;
        Parent.ResetModuleProperties();
        var from = Parent.FullPart;
        if (from != Parent)
            from.ResetModuleProperties();
        from.Tree.SequenceList.ResetCaches();
    }

    public void SetIsActive(Vehicle? vehicle, bool activationState)
    {
        // Disabled decouplers ignore activation. An event is queued only when switching on, with a
        // vehicle given and the connector currently joining another part.
        if (!IsEnabled)
            return;

        if (!IsActive && activationState && vehicle != null && Connector.Connection?.OtherPart(Parent.FullPart) is {} p)
        {
            var data = new InputEvents.IActivateInputData
            {
                Operation = InputEvents.ActivateOp.Decouple,
                Vehicle = vehicle,
                Decoupler = this
            };
            InputEvents.IActivateInputBuffer.Add(data);
        }
    }

    /// <summary>
    /// Always computed from the template value, so repeated rescaling never compounds: a template
    /// force of 1000 with an area factor of 4 gives 4000.
    /// </summary>
    public void SetScale(in ScaleFactors scale)
    {
        Force = _template.Force * (float) scale.Area;
    }

    public Vehicle? Decouple(Vehicle oldVehicle)
    {
        // Prefers the vehicle that currently owns the part over the caller's vehicle. When Split
        // yields no new vehicle, no sound or particles follow and null is returned.
        var from = Parent.FullPart.Tree.OwningVehicle ?? oldVehicle;
        var newVehicle = from.Split(Connector, Force, out _);
        if (newVehicle == null) return null;

        var decouple = ModLibrary.Get<SoundBehavior>("Decouple");
        GameAudio.PlaySound(decouple, new SpatialAudio(newVehicle), out _);

        if (Program.Instance.ParticleSystem.GetAndInitializeEmitters("Decouple", out var emitters))
        {
            foreach (var handle in emitters)
            {
                var emitter = handle.TryGet();
                if (emitter == null)
                    continue;
                // Denser atmosphere means fewer particles: with a maximum of 200 and a pressure of
                // 50 the count is 150, and any pressure of 200 or more clamps it to 0.
                var num = float.Clamp(emitter.MaximumParticleCount - from.PhysicsEnvironment.AtmosphericPressure,
                    0.0f, emitter.MaximumParticleCount);
                emitter.LocalOffset = float4x4.Pack(Connector.MatrixAsmb2VehicleAsmb);
                emitter.EmitterSpawnInfo.Radius *= (float)Connector.Scale.R;
                emitter.EmitterSpawnInfo.Extents *= (float)Connector.Scale.R;
                emitter.ParticleInfo.Size *= (float)Connector.Scale.R;
                // The emitter goes with whichever of the two vehicles still holds this part, and
                // its offset and sizes follow the connector's scale.
                emitter.Context.Vehicle = from.Parts.Contains(Parent.FullPart) ? from : newVehicle;
                emitter.Origin = emitter.Context.Vehicle.BubbleOrigin;
                emitter.Context.Part = Parent;
                emitter.MaximumParticleCount = (int)num;
                newVehicle.AddEmitter(handle);
            }
        }

        return newVehicle;
    }

    public override SaveDataBase GetSaveData(ref uint localRunningId, ModuleStateList states)
    {
        return new SaveData
        {
            LocalInstanceId = localRunningId++,
            InstanceOf = TemplateId,
            Enabled = IsEnabled,
            Sequence = Sequence
        };
    }

    public override void ApplySaveData(SaveDataBase saveDataBase, ModuleStateList states)
    {
        var data = (SaveData) saveDataBase;
        SetIsEnabled(data.Enabled);
        // A zero sequence is never written, so it leaves the current Sequence unchanged instead of
        // overwriting it.
        if (data.Sequence != 0)
            Sequence = data.Sequence;
    }

    void IRescale.SetScale(in ScaleFactors scale) => SetScale(in scale);
}
