// Stand-in for a motion controller's axis (no device here): computes its motion from its state and the clock.
using DalviRel.Servo;
using System;

namespace DalviRel.Servo.Simulated
{
    /// <summary>
    /// One axis: it moves at constant velocity from StartPosition (at StartTime) toward its end position and stops there.
    /// Times are seconds of the controller's clock. The caller holds the controller's state lock.
    /// </summary>
    internal class SimulatedAxis
    {
        /// <summary>The software travel limits are ±TravelLimit; a move beyond them stops there on an error.</summary>
        public const double TravelLimit = 1000;
        public const int LimitErrorCode = 1;
        /// <summary>After reaching 0, homing latches the index pulse for this long.</summary>
        public const double HomeLatchSeconds = 0.2;

        private double startPosition_, endPosition_, requestedTarget_, speed_, startTime_;
        private bool homing_;

        public bool Enabled { get; private set; }
        public int ErrorCode { get; private set; }
        public EnumAxisHomeStatus HomeStatus { get; private set; } = EnumAxisHomeStatus.NotHomed;
        public double Velocity { get; set; } = 10;
        public double Acceleration { get; set; }
        public double Deceleration { get; set; }
        public double Jerk { get; set; }
        public double KillDeceleration { get; set; }

        private double ArrivalTime => startTime_ + (speed_ > 0 ? Math.Abs(endPosition_ - startPosition_) / speed_ : 0);

        public double PositionAt(double t)
        {
            if (t <= startTime_)
                return startPosition_;
            if (t >= ArrivalTime)
                return endPosition_;
            return startPosition_ + Math.Sign(endPosition_ - startPosition_) * speed_ * (t - startTime_);
        }

        public bool MovingAt(double t)
        {
            return t >= startTime_ && t < ArrivalTime;
        }

        public double VelocityAt(double t)
        {
            return MovingAt(t) ? Math.Sign(endPosition_ - startPosition_) * speed_ : 0;
        }

        /// <summary>Takes in what happened until now: the arrival at a limit, the end of homing.</summary>
        public void Advance(double now)
        {
            if (now < ArrivalTime)
                return;
            if (endPosition_ != requestedTarget_)
            {
                ErrorCode = LimitErrorCode;
                requestedTarget_ = endPosition_;
            }
            if (homing_ && now >= ArrivalTime + HomeLatchSeconds)
            {
                homing_ = false;
                HomeStatus = EnumAxisHomeStatus.Completed;
            }
        }

        public EnumAxisStatus StatusAt(double now)
        {
            var status = MovingAt(now) || homing_ ? EnumAxisStatus.Motion : EnumAxisStatus.None;
            return ErrorCode != 0 ? status | EnumAxisStatus.ConditionError : status;
        }

        public void Enable()
        {
            Enabled = true;
        }

        public void Disable(double now)
        {
            Stop(now);
            Enabled = false;
        }

        public void Reset()
        {
            ErrorCode = 0;
        }

        public void MoveTo(double target, double now)
        {
            if (!Enabled)
                throw new InvalidOperationException("The axis is not enabled!");
            if (Velocity <= 0)
                throw new InvalidOperationException($"The velocity {Velocity} can't move the axis!");
            startPosition_ = PositionAt(now);
            startTime_ = now;
            requestedTarget_ = target;
            endPosition_ = Math.Max(-TravelLimit, Math.Min(TravelLimit, target));
            speed_ = Velocity;
            homing_ = false;
        }

        public void Home(double now)
        {
            MoveTo(0, now);
            homing_ = true;
            HomeStatus = EnumAxisHomeStatus.Homing;
        }

        /// <summary>
        /// Brings a moving axis to rest at the set deceleration: it covers the braking distance v²/2d in the braking time v/d
        /// (at v/2, as the profile runs at constant velocity). Without a deceleration it stops at once. Homing ends unfinished.
        /// </summary>
        public void Halt(double now)
        {
            double velocity = VelocityAt(now);
            if (velocity == 0 || Deceleration <= 0)
            {
                Stop(now);
                return;
            }
            double position = PositionAt(now), braking = Math.Sign(velocity) * velocity * velocity / (2 * Deceleration);
            startPosition_ = position;
            startTime_ = now;
            endPosition_ = requestedTarget_ = Math.Max(-TravelLimit, Math.Min(TravelLimit, position + braking));
            speed_ = Math.Abs(velocity) / 2;
            AbortHoming();
        }

        /// <summary>Stops where the axis is; homing ends unfinished.</summary>
        public void Stop(double now)
        {
            startPosition_ = endPosition_ = requestedTarget_ = PositionAt(now);
            startTime_ = now;
            AbortHoming();
        }

        private void AbortHoming()
        {
            if (homing_)
                HomeStatus = EnumAxisHomeStatus.NotHomed;
            homing_ = false;
        }
    }
}
