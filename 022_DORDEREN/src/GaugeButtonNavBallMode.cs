/*
 * A gauge button binding that switches the controlled vehicle's nav ball to a chosen reference
 * frame and offers that frame as a combo in the editor. IsDisabled and OnReleased apply the same
 * guards: no vehicle, a burn frame without active burns, or a dock frame without a target.
 */
using System.Xml.Serialization;
using Ellatix.Numerics;

namespace DORDEREN;

public class GaugeButtonNavBallMode : GaugeButtonBinding
{
    [XmlAttribute("Mode")]
    public VehicleReferenceFrame Frame;

    static readonly StringEnumCollection<VehicleReferenceFrame> FrameOptions = new(false);

    public override void DrawEditor()
    {
        base.DrawEditor();
        ImGuiHelper.DrawCombo("Frame", ref Frame, FrameOptions);
    }

    public override bool IsDisabled()
    {
        if (Program.ControlledVehicle == null) return true;
        // The negation is true when the frame is BurnBody and the burn plan has no active burns.
        // && binds tighter than ||, so the Dock check is a separate alternative.
        return!(Frame != VehicleReferenceFrame.BurnBody || Program.ControlledVehicle.FlightComputer.BurnPlan.HasActiveBurns)
            || Frame == VehicleReferenceFrame.Dock && Program.ControlledVehicle.Target == null;
    }

    public override void OnReleased(SoundReference? sound)
    {
        // Only the sound depends on IsDisabled. The frame change below checks each condition again
        // on its own.
        if (!IsDisabled())
        {
            if (sound != null)
                GameAudio.Play2DSound(sound, out var _, 0.5f, false);
        }

        if (Program.ControlledVehicle == null)
            return;

        if (Frame == VehicleReferenceFrame.BurnBody && !Program.ControlledVehicle.FlightComputer.BurnPlan.HasActiveBurns)
            return;

        if (Frame == VehicleReferenceFrame.Dock && Program.ControlledVehicle.Target == null)
            return;

        Program.ControlledVehicle.SetNavBallFrame(Frame);
    }

    public override uint2 PackData()
    {
        if (Program.ControlledVehicle == null)
            return new uint2(0, 0);

        bool isOn = Program.ControlledVehicle.NavBallData.Frame == Frame;
        bool isDisabled = IsDisabled();
        bool pressed = _clicked && !isDisabled;
        bool isActive = isOn;
        byte scale = (byte)(isDisabled ? 0 : 1);

        // Bit 0 is pressed, bit 1 is active (the vehicle's current frame matches), bit 2 is
        // disabled, and bits from 3 hold the scale, which is 0 when disabled and 1 otherwise. With
        // no vehicle the whole result is zero.
        uint packed = 0;
        packed |= (uint)(pressed ? 1 : 0);
        packed |= (uint)((isActive ? 1 : 0) << 1);
        packed |= (uint)((isDisabled ? 1 : 0) << 2);
        packed |= (uint)scale << 3;
        return new uint2(packed, 0);
    }
}
