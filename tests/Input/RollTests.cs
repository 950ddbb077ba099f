using System.Reflection;
using DORDEREN;
using Ellatix.Numerics;
using Xunit;

namespace Tests.Input;

/// <summary>Q/E roll as the flight computer takes it from the controlled vehicle's held keys.</summary>
public class RollTests
{
    /// <summary>
    /// In rate hold a held roll key asks for the manual rate (45°/s at real speed) times the
    /// settings' roll sensitivity: half at 50 %, twice at 200 %.
    /// </summary>
    [Fact]
    public void RollInputScalesWithTheRollSensitivity()
    {
        var settings = GameSettings.Current.Input;
        var before = settings.RollSensitivity;
        var flightComputer = new FlightComputer { AttitudeMode = FlightComputerAttitudeMode.Auto };
        var update = typeof(FlightComputer).GetMethod("UpdateAttitudeError", BindingFlags.NonPublic | BindingFlags.Instance)!;
        var rollRight = new ManualControlInputs { ThrusterCommandFlags = ThrusterMapFlags.RollRight };
        float RollRateError(int sensitivity)
        {
            settings.RollSensitivity = sensitivity;
            // At rest, with the control frame on the reference frame.
            update.Invoke(flightComputer, [rollRight, doubleQuat.Identity, double3.Zero]);
            return flightComputer.ErrorRates.X;
        }

        try
        {
            Assert.Equal(-MathF.PI / 4, RollRateError(100), 5);
            Assert.Equal(-MathF.PI / 8, RollRateError(50), 5);
            Assert.Equal(-MathF.PI / 2, RollRateError(200), 5);
        }
        finally
        {
            settings.RollSensitivity = before;
        }
    }
}
