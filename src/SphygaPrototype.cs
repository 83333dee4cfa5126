/*
 * Drives one stepper-motor piston through a Phidgets controller, with the device, its first
 * stepper channel, the starting position and a Piston flag object held as static fields in
 * DeviceRegistry. The module properties wrap those fields, so every method shares one device and
 * one set of flags. StepperConnect has to run first, since it assigns controls, which the other
 * methods read; enabling, setting parameters and moving come next, and StepperDisable and
 * SystemDisconnect come last. Distances are turned into steps at 30600 per millimetre, and speeds
 * at or above a 6100 limit lead to StepperStop instead of a move.
 */
using Phidgets;
using Microsoft.FSharp.Core;
using Devices;

[CompilationMapping(SourceConstructFlags.Module)]
public static partial class SphygaReleaseBiofabrication {
  [CompilationMapping(SourceConstructFlags.Value)]
  public static Stepper motor {
    get { return DeviceRegistry.StepperDevice; }
  }

  [CompilationMapping(SourceConstructFlags.Value)]
  public static Phidgets.StepperStepper controls {
    get { return DeviceRegistry.StepperControls; }
    set {
      DeviceRegistry.StepperControls = value;
    }
  }

  [CompilationMapping(SourceConstructFlags.Value)]
  public static long startingPosition {
    get { return DeviceRegistry.StartingPosition; }
    set {
      DeviceRegistry.StartingPosition = value;
    }
  }

  [CompilationMapping(SourceConstructFlags.Value)]
  public static SphygaReleaseBiofabrication.Piston stepperPiston {
    get { return DeviceRegistry.StepperPiston; }
  }

