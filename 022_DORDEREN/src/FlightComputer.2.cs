using System.Runtime.CompilerServices;
using Ellatix.Numerics;

namespace DORDEREN;

public partial class FlightComputer
{
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  private void ApplyManualRateCommand(ThrusterMapFlags flags, double rate, double targetRate, ref float errorAngle, ref float errorRate, ThrusterMapFlags posFlag, ThrusterMapFlags negFlag)
  {
    var holdingFlag = posFlag | negFlag;
    if (flags.IsSet(holdingFlag) || (!flags.IsSet(posFlag) && !flags.IsSet(negFlag))) return;

    var dir = 0.0f;
    if (flags.IsSet(posFlag)) dir = 1.0f;
    if (flags.IsSet(negFlag)) dir = -1.0f;
    var scale = ManualThrustMode.GetManualAngularRate();
    // The axis targets its commanded rate plus the manual rate for the current thrust mode, in the
    // set direction. The angle error is zeroed so the axis only tracks rate while the flag is set.
    var cmdRate = targetRate + float.CopySign((float)scale, dir);
    errorAngle = 0.0f;
    errorRate = (float)(rate - cmdRate);
  }
}
