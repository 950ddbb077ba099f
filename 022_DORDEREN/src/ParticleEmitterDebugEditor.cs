/*
 * Provides a debug window for composing a particle emitter with any number of child emitters,
 * spawning it live and exporting it as XML. It also provides a static entry point that writes an
 * already loaded emitter reference in the same XML layout. The static class owns one lazily
 * created window: Toggle creates it on first use and shows or hides that same instance afterwards.
 * On each draw, the window edits plain fields through ImGui widgets. Spawn turns those fields into
 * emitter references for the program's particle system, and Copy XML serializes the same fields.
 * Both export paths end in the window's internal AppendEmitterXml, so they share element order and
 * number formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Ellatix.ImGuiApi;
using Ellatix.Numerics;
using Ellatix.Strings;
using DORDEREN.Rendering.Particles;

namespace DORDEREN;

public static class ParticleEmitterDebugEditor
{
    /// <summary>
    /// Single window shared by all callers. It stays null until the first Toggle, so IsOpen reports
    /// false before then.
    /// </summary>
    private static DebugWindow? _instance;

    public static bool IsOpen => _instance?.IsShown ?? false;

    public static void Toggle()
    {
        // The first call only constructs the window at 500 by 800 and does not toggle it. Every
        // later call toggles the same instance, so edited settings survive closing and reopening.
        if (_instance == null)
            _instance = new DebugWindow(new float2(500, 800));
        else
            _instance.Toggle();
    }

    /// <summary>
    /// Writes a loaded emitter as the XML the editor copies: an element named
    /// <paramref name="elementName"/> carrying <paramref name="id"/>, the emitter's settings, and
    /// each child emitter in its own ParticleEmitters block.
    /// </summary>
    public static void AppendEmitterXml(StringBuilder sb, string elementName, ParticleEmitterReference emitter, string indent, string id)
    {
        sb.AppendLine($"{indent}<{elementName} Id=\"{id}\">");
        // The body goes four spaces deeper than the element's own tags. For an empty indent the
        // tags sit at column 0 and the settings at four spaces.
        AppendEmitterBody(sb, emitter, indent + "    ");
        sb.AppendLine($"{indent}</{elementName}>");
    }

    /// <summary>
    /// Flattens a reference into the arguments of DebugWindow.AppendEmitterXml, then recurses into
    /// its child emitters. A tree of any depth is written, with each level four spaces deeper than
    /// its parent.
    /// </summary>
    private static void AppendEmitterBody(StringBuilder sb, ParticleEmitterReference emitter, string indent)
    {
        // Converts the updater list into one flag per enum name, the same shape the window keeps.
        // An updater listed twice just sets its flag twice, so it is written once. Flags come out
        // in enum order, not list order.
        var updaterEnabled = new bool[Enum.GetNames<ParticleEmitterReference.ParticleUpdater>().Length];
        foreach (var updater in emitter.Updaters)
        {
            // The { } pattern binds the value and skips it only when it is null. A present value
            // is used directly as an array index, so updater values must lie between 0 and the
            // name count minus one.
            if (updater is { } enabled)
                updaterEnabled[(int)enabled] = true;
        }

        // A missing mesh writes an empty Id attribute. A missing renderer falls back to the enum's
        // default value, whose integer then selects the renderer name. Every other enum is cast to
        // int to pick its name by position.
        DebugWindow.AppendEmitterXml(sb, emitter.Mesh?.Id ?? "", emitter.MaxParticles, (int)(emitter.Renderer ?? default),
            updaterEnabled, (int)emitter.SpawnMode, (int)emitter.EmitterSpawnLogic, emitter.EmitterSize,
            emitter.EmitterExtents, emitter.SpawnRate, emitter.SpawnDuration, emitter.Force, emitter.EmitterExtra,
            (int)emitter.ParticleSpawnLogic, emitter.ParticleColor, emitter.ParticleColorShift, emitter.ParticleLifespan,
            emitter.ParticleSize, emitter.ParticleVelocity, emitter.ParticleVelocityShift,
            emitter.ParticleAngularVelocity, emitter.ParticleExtra, indent);

        // Each child gets its own ParticleEmitters block at this level's indent. For example, a
        // root written with an empty indent puts its body at four spaces, a child's block tags at
        // four and that child's body at eight.
        foreach (var child in emitter.ParticleEmitters)
        {
            sb.AppendLine($"{indent}<ParticleEmitters>");
            AppendEmitterBody(sb, child, indent + "    ");
            sb.AppendLine($"{indent}</ParticleEmitters>");
        }
    }

    /// <summary>
    /// Holds the editable settings for one root emitter and a list of child configurations. It
    /// draws them with ImGui, spawns them through the particle system and serializes them to XML.
    /// Combo selections are stored as positions in the cached enum name arrays, and those positions
    /// are cast straight to the enum types. The arrays and the casts therefore only agree while
    /// enum values run from 0 upward without gaps.
    /// </summary>
    private sealed class DebugWindow : ImGuiWindow, IStaticWindow, IDisposable
    {
        #region Member Fields
        /// <summary>
        /// Set on the first Copy XML and never cleared here, so the confirmation line keeps showing
        /// for the rest of the window's life.
        /// </summary>
        private bool _xmlCopied;
        #endregion

        #region Instance Fields
        /// <summary>
        /// Emitters from the most recent Spawn, kept so the next Spawn or Reset can reset them. It
        /// starts with room for four and grows as needed.
        /// </summary>
        private readonly List<ParticleEmitter<ParticleUpdateData, ParticleRenderData>> _activeEmitters = new(4);
        #endregion

        #region Root Emitter
        /// <summary>
        /// Each text field pairs an ImInputString buffer of 128 bytes, which the widget edits, with
        /// a string copy. The copy is refreshed only when the widget reports a change. Both start
        /// with the same text, so the export matches the display before any edit.
        /// </summary>
        private string _idStr = "NewEmitter";
        private readonly ImInputString _id = new(128, "NewEmitter"u8);

        private string _meshIdStr = "ParticleSphere";
        private readonly ImInputString _meshId = new(128, "ParticleSphere"u8);

        /// <summary>
        /// Default numbers for a new root emitter. The index fields are positions into the name
        /// caches below, not enum values chosen by name.
        /// </summary>
        private int _maxParticles = 1024;
        private int _rendererIndex;
        /// <summary>
        /// One flag per updater enum name, indexed by the updater's integer value. The constructor
        /// turns two of them on.
        /// </summary>
        private readonly bool[] _updaterEnabled = new bool[UpdaterNames.Length];

        private int _spawnModeIndex = 1;
        private int _emitterShapeIndex = 1;
        private float _emitterSize = 1f;
        private float3 _emitterExtents = new(0.35f, 0f, 0f);
        private float _spawnRate = 64f;
        private float _spawnDuration = 30f;
        private float3 _force;
        private float4 _emitterExtra;

        private int _particleSpawnTypeIndex = 3;
        private float4 _particleColor = new(1f, 1f, 1f, 1f);
        private float3 _colorShift = new(0.25f, 0.25f, 0f);
        private float2 _lifespan = new(1f, 4f);
        private float2 _particleSize = new(0.01f, 0.03f);
        private float3 _velocity = new(1f);
        private float _velocityShift;
        private float3 _angularVelocity;
        private float4 _particleExtra;
        #endregion

        #region Child Emitters
        /// <summary>
        /// Settings for one child emitter, mirroring the root fields with three differences: it has
        /// no Id, it has no children of its own, and it defaults to 64 particles instead of 1024.
        /// The fields are public so the draw code can pass them by ref to ImGui.
        /// </summary>
        private sealed class ChildConfig
        {
            public readonly ImInputString MeshId = new(128, "ParticleSphere"u8);
            public string MeshIdStr = "ParticleSphere";

            public int MaxParticles = 64;
            public int RendererIndex;
            public readonly bool[] UpdaterEnabled = new bool[UpdaterNames.Length];

            public int SpawnModeIndex = 1;
            public int EmitterShapeIndex = 1;
            public float EmitterSize = 1f;
            public float3 EmitterExtents = new(0.35f, 0f, 0f);
            public float SpawnRate = 64f;
            public float SpawnDuration = 30f;
            public float3 Force;
            public float4 EmitterExtra;

            public int ParticleSpawnTypeIndex = 3;
            public float4 ParticleColor = new(1f, 1f, 1f, 1f);
            public float3 ColorShift = new(0.25f, 0.25f, 0f);
            public float2 Lifespan = new(1f, 4f);
            public float2 ParticleSize = new(0.01f, 0.03f);
            public float3 Velocity = new(1f);
            public float VelocityShift;
            public float3 AngularVelocity;
            public float4 ParticleExtra;

            /// <summary>
            /// Matches the root window's default of SimpleMovement and Age enabled.
            /// </summary>
            public ChildConfig()
            {
                UpdaterEnabled[(int)ParticleEmitterReference.ParticleUpdater.SimpleMovement] = true;
                UpdaterEnabled[(int)ParticleEmitterReference.ParticleUpdater.Age] = true;
            }
        }

        /// <summary>
        /// Children in display and spawn order. Child i becomes pooled emitter i + 1 in Spawn and
        /// the i-th ParticleEmitters block in the XML.
        /// </summary>
        private readonly List<ChildConfig> _children = new(2);
        #endregion

        #region Enum Name Caches
        /// <summary>
        /// Computed once for the type. Each array's order gives the meaning of the matching index
        /// field, and UpdaterNames.Length sizes every flag array.
        /// </summary>
        private static readonly string[] RendererNames = Enum.GetNames<ParticleEmitterReference.ParticleRenderer>();
        private static readonly string[] SpawnModeNames = Enum.GetNames<EmitterSpawnMode>();
        private static readonly string[] EmitterShapeNames = Enum.GetNames<ParticleEmitterReference.ParticleEmitterShape>();
        private static readonly string[] SpawnTypeNames = Enum.GetNames<ParticleEmitterReference.ParticleSpawnType>();
        private static readonly string[] UpdaterNames = Enum.GetNames<ParticleEmitterReference.ParticleUpdater>();
        #endregion

        public DebugWindow(float2 size) : base(size, false, true)
        {
            SetWindowTitle("Particle Emitter Editor");
            // New emitters start with only SimpleMovement and Age enabled.
            _updaterEnabled[(int)ParticleEmitterReference.ParticleUpdater.SimpleMovement] = true;
            _updaterEnabled[(int)ParticleEmitterReference.ParticleUpdater.Age] = true;
        }

        /// <summary>
        /// The base menu bar is drawn first, and these three items are added after it.
        /// </summary>
        public override void DrawMenuBar()
        {
            base.DrawMenuBar();
            // Spawn and Reset act on the fields as they are at click time. Reset only stops what
            // was spawned and leaves the settings untouched.
            if (ImGui.MenuItem((ImString)"Spawn"u8, default, false, true))
                Spawn();
            if (ImGui.MenuItem((ImString)"Reset"u8, default, false, true))
                ResetActiveEmitters();
            // Copies a snapshot of the current fields. Later edits do not reach the clipboard
            // until Copy XML is chosen again.
            if (ImGui.MenuItem((ImString)"Copy XML"u8, default, false, true))
            {
                ImGui.SetClipboardText((ImString)BuildXml());
                _xmlCopied = true;
            }
        }

        public override void DrawContent(Viewport viewport)
        {
            ImGui.Separator();
            ImGui.TextDisabled((ImString)"Identity"u8);
            // Only the root has an Id. It is written to the XML root element but never placed in
            // the spawned reference.
            if (ImGui.InputText((ImString)"Id"u8, _id, ImGuiInputTextFlags.None, null, nint.Zero))
                _idStr = _id.ToString();

            ImGui.Separator();
            DrawPrimaryEmitter();

            ImGui.Separator();
            ImGui.TextDisabled((ImString)"Child Emitters"u8);
            if (ImGui.Button((ImString)"Add Child"u8))
                _children.Add(new ChildConfig());

            // A removal is only recorded during the loop and applied after it, so the list does
            // not change while indices are still being drawn. At most one child is removed per
            // draw.
            int? removeIndex = null;
            for (int i = 0; i < _children.Count; i++)
            {
                // Every child draws widgets with the same labels, so pushing the loop index keeps
                // their ImGui IDs apart. Without it, the repeated labels would share IDs across
                // children. After a removal, the later children shift down one index and are
                // relabeled.
                ImGui.PushID(i);
                if (ImGui.CollapsingHeader((ImString)$"Child Emitter {i + 1}", ImGuiTreeNodeFlags.None))
                {
                    // When Remove is clicked, that child's fields are not drawn this frame because
                    // it is about to be removed.
                    if (ImGui.Button((ImString)"Remove"u8))
                        removeIndex = i;
                    else
                        DrawChildConfig(_children[i]);
                }
                ImGui.PopID();
            }
            if (removeIndex.HasValue)
                _children.RemoveAt(removeIndex.Value);

            if (_xmlCopied)
            {
                ImGui.Separator();
                ImGui.TextDisabled((ImString)"XML copied to clipboard."u8);
            }
        }

        /// <summary>
        /// Widgets write straight into the fields by ref. Only the text field needs the extra copy
        /// into _meshIdStr.
        /// </summary>
        private void DrawPrimaryEmitter()
        {
            if (ImGui.InputText((ImString)"Mesh Id"u8, _meshId, ImGuiInputTextFlags.None, null, nint.Zero))
                _meshIdStr = _meshId.ToString();

            // Max Particles is clamped to 1 to 4096 by the widget, and the float drags below clamp
            // to their given ranges the same way. Widgets given 0 and 0 as bounds are unbounded in
            // ImGui. That lets extents, force, velocity, angular velocity and the extra vectors
            // take any value, negatives included.
            ImGui.DragInt((ImString)"Max Particles"u8, ref _maxParticles, 1f, 1, 4096);
            ImGui.Combo((ImString)"Renderer"u8, ref _rendererIndex, (RefString8Array)RendererNames, RendererNames.Length);

            ImGui.TextDisabled((ImString)"Updaters"u8);
            // Each flag is read into a local, edited by the checkbox and stored back. The array
            // stays the single source for BuildReference and the XML.
            for (int i = 0; i < UpdaterNames.Length; i++)
            {
                bool enabled = _updaterEnabled[i];
                ImGui.Checkbox((ImString)UpdaterNames[i], ref enabled);
                _updaterEnabled[i] = enabled;
            }

            ImGui.TextDisabled((ImString)"Emitter"u8);
            ImGui.Combo((ImString)"Spawn Mode"u8, ref _spawnModeIndex, (RefString8Array)SpawnModeNames, SpawnModeNames.Length);
            ImGui.DragFloat((ImString)"Spawn Rate"u8, ref _spawnRate, 1f, 0f, 10000f);
            ImGui.DragFloat((ImString)"Spawn Duration"u8, ref _spawnDuration, 0.1f, 0f, 300f);
            ImGui.Combo((ImString)"Emitter Shape"u8, ref _emitterShapeIndex, (RefString8Array)EmitterShapeNames, EmitterShapeNames.Length);
            ImGui.DragFloat((ImString)"Emitter Size"u8, ref _emitterSize, 0.01f, 0f, 1000f);
            ImGui.DragFloat3((ImString)"Emitter Extents"u8, ref _emitterExtents, 0.01f, 0f, 0f);
            ImGui.DragFloat3((ImString)"Force"u8, ref _force, 0.01f, 0f, 0f);
            ImGui.DragFloat4((ImString)"Emitter Extra"u8, ref _emitterExtra, 0.01f, 0f, 0f);

            ImGui.TextDisabled((ImString)"Particle"u8);
            ImGui.Combo((ImString)"Spawn Logic"u8, ref _particleSpawnTypeIndex, (RefString8Array)SpawnTypeNames, SpawnTypeNames.Length);
            ImGui.ColorEdit4((ImString)"Color"u8, ref _particleColor);
            ImGui.DragFloat3((ImString)"Color Shift"u8, ref _colorShift, 0.01f, 0f, 1f);
            ImGui.DragFloat2((ImString)"Lifespan (min/max)"u8, ref _lifespan, 0.1f, 0f, 600f);
            ImGui.DragFloat2((ImString)"Size (min/max)"u8, ref _particleSize, 0.001f, 0f, 100f);
            ImGui.DragFloat3((ImString)"Velocity"u8, ref _velocity, 0.01f, 0f, 0f);
            ImGui.DragFloat((ImString)"Velocity Shift"u8, ref _velocityShift, 0.01f, 0f, 10f);
            ImGui.DragFloat3((ImString)"Angular Velocity"u8, ref _angularVelocity, 0.5f, 0f, 0f);
            ImGui.DragFloat4((ImString)"Particle Extra"u8, ref _particleExtra, 0.01f, 0f, 0f);
        }

        /// <summary>
        /// Same layout and limits as DrawPrimaryEmitter, but applied to one ChildConfig. It is
        /// static because all of its state comes from the argument.
        /// </summary>
        private static void DrawChildConfig(ChildConfig cfg)
        {
            if (ImGui.InputText((ImString)"Mesh Id"u8, cfg.MeshId, ImGuiInputTextFlags.None, null, nint.Zero))
                cfg.MeshIdStr = cfg.MeshId.ToString();

            ImGui.DragInt((ImString)"Max Particles"u8, ref cfg.MaxParticles, 1f, 1, 4096);
            ImGui.Combo((ImString)"Renderer"u8, ref cfg.RendererIndex, (RefString8Array)RendererNames, RendererNames.Length);

            ImGui.TextDisabled((ImString)"Updaters"u8);
            for (int i = 0; i < UpdaterNames.Length; i++)
            {
                bool enabled = cfg.UpdaterEnabled[i];
                ImGui.Checkbox((ImString)UpdaterNames[i], ref enabled);
                cfg.UpdaterEnabled[i] = enabled;
            }

            ImGui.TextDisabled((ImString)"Emitter"u8);
            ImGui.Combo((ImString)"Spawn Mode"u8, ref cfg.SpawnModeIndex, (RefString8Array)SpawnModeNames, SpawnModeNames.Length);
            ImGui.DragFloat((ImString)"Spawn Rate"u8, ref cfg.SpawnRate, 1f, 0f, 10000f);
            ImGui.DragFloat((ImString)"Spawn Duration"u8, ref cfg.SpawnDuration, 0.1f, 0f, 300f);
            ImGui.Combo((ImString)"Emitter Shape"u8, ref cfg.EmitterShapeIndex, (RefString8Array)EmitterShapeNames, EmitterShapeNames.Length);
            ImGui.DragFloat((ImString)"Emitter Size"u8, ref cfg.EmitterSize, 0.01f, 0f, 1000f);
            ImGui.DragFloat3((ImString)"Emitter Extents"u8, ref cfg.EmitterExtents, 0.01f, 0f, 0f);
            ImGui.DragFloat3((ImString)"Force"u8, ref cfg.Force, 0.01f, 0f, 0f);
            ImGui.DragFloat4((ImString)"Emitter Extra"u8, ref cfg.EmitterExtra, 0.01f, 0f, 0f);

            ImGui.TextDisabled((ImString)"Particle"u8);
            ImGui.Combo((ImString)"Spawn Logic"u8, ref cfg.ParticleSpawnTypeIndex, (RefString8Array)SpawnTypeNames, SpawnTypeNames.Length);
            ImGui.ColorEdit4((ImString)"Color"u8, ref cfg.ParticleColor);
            ImGui.DragFloat3((ImString)"Color Shift"u8, ref cfg.ColorShift, 0.01f, 0f, 1f);
            ImGui.DragFloat2((ImString)"Lifespan (min/max)"u8, ref cfg.Lifespan, 0.1f, 0f, 600f);
            ImGui.DragFloat2((ImString)"Size (min/max)"u8, ref cfg.ParticleSize, 0.001f, 0f, 100f);
            ImGui.DragFloat3((ImString)"Velocity"u8, ref cfg.Velocity, 0.01f, 0f, 0f);
            ImGui.DragFloat((ImString)"Velocity Shift"u8, ref cfg.VelocityShift, 0.01f, 0f, 10f);
            ImGui.DragFloat3((ImString)"Angular Velocity"u8, ref cfg.AngularVelocity, 0.5f, 0f, 0f);
            ImGui.DragFloat4((ImString)"Particle Extra"u8, ref cfg.ParticleExtra, 0.01f, 0f, 0f);
        }

        /// <summary>
        /// Replaces any previous spawn. The old emitters are reset first, then 1 plus the child
        /// count emitters are taken from the pool in one request; for example, two children ask for
        /// three.
        /// </summary>
        private void Spawn()
        {
            ResetActiveEmitters();

            var particleSystem = Program.Instance.ParticleSystem;
            // If the pool cannot supply them, nothing is spawned. The earlier emitters stay reset
            // and _activeEmitters stays empty.
            if (!particleSystem.EmitterPool.Get(1 + _children.Count, out List<ParticleEmitter<ParticleUpdateData, ParticleRenderData>> emitters))
                return;

            // Index 0 is the root. The children are initialized as separate emitters from their
            // own references, not nested inside the root's reference.
            particleSystem.InitializeEmitter(emitters[0], BuildReference());
            for (int i = 0; i < _children.Count; i++)
                particleSystem.InitializeEmitter(emitters[i + 1], BuildChildReference(_children[i]));

            // Handles are attached to the controlled vehicle only when there is one. Otherwise the
            // emitters are initialized but attached to nothing, yet they are still tracked for
            // reset.
            if (Program.ControlledVehicle != null)
            {
                foreach (var emitter in emitters)
                    Program.ControlledVehicle.AddEmitter(emitter.CreateHandle());
            }

            // Tracked so that the next Spawn or Reset returns them through ResetEmitter.
            _activeEmitters.AddRange(emitters);
        }

        /// <summary>
        /// Resets every tracked emitter and forgets them. With nothing tracked, it does nothing.
        /// </summary>
        private void ResetActiveEmitters()
        {
            foreach (var emitter in _activeEmitters)
                emitter.ResetEmitter();
            _activeEmitters.Clear();
        }

        /// <summary>
        /// Wraps each field value in a new reference object. Edits made after Spawn have no effect
        /// on running emitters until Spawn is chosen again.
        /// </summary>
        private ParticleEmitterReference BuildReference()
        {
            var reference = new ParticleEmitterReference
            {
                MaxParticles = new IntegerReference(_maxParticles),
                Mesh = new ParticleMeshReference { Id = _meshIdStr },
                Renderer = (ParticleEmitterReference.ParticleRenderer)_rendererIndex,

                SpawnMode = (EmitterSpawnMode)_spawnModeIndex,
                EmitterSpawnLogic = (ParticleEmitterReference.ParticleEmitterShape)_emitterShapeIndex,
                EmitterSize = new FloatReference(_emitterSize),
                EmitterExtents = new Vector3Reference(_emitterExtents),
                SpawnRate = new FloatReference(_spawnRate),
                SpawnDuration = new FloatReference(_spawnDuration),
                Force = new Vector3Reference(_force),
                EmitterExtra = new Vector4Reference(_emitterExtra),

                ParticleSpawnLogic = (ParticleEmitterReference.ParticleSpawnType)_particleSpawnTypeIndex,
                ParticleColor = new Vector4Reference(_particleColor),
                ParticleColorShift = new Vector3Reference(_colorShift),
                ParticleLifespan = new Vector2Reference(_lifespan),
                ParticleSize = new Vector2Reference(_particleSize),
                ParticleVelocity = new Vector3Reference(_velocity),
                ParticleVelocityShift = new FloatReference(_velocityShift),
                ParticleAngularVelocity = new Vector3Reference(_angularVelocity),
                ParticleExtra = new Vector4Reference(_particleExtra),
            };

            // Updaters are added in ascending index order, one per set flag. With no flags set,
            // the list stays empty.
            for (int i = 0; i < _updaterEnabled.Length; i++)
                if (_updaterEnabled[i])
                    reference.Updaters.Add((ParticleEmitterReference.ParticleUpdater)i);

            return reference;
        }

        /// <summary>
        /// Same mapping as BuildReference, applied to one child. No Id is set.
        /// </summary>
        private static ParticleEmitterReference BuildChildReference(ChildConfig childEmitterConfig)
        {
            var reference = new ParticleEmitterReference
            {
                MaxParticles = new IntegerReference(childEmitterConfig.MaxParticles),
                Mesh = new ParticleMeshReference { Id = childEmitterConfig.MeshIdStr },
                Renderer = (ParticleEmitterReference.ParticleRenderer)childEmitterConfig.RendererIndex,

                SpawnMode = (EmitterSpawnMode)childEmitterConfig.SpawnModeIndex,
                EmitterSpawnLogic = (ParticleEmitterReference.ParticleEmitterShape)childEmitterConfig.EmitterShapeIndex,
                EmitterSize = new FloatReference(childEmitterConfig.EmitterSize),
                EmitterExtents = new Vector3Reference(childEmitterConfig.EmitterExtents),
                SpawnRate = new FloatReference(childEmitterConfig.SpawnRate),
                SpawnDuration = new FloatReference(childEmitterConfig.SpawnDuration),
                Force = new Vector3Reference(childEmitterConfig.Force),
                EmitterExtra = new Vector4Reference(childEmitterConfig.EmitterExtra),

                ParticleSpawnLogic = (ParticleEmitterReference.ParticleSpawnType)childEmitterConfig.ParticleSpawnTypeIndex,
                ParticleColor = new Vector4Reference(childEmitterConfig.ParticleColor),
                ParticleColorShift = new Vector3Reference(childEmitterConfig.ColorShift),
                ParticleLifespan = new Vector2Reference(childEmitterConfig.Lifespan),
                ParticleSize = new Vector2Reference(childEmitterConfig.ParticleSize),
                ParticleVelocity = new Vector3Reference(childEmitterConfig.Velocity),
                ParticleVelocityShift = new FloatReference(childEmitterConfig.VelocityShift),
                ParticleAngularVelocity = new Vector3Reference(childEmitterConfig.AngularVelocity),
                ParticleExtra = new Vector4Reference(childEmitterConfig.ParticleExtra),
            };

            for (int i = 0; i < childEmitterConfig.UpdaterEnabled.Length; i++)
                if (childEmitterConfig.UpdaterEnabled[i])
                    reference.Updaters.Add((ParticleEmitterReference.ParticleUpdater)i);

            return reference;
        }

        /// <summary>
        /// Produces a ParticleEmitter root carrying _idStr, with the root settings at four spaces
        /// and one ParticleEmitters block per child whose settings sit at eight spaces. Children
        /// here have no children of their own, so this writes at most two levels, unlike the
        /// recursive static path.
        /// </summary>
        private string BuildXml()
        {
            var sb = new StringBuilder();
            sb.AppendLine($"<ParticleEmitter Id=\"{_idStr}\">");
            AppendEmitterXml(
                sb,
                _meshIdStr,
                _maxParticles,
                _rendererIndex,
                _updaterEnabled,
                _spawnModeIndex,
                _emitterShapeIndex,
                _emitterSize,
                _emitterExtents,
                _spawnRate,
                _spawnDuration,
                _force,
                _emitterExtra,
                _particleSpawnTypeIndex,
                _particleColor,
                _colorShift,
                _lifespan,
                _particleSize,
                _velocity,
                _velocityShift,
                _angularVelocity,
                _particleExtra,
                indent: "    ");

            foreach (var childEmitterConfig in _children)
            {
                sb.AppendLine("    <ParticleEmitters>");
                AppendEmitterXml(
                    sb,
                    childEmitterConfig.MeshIdStr,
                    childEmitterConfig.MaxParticles,
                    childEmitterConfig.RendererIndex,
                    childEmitterConfig.UpdaterEnabled,
                    childEmitterConfig.SpawnModeIndex,
                    childEmitterConfig.EmitterShapeIndex,
                    childEmitterConfig.EmitterSize,
                    childEmitterConfig.EmitterExtents,
                    childEmitterConfig.SpawnRate,
                    childEmitterConfig.SpawnDuration,
                    childEmitterConfig.Force,
                    childEmitterConfig.EmitterExtra,
                    childEmitterConfig.ParticleSpawnTypeIndex,
                    childEmitterConfig.ParticleColor,
                    childEmitterConfig.ColorShift,
                    childEmitterConfig.Lifespan,
                    childEmitterConfig.ParticleSize,
                    childEmitterConfig.Velocity,
                    childEmitterConfig.VelocityShift,
                    childEmitterConfig.AngularVelocity,
                    childEmitterConfig.ParticleExtra,
                    indent: "        ");
                sb.AppendLine("    </ParticleEmitters>");
            }

            // The closing tag is appended without a trailing newline, so the copied text ends at
            // the tag.
            sb.Append("</ParticleEmitter>");
            return sb.ToString();
        }

        /// <summary>
        /// Writes one emitter's settings as flat elements under three comment headers in a fixed
        /// order, shared by the editor's copy and the static export. Enum-like settings are written
        /// by looking up their index in the name caches, so an index outside an array's range
        /// throws instead of writing a value.
        /// </summary>
        internal static void AppendEmitterXml(
            StringBuilder sb,
            string meshId,
            int maxParticles,
            int rendererIndex,
            bool[] updaterEnabled,
            int spawnModeIndex,
            int emitterShapeIndex,
            float emitterSize,
            float3 emitterExtents,
            float spawnRate,
            float spawnDuration,
            float3 force,
            float4 emitterExtra,
            int particleSpawnTypeIndex,
            float4 particleColor,
            float3 colorShift,
            float2 lifespan,
            float2 particleSize,
            float3 velocity,
            float velocityShift,
            float3 angularVelocity,
            float4 particleExtra,
            string indent)
        {
            sb.AppendLine($"{indent}<!--General-->");
            sb.AppendLine($"{indent}<MaxParticles Value=\"{maxParticles}\" />");
            sb.AppendLine($"{indent}<Mesh Id=\"{meshId}\"/>");
            sb.AppendLine($"{indent}<Renderer>{RendererNames[rendererIndex]}</Renderer>");
            // One Updaters element per enabled flag, in enum order. With none enabled, none is
            // written.
            for (int i = 0; i < updaterEnabled.Length; i++)
                if (updaterEnabled[i])
                    sb.AppendLine($"{indent}<Updaters>{UpdaterNames[i]}</Updaters>");

            sb.AppendLine($"{indent}<!--Emitter Data-->");
            sb.AppendLine($"{indent}<SpawnMode>{SpawnModeNames[spawnModeIndex]}</SpawnMode>");
            sb.AppendLine($"{indent}<EmitterSpawnLogic>{EmitterShapeNames[emitterShapeIndex]}</EmitterSpawnLogic>");
            sb.AppendLine($"{indent}<EmitterSize Value=\"{F(emitterSize)}\"/>");
            sb.AppendLine($"{indent}<EmitterExtents {Xyz(emitterExtents)}/>");
            sb.AppendLine($"{indent}<SpawnRate Value=\"{F(spawnRate)}\"/>");
            sb.AppendLine($"{indent}<SpawnDuration Value=\"{F(spawnDuration)}\"/>");
            sb.AppendLine($"{indent}<Force {Xyz(force)}/>");
            sb.AppendLine($"{indent}<EmitterExtra {Xyzw(emitterExtra)}/>");

            sb.AppendLine($"{indent}<!--Particle Data-->");
            sb.AppendLine($"{indent}<ParticleColor {Xyzw(particleColor)}/>");
            sb.AppendLine($"{indent}<ParticleColorShift {Xyz(colorShift)}/>");
            sb.AppendLine($"{indent}<ParticleLifespan {Xy(lifespan)}/>");
            // ParticleSpawnLogic sits between lifespan and size, and ParticleExtra comes before
            // angular velocity. Both export paths share this order.
            sb.AppendLine($"{indent}<ParticleSpawnLogic>{SpawnTypeNames[particleSpawnTypeIndex]}</ParticleSpawnLogic>");
            sb.AppendLine($"{indent}<ParticleSize {Xy(particleSize)}/>");
            sb.AppendLine($"{indent}<ParticleVelocity {Xyz(velocity)}/>");
            sb.AppendLine($"{indent}<ParticleVelocityShift Value=\"{F(velocityShift)}\"/>");
            sb.AppendLine($"{indent}<ParticleExtra {Xyzw(particleExtra)}/>");
            sb.AppendLine($"{indent}<ParticleAngularVelocity {Xyz(angularVelocity)}/>");
        }

        /// <summary>
        /// The "G" format with the invariant culture always uses a period as the decimal separator,
        /// whatever the user's locale. For example, 0.35f gives 0.35 and 64f gives 64.
        /// </summary>
        private static string F(float v) => v.ToString("G", CultureInfo.InvariantCulture);
        /// <summary>
        /// The vector helpers build attribute lists from F and are placed directly after the
        /// element name. For example, Xyz of (0.35, 0, 0) gives X="0.35" Y="0" Z="0".
        /// </summary>
        private static string Xy(float2 v) => $"X=\"{F(v.X)}\" Y=\"{F(v.Y)}\"";
        private static string Xyz(float3 v) => $"X=\"{F(v.X)}\" Y=\"{F(v.Y)}\" Z=\"{F(v.Z)}\"";
        private static string Xyzw(float4 v) => $"X=\"{F(v.X)}\" Y=\"{F(v.Y)}\" Z=\"{F(v.Z)}\" W=\"{F(v.W)}\"";
    }
}
