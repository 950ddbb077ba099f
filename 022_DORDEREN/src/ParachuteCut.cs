/*
 * Two modules let the parachutes on a part be deployed and cut away through the vehicle's
 * activation sequence. Each property query reads the parent part's Parachute modules fresh and
 * caches no result. SetIsActive only queues a request in the shared activation input buffer.
 * ArmAll and CutAll do the actual work on each parachute. Save data keeps the enabled flag and the
 * sequence number, and the XML writes each one only when it differs from its default.
 */
using Ellatix.Logging;
using System.Xml.Serialization;

namespace DORDEREN
{
    public class ParachuteCut : Module<ParachuteCut>, IDisposable, ISequenced, IActivate, IPartParent, IEnable
    {
        public const string TEMPLATE_ID = "ParachuteCut";
        /// <summary>
        /// Cut counts as active once no parachute has a canopy. A part with no parachutes is
        /// therefore always active, so SetIsActive never queues a cut for it.
        /// </summary>
        public bool IsActive
        {
            get
            {
                var parachutes = Parent.Modules.Get<Parachute>();
                for (int i = 0; i < parachutes.Length; i++)
                {
                    var cp = parachutes[i];
                    if (cp.HasCanopy)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        public int Sequence
        {
            get;
            set;
        }
        public bool IsEnabled { get; private set; } = true;
        public ParachuteCut(string templateId, bool enabled) : base(templateId)
        {
            IsEnabled = enabled;
        }
        public void SetIsEnabled(bool enabled)
        {
            // Returning early on an unchanged value skips the sequence bump and the cache resets
            // below.
            if (IsEnabled == enabled) return;
            IsEnabled = enabled;
            if (enabled)
            {
                var pDeploy = Parent.Modules.Get<ParachuteDeploy>();
                // Enabling the cut places it after the deploy step. For example, if deploy is at 3
                // and cut is at 2, cut becomes 4; if cut is already at 5 it stays there. Only the
                // first ParachuteDeploy on the part is compared.
                if (pDeploy.Length > 0 && Sequence <= pDeploy[0].Sequence)
                {
                    Sequence = pDeploy[0].Sequence + 1;
                }
            }
            // Properties are reset on this part and on its full part when that is a different
            // object. The sequence list caches are cleared last so the new enabled state and
            // sequence take effect.
            Parent.ResetModuleProperties();
            var fullP = Parent.FullPart;
            if (fullP != Parent)
                fullP.ResetModuleProperties();
            fullP.Tree.SequenceList.ResetCaches();
        }

        public void SetIsActive(Vehicle vehicle, bool activationState)
        {
            // Only an activating call on an enabled, not yet active cut is queued. Deactivation
            // requests are ignored.
            if (!IsEnabled || IsActive || !activationState)
                return;
            InputEvents.IActivateInputBuffer.Add(new InputEvents.IActivateInputData()
            {
                Operation = InputEvents.ActivateOp.ParachuteCut,
                Vehicle = vehicle,
                ParachuteCut = this
            });
        }

        public void CutAll()
        {
            var parachutes = Parent.Modules.Get<Parachute>();
            for (int i = 0; i < parachutes.Length; i++)
            {
                var cp = parachutes[i];
                cp.CutAway();
            }
        }

        public override ModuleBase.SaveDataBase? GetSaveData(ref uint localRunningId, ModuleStateList states)
        {

            // Enabled and Sequence are always captured here, and localRunningId is advanced by
            // one. The ShouldSerialize methods decide what reaches the XML.
            return new SaveData
            {
                LocalInstanceId = localRunningId++,
                InstanceOf = TemplateId,
                Enabled = IsEnabled,
                Sequence = Sequence
            };
        }

        public override void ApplySaveData(ModuleBase.SaveDataBase saveDataBase, ModuleStateList states)
        {
            var saveData = (SaveData)saveDataBase;
            // SetIsEnabled runs first and may bump Sequence. A nonzero saved Sequence then
            // overrides that bump, while zero means none was stored and keeps the current value.
            SetIsEnabled(saveData.Enabled);
            if (saveData.Sequence != 0)
            {
                Sequence = saveData.Sequence;
            }
        }

        [XmlType(TypeName = "ParachuteCutData")]
        public class SaveData : ModuleBase.SaveDataBase
        {
            [XmlAttribute]
            public int Sequence = 0;
            [XmlAttribute]
            public bool Enabled = true;
            /// <summary>
            /// XmlSerializer writes Enabled only when it is false and Sequence only when it is
            /// nonzero, so default values produce no attributes.
            /// </summary>
            public bool ShouldSerializeEnabled()
            {
                return !Enabled;
            }
            public bool ShouldSerializeSequence()
            {
                return Sequence != 0;
            }
            public override void OnDataLoad(Mod mod)
            {

            }
        }
    }

    public class ParachuteDeploy : Module<ParachuteDeploy>, IDisposable, ISequenced, IActivate, IPartParent, IEnable
    {
        public const string TEMPLATE_ID = "ParachuteDeploy";
        /// <summary>
        /// Deploy is enabled if at least one parachute is both fitted and enabled. With no
        /// parachutes it is disabled.
        /// </summary>
        public bool IsEnabled
        {
            get
            {
                var parachutes = Parent.Modules.Get<Parachute>();
                for (int i = 0; i < parachutes.Length; i++)
                {
                    var cp = parachutes[i];
                    if (!cp.Fitted || !cp.IsEnabled) continue;
                    return true;
                }
                return false;
            }
        }
        /// <summary>
        /// Every parachute receives the flag, including parachutes that are not fitted.
        /// </summary>
        public void SetIsEnabled(bool enabled)
        {
            var parachutes = Parent.Modules.Get<Parachute>();
            for (int i = 0; i < parachutes.Length; i++)
            {
                var cp = parachutes[i];
                cp.SetIsEnabled(enabled);
            }
        }
        /// <summary>
        /// Unfitted and disabled parachutes are ignored. Deploy is active once none of the
        /// remaining ones is Stowed, which is also true when none remain.
        /// </summary>
        public bool IsActive
        {
            get
            {
                var parachutes = Parent.Modules.Get<Parachute>();
                for (int i = 0; i < parachutes.Length; i++)
                {
                    var cp = parachutes[i];
                    if (!cp.Fitted || !cp.IsEnabled) continue;
                    if (cp.State == ChuteState.Stowed)
                    {
                        return false;
                    }
                }
                return true;
            }
        }
        public int Sequence
        {
            get;
            set;
        }
        public bool IsDrogue { get; }
        public ParachuteDeploy(string templateId, bool isDrogue) : base(templateId)
        {
            IsDrogue = isDrogue;
        }

        public void SetIsActive(Vehicle vehicle, bool activationState)
        {
            // Like the cut, a request is queued only for an enabled, inactive deploy that is being
            // activated.
            if (!IsEnabled || IsActive || !activationState)
                return;
            InputEvents.IActivateInputBuffer.Add(new InputEvents.IActivateInputData()
            {
                Operation = InputEvents.ActivateOp.Parachute,
                Vehicle = vehicle,
                ParachuteDeploy = this
            });
        }

        public void ArmAll()
        {
            var parachutes = Parent.Modules.Get<Parachute>();
            for (int i = 0; i < parachutes.Length; i++)
            {
                var cp = parachutes[i];
                cp.Arm();
            }
        }

        public override ModuleBase.SaveDataBase? GetSaveData(ref uint localRunningId, ModuleStateList states)
        {
            // A zero sequence yields no save record and leaves localRunningId unchanged. Loading
            // then keeps whatever sequence the module already has.
            if (Sequence == 0)
            {
                return null;
            }
            return new SaveData
            {
                LocalInstanceId = localRunningId++,
                InstanceOf = TemplateId,
                Sequence = Sequence
            };
        }

        public override void ApplySaveData(ModuleBase.SaveDataBase saveDataBase, ModuleStateList states)
        {
            var saveData = (SaveData)saveDataBase;
            if (saveData.Sequence != 0)
            {
                Sequence = saveData.Sequence;
            }
        }

        [XmlType(TypeName = "ParachuteDeployData")]
        public class SaveData : ModuleBase.SaveDataBase
        {
            [XmlAttribute]
            public int Sequence = 0;
            public bool ShouldSerializeSequence()
            {
                return Sequence != 0;
            }

            public override void OnDataLoad(Mod mod)
            {
            }
        }
    }
}
