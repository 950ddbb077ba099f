using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class FlightComputer
{
  /// <summary>
  /// A held key's rate command on one axis. The manual rate is scaled by sensitivity: the roll
  /// axis passes the settings' roll sensitivity (Q/E at 50 % roll at half the rate), as the look
  /// sensitivity scales the mouse look.
  /// </summary>
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void ApplyManualRateCommand(ThrusterMapFlags flags, double rate, double targetRate, ref float errorAngle, ref float errorRate, ThrusterMapFlags posFlag, ThrusterMapFlags negFlag, float sensitivity = 1f)
  {
    var holdingFlag = posFlag | negFlag;
    if (flags.IsSet(holdingFlag) || (!flags.IsSet(posFlag) && !flags.IsSet(negFlag))) return;

    var dir = 0.0f;
    if (flags.IsSet(posFlag)) dir = 1.0f;
    if (flags.IsSet(negFlag)) dir = -1.0f;
    var scale = ManualThrustMode.GetManualAngularRate() * sensitivity;
    // The axis targets its commanded rate plus the manual rate for the current thrust mode, in the
    // set direction. The angle error is zeroed so the axis only tracks rate while the flag is set.
    var cmdRate = targetRate + float.CopySign((float)scale, dir);
    errorAngle = 0.0f;
    errorRate = (float)(rate - cmdRate);
  }
}
