// Stand-in for the Phidget21 .NET library and its one-motor PhidgetStepper board.
namespace Phidgets {
  public class Stepper {
    bool attached;
    public readonly StepperStepper[] steppers = { new StepperStepper() };

    public void open() {
      attached = true;
    }

    public void waitForAttachment(int timeout) {
      if (!attached) throw new System.InvalidOperationException("no board opened");
    }

    public void close() {
      steppers[0].Engaged = false;
      attached = false;
    }
  }

  public class StepperStepper {
    double pos;
    long target;
    double velocity;
    bool engaged;
    long tick = System.Diagnostics.Stopwatch.GetTimestamp();

    void Run() {
      long now = System.Diagnostics.Stopwatch.GetTimestamp();
      if (engaged) {
        double step = velocity * (now - tick) / System.Diagnostics.Stopwatch.Frequency;
        pos = target > pos ? System.Math.Min(target, pos + step) : System.Math.Max(target, pos - step);
      }
      tick = now;
    }

    public long CurrentPosition {
      get { Run(); return (long)pos; }
    }

    public long TargetPosition {
      get { return target; }
      set { Run(); target = value; }
    }

    public double VelocityLimit {
      get { return velocity; }
      set { Run(); velocity = value; }
    }

    /// <summary>
    /// Stored but never used by this stub, which moves at the full velocity limit at once; the real
    /// board ramps speed by this acceleration.
    /// </summary>
    public double Acceleration { get; set; }

    public double CurrentLimit { get; set; }

    public bool Engaged {
      get { return engaged; }
      set { Run(); engaged = value; }
    }
  }
}
