/*
 * Tests drive the static piston controller against the stepper stub. xUnit builds a new instance
 * per test, so each test starts connected, with default parameters and an enabled motor, and
 * Dispose disconnects. Assertions read back the stub's target, velocity and engaged state plus the
 * captured console log.
 */
using Xunit;
using P = SphygaReleaseBiofabrication;

public class PistonTests : System.IDisposable {
  System.IO.StringWriter output = new System.IO.StringWriter();

  public PistonTests() {
    // Output is captured before connecting so the connect message lands at the start of the
    // buffer.
    System.Console.SetOut(output);
    P.StepperConnect();
    P.SetDefaultParameters();
    // This move is to the current position at 7000 steps/s, yet the enable test expects 6900
    // afterwards.
    P.StepperMoveAbs(P.controls.CurrentPosition, 7.0E+3);
    P.StepperEnable();
  }

  public void Dispose() {
    P.SystemDisconnect();
  }

  [Fact]
  public void ConnectTakesTheBoardsStepper() {
    Assert.StartsWith("connected piston true", output.ToString());
    Assert.Same(P.motor.steppers[0], P.controls);
    Assert.Equal(P.controls.CurrentPosition, P.startingPosition);
  }

  [Fact]
  public void DefaultParametersSetTheLimits() {
    P.SetDefaultParameters();
    Assert.Equal(0.268, P.controls.CurrentLimit);
    Assert.Equal(5.0E+5, P.controls.Acceleration);
    Assert.Equal(7.0E+3, P.controls.VelocityLimit);
  }

  [Fact]
  public void EnableAndDisableEngageTheMotor() {
    Assert.True(P.controls.Engaged);
    Assert.Equal(6.9E+3, P.controls.VelocityLimit);
    Assert.Contains("stepper enabled true", output.ToString());
    P.StepperDisable();
    Assert.False(P.controls.Engaged);
    Assert.Contains("stepper enabled false", output.ToString());
  }

  [Fact]
  public void MoveAbsHeadsForThePosition() {
    P.StepperMoveAbs(-2000, 500.0);
    Assert.Equal(-2000, P.controls.TargetPosition);
    Assert.Equal(500.0, P.controls.VelocityLimit);
  }

  [Fact]
  public void MoveIncHeadsStepsOn() {
    long start = P.controls.CurrentPosition;
    P.StepperMoveInc(500, 1.0E+3);
    Assert.Equal(start + 500, P.controls.TargetPosition);
    Assert.Equal(1.0E+3, P.controls.VelocityLimit);
  }

  [Fact]
  public void MoveMMTurnsMillimetresIntoSteps() {
    long start = P.controls.CurrentPosition;
    P.MoveMM(0.1, 0.1);
    // Both 0.1 mm and 0.1 mm/s come out as 3060, so distance and speed each scale by 30600 steps
    // per mm.
    Assert.Equal(start + 3060, P.controls.TargetPosition);
    Assert.Equal(3060.0, P.controls.VelocityLimit);
    Assert.Contains("#steps moved: 3060", output.ToString());
  }

  [Fact]
  public void LinearMoveRunsAtFixedSpeed() {
    long start = P.controls.CurrentPosition;
    P.MoveSpHyGaLinear(0.5);
    // Half a millimetre gives 15300 steps, but the speed is a fixed 4500 steps/s.
    Assert.Equal(start + 15300, P.controls.TargetPosition);
    Assert.Equal(4500.0, P.controls.VelocityLimit);
  }

  [Fact]
  public void StopHaltsAMovingMotorWhereItIs() {
    long start = P.controls.CurrentPosition;
    P.MoveSpHyGaLinear(1.0);
    System.Threading.Thread.Sleep(200);
    P.StepperStop();
    long pos = P.controls.TargetPosition;
    // A 1 mm move is 30600 steps, and 200 ms at 4500 steps/s covers about 900, so the stop lands
    // strictly between the two ends.
    Assert.InRange(pos, start + 1, start + 30599);
    Assert.Equal(1.0E+3, P.controls.VelocityLimit);
    System.Threading.Thread.Sleep(200);
    Assert.Equal(pos, P.controls.CurrentPosition);
  }

  [Fact]
  public void TooFastStopsAndAStillMotorIsOnlyPaused() {
    long start = P.controls.CurrentPosition;
    // At 0.2 mm/s the move needs 6120 steps/s, and the test expects it to disable the motor
    // instead.
    P.MoveMM(0.1, 0.2);
    Assert.Contains("stepper enabled false", output.ToString());
    output.GetStringBuilder().Clear();
    P.StepperMoveInc(500, 6.2E+3);
    Assert.Equal("", output.ToString());
    Assert.Equal(start, P.controls.TargetPosition);
  }

  [Fact]
  public void DisabledMotorDoesNotMove() {
    P.StepperDisable();
    long start = P.controls.TargetPosition;
    P.MoveMM(0.1, 0.1);
    P.MoveSpHyGaLinear(1.0);
    Assert.Equal(start, P.controls.TargetPosition);
    Assert.DoesNotContain("#steps", output.ToString());
  }

  [Fact]
  public void DisconnectClosesTheBoard() {
    P.SystemDisconnect();
    Assert.Contains("connected piston false", output.ToString());
    Assert.False(P.controls.Engaged);
  }
}
