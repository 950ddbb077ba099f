/*
 * Holds the actuator lists that ReadUpdatedVehicleConfiguration fills: RCS is available when any
 * thruster is listed, TVC when any gimbal is.
 */
using System.Collections.Generic;
using Ellatix.Numerics;
using CommunityToolkit.HighPerformance;

namespace DORDEREN;

public partial class FlightComputer
{
  public class VehicleConfigInfo
  {
    public bool HasRcs => Thrusters.Count > 0;
    public bool HasTvc => Gimbals.Count > 0;
    public List<ThrusterController> Thrusters = new();
    public List<GimbalController> Gimbals = new();

    public VehicleConfigInfo()
    {
    }
  }
}
