using System;
using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

/// <summary>
/// Rotational control for rockets/engines.
/// </summary>
public class Gimbal :
    ModuleStateful<Gimbal, GimbalState, EmptyStruct, EmptyStruct>
{
    public GimbalController Controller = null;

    /// <summary> The gimbal's position. </summary>
    public required double3 PositionAsmb;

    /// <summary> Rotation from gimbal rest frame to parent asmb. </summary>
    public required doubleQuat Gimbal2Asmb;

    /// <summary> The Y axis controller. </summary>
    public required GimbalAxis AxisY;

    /// <summary> The Z axis controller. </summary>
    public required GimbalAxis AxisZ;

    /// <summary> If true, constraint gimbal movement to the cone angle. </summary>
    public required bool ConstrainToCircle;

    /// <summary> Is the gimbal controllable? I.e., can it articulate? </summary>
    public bool CanActuate() => !MathEx.IsExactlyZero(AxisY.MaxAngle) || !MathEx.IsExactlyZero(AxisZ.MaxAngle);

    public static void CreateComponents(Part subPart, PartTemplate template, PartInstance instance)
    {
        // No instance, or no gimbal data on it, means no gimbal module.
        var data = instance?.Gimbal;
        if (data is null)
        {
            return;
        }

        var controller = data.Create(subPart);
        // A gimbal with both maximum angles exactly zero is dropped together with its controller.
        if (!controller.Gimbal.CanActuate())
        {
            return;
        }

        // Set on the part before either module is added. The controller always goes into the
        // module list ahead of its gimbal.
        subPart.GimbalAsmb = controller.Gimbal;
        subPart.Modules.Add(controller);
        subPart.Modules.Add(controller.Gimbal);
    }

    /// <inheritdoc/>
    public override void CreateStates(out GimbalState state, out EmptyStruct fxState)
    {
        // Starts at rest: identity rotation and zero angles.
        state = GimbalState.Default;
        fxState = default;
    }

    /// <summary>
    /// Moves every gimbal toward its controller's command.
    /// </summary>
    public static void UpdateModules(in ModuleUpdateContext context)
    {
        if (!TryGetOrCreateFrom(context.Updaters, out var gimbals)
            || !GimbalController.TryGetOrCreateFrom(context.Updaters, out var controllers))
            return;

        var commands = controllers.GetReadOnlyStates();
        foreach (var gimbal in gimbals.Modules)
        {
            if (gimbal.Controller is not { } controller)
                continue;

            var commandAngles = gimbal.GetCommand(in commands[controller.StatesIdx]);
            if (gimbals.GetReadOnlyStates()[gimbal.StatesIdx].NeedsUpdate(commandAngles))
                gimbal.UpdateState(ref gimbals.GetNewState(gimbal), commandAngles);
        }
    }

    /// <summary>
    /// The gimbal's rotation for its two axis angles: about Y, then about Z.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat ComputeGimbal2Asmb(float angleY, float angleZ) =>
        doubleQuat.Concatenate(ComputeRotationY(angleY), ComputeRotationZ(angleZ));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat ComputeRotationY(float angleY) => doubleQuat.CreateFromAxisAngle(double3.UnitY, angleY);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static doubleQuat ComputeRotationZ(float angleZ) => doubleQuat.CreateFromAxisAngle(double3.UnitZ, angleZ);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private float2 GetCommand(in GimbalControllerState command)
    {
        // Commands are clamped to [-1, 1], then scaled by the axis limit. Example: a command of
        // 0.5 with a limit of 0.1 gives 0.05.
        var commandAngleY = Math.Clamp(command.CommandY, -1f, 1f);
        var commandAngleZ = Math.Clamp(command.CommandZ, -1f, 1f);
        if (ConstrainToCircle)
        {
            var sum = commandAngleY * commandAngleY + commandAngleZ * commandAngleZ;
            if (sum > 1f)
            {
                var magnitude = MathF.Sqrt(sum);
                commandAngleY /= magnitude;
                commandAngleZ /= magnitude;
            }
        }

        return new(commandAngleY * AxisY.MaxAngle, commandAngleZ * AxisZ.MaxAngle);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void UpdateState(ref GimbalState state, float2 commandAngles)
    {
        // Each axis clamps its own angle again to its limit.
        AxisY.UpdateState(ref state.AngleY, commandAngles.X);
        AxisZ.UpdateState(ref state.AngleZ, commandAngles.Y);
        // The Y rotation is concatenated with the Z rotation in that order. Swapping the order
        // changes the result when both angles are nonzero.
        state.Gimbal2Asmb = doubleQuat.Concatenate(
            doubleQuat.CreateFromAxisAngle(double3.UnitY, state.AngleY),
            doubleQuat.CreateFromAxisAngle(double3.UnitZ, state.AngleZ));
    }
}