  public static void StepperConnect() {
    motor.open();
    // Waits up to 5000 milliseconds for the controller to attach before the stepper channel is
    // read.
    motor.waitForAttachment(5000);
    controls = motor.steppers[0];
    // Records the position at connect time in the shared registry.
    startingPosition = controls.CurrentPosition;
    stepperPiston.stConnect = true;
    PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, new PrintfFormat<FSharpFunc<System.Boolean,Microsoft.FSharp.Core.Unit>,System.IO.TextWriter,Microsoft.FSharp.Core.Unit,Microsoft.FSharp.Core.Unit,System.Boolean>("connected piston %b")).Invoke(stepperPiston.stConnect);
  }

  public static void StepperEnable() {
    // Engages with a 6900 velocity limit, which StepperStop then lowers to 1000 when it
    // re-engages.
    controls.CurrentLimit = 0.268;
    controls.VelocityLimit = 6.9E+3;
    controls.Engaged = true;
    stepperPiston.stEnabled = true;
    PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, new PrintfFormat<FSharpFunc<System.Boolean,Microsoft.FSharp.Core.Unit>,System.IO.TextWriter,Microsoft.FSharp.Core.Unit,Microsoft.FSharp.Core.Unit,System.Boolean>("stepper enabled %b")).Invoke(stepperPiston.stEnabled);
  }

  public static void StepperDisable() {
    controls.Engaged = false;
    stepperPiston.stEnabled = false;
    PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, new PrintfFormat<FSharpFunc<System.Boolean,Microsoft.FSharp.Core.Unit>,System.IO.TextWriter,Microsoft.FSharp.Core.Unit,Microsoft.FSharp.Core.Unit,System.Boolean>("stepper enabled %b")).Invoke(stepperPiston.stEnabled);
  }

  public static void SystemDisconnect() {
    stepperPiston.stConnect = false;
    PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, new PrintfFormat<FSharpFunc<System.Boolean,Microsoft.FSharp.Core.Unit>,System.IO.TextWriter,Microsoft.FSharp.Core.Unit,Microsoft.FSharp.Core.Unit,System.Boolean>("connected piston %b")).Invoke(stepperPiston.stConnect);
    motor.close();
  }

  public static void SetDefaultParameters() {
    controls.CurrentLimit = 0.268;
    controls.Acceleration = 5.0E+5;
    controls.VelocityLimit = 7.0E+3;
    stepperPiston.paramSetted = true;
  }

  public static void StepperStop() {
    bool isMoving;
    // Only counts as moving while enabled, so a disabled piston is just marked paused.
    if (stepperPiston.stEnabled) isMoving = stepperPiston.stMoving;
    else isMoving = false;
    if (isMoving) {
      // Disengaging and re-reading CurrentPosition, then re-enabling and targeting that same
      // position, makes the motor hold where it is; each toggle also prints a status line.
      StepperDisable();
      long pos = controls.CurrentPosition;
      StepperEnable();
      controls.VelocityLimit = 1.0E+3;
      controls.TargetPosition = pos;
      stepperPiston.stMoving = false;
      stepperPiston.stPaused = true;
    } else stepperPiston.stPaused = true;
  }

  public static void StepperMoveAbs(long p, double v) {
    stepperPiston.stMoving = true;
    controls.VelocityLimit = v;
    controls.TargetPosition = p;
  }

  public static void StepperMoveInc(long step, double v) {
    // A speed above 6100 stops the piston rather than moving it; exactly 6100 still passes here.
    if (v > 6.1E+3) {
      StepperStop();
    } else {
      stepperPiston.stMoving = true;
      long pos = controls.CurrentPosition;
      // Relative move: 1000 steps from position 5000 targets 6000.
      long p = (pos + step);
      StepperMoveAbs(p, v);
    }
  }

  public static double angularVelocity(double vel) {
    // Uses the same 30600 factor as distances, so 0.1 gives 3060 and 0.2 gives 6120.
    return vel * 30600.0;
  }

  public static void MoveMM(double dist, double vel) {
    double v = angularVelocity(vel);
    bool canMove;
    // Needs v strictly below 6100, which is tighter than the check in StepperMoveInc; vel 0.2
    // gives 6120, so it stops.
    if (stepperPiston.stEnabled) canMove = (v < 6.1E+3);
    else canMove = false;
    if (canMove) {
      // The cast truncates toward zero: 2.5 mm gives 76500 steps, and 0.00001 mm gives 0.306,
      // which becomes 0.
      StepperMoveInc((long)(dist * 30600.0), v);
      PrintfModule.PrintFormatLineToTextWriter(System.Console.Out, new PrintfFormat<FSharpFunc<System.Int64,Microsoft.FSharp.Core.Unit>,System.IO.TextWriter,Microsoft.FSharp.Core.Unit,Microsoft.FSharp.Core.Unit,System.Int64>("#steps moved: %i")).Invoke((long)(dist * 30600.0));
    } else StepperStop();
  }

  public static void MoveSpHyGaLinear(double dist) {
    if (stepperPiston.stEnabled) {
      // The fixed 4500 speed is under the 6100 limit, so an enabled piston always takes the move
      // branch.
      StepperMoveInc((long)(dist * 30600.0), 4500.0);
    } else StepperStop();
  }

  [System.Serializable]
  [CompilationMapping(SourceConstructFlags.ObjectType)]
  public class Piston {
    internal bool stEnabled;
    internal bool stConnect;
    internal bool stPaused;
    internal bool stMoving;
    internal bool paramSetted;

    public Piston() {
      stEnabled = false;
      stConnect = false;
      stPaused = false;
      stMoving = false;
      paramSetted = false;
    }
  }
}

namespace Devices {
  /// <summary>
  /// Holds the device and the Piston as readonly instances created once per process, plus the
  /// mutable channel and starting position.
  /// </summary>
  internal static class DeviceRegistry {
    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static readonly Phidgets.Stepper StepperDevice = new Phidgets.Stepper();

    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static Phidgets.StepperStepper StepperControls = null;

    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static long StartingPosition = 0L;

    [System.Diagnostics.DebuggerBrowsableAttribute(System.Diagnostics.DebuggerBrowsableState.Never)]
    internal static readonly SphygaReleaseBiofabrication.Piston StepperPiston = new SphygaReleaseBiofabrication.Piston();
  }
}
