/*
 * Drives one servo axis from bound commands, and each command passes through an axis state
 * machine. The constructor stores the status, servo and state machine, then builds every command.
 * Enable, disable, clear-error and halt run synchronously inside commands made by the state
 * machine and report the outcome through ActionInOut.GoToNextState. Home and the three move
 * commands do the servo work on a thread-pool task and fire Stable or Error themselves. Every
 * servo call first takes the servo's lock, the axis is addressed by Status.AxisName, and all move
 * commands share TargetPosition.
 */
using DalviRel.A.StateMachines;
using DalviRel.Servo;
using MYLibrary.Bindings;
using MYLibrary.Bindings.Commands;
using MYLibrary.Extensions;
using NLog;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace DalviRel.A.ViewModels
{
    public class AxisController : BindableBase
    {
        /// <summary>
        /// StateMachine must be assigned before InitalizeAllCommands runs, because that method
        /// calls StateMachine.CreateCommand; a null state machine would throw a
        /// NullReferenceException there.
        /// </summary>
        public AxisController(AxisStatus axisStatus, IServoController servo, AxisStateMachine axisStateMachine)
        {
            Status = axisStatus;
            servo_ = servo;
            StateMachine = axisStateMachine;
            InitalizeAllCommands();
        }
        /// <summary>
        /// Replaces every command property on each call, and those auto-properties raise no change
        /// notification, so a second call produces new command objects that existing bindings are
        /// not told about.
        /// </summary>
        public void InitalizeAllCommands()
        {
            EnableCommand = StateMachine.CreateCommand(AxisStateTriggers.Enable,
                (o) =>
                {
                    EnableAxis(o, Status.AxisName);
                });

            DisableCommand = StateMachine.CreateCommand(AxisStateTriggers.Disable,
                (o) =>
                {
                    DisableAxis(o, Status.AxisName);
                }
            );

            ClearErrorCommand = StateMachine.CreateCommand(AxisStateTriggers.ClearError,
                (o) =>
                {
                    ClearError(o, Status.AxisName);
                }
            );

            // Home has no exit action and an async execute action; HomeAsync catches its own
            // failures and fires Stable or Error itself, so awaiting it never surfaces an
            // exception here.
            HomeCommand = StateMachine.CreateCommand(AxisStateTriggers.Home,
                exitCommand: null,
                executeCommand: async (o) =>
                {
                    await HomeAsync(Status.AxisName);
                }
            );

            HaltCommand = StateMachine.CreateCommand(AxisStateTriggers.Halt,
                (o) =>
                {
                    HaltAxis(o, Status.AxisName);
                }
            );

            MoveToPositionCommand = new RelayCommand(async (o) =>
            {
                // Move is fired before the motion starts; the background move later fires Stable
                // or Error, and the command is enabled only while the state machine can fire Move.
                StateMachine.Fire(AxisStateTriggers.Move);
                await MoveToAsync(Status.AxisName);

            },
            (o) =>
            {
                return StateMachine.CanFire(AxisStateTriggers.Move);
            });

            MoveAStepPostiveCommand = new RelayCommand(async (o) =>
            {
                // The position is read once, when the command runs; for example, AxisPosition 5.0
                // with MoveStep 0.1 gives a target of 5.1.
                TargetPosition = Status.AxisPosition + MoveStep;
                StateMachine.Fire(AxisStateTriggers.Move);
                await MoveToAsync(Status.AxisName);

            },
            (o) =>
            {
                return StateMachine.CanFire(AxisStateTriggers.Move);
            });

            MoveAStepNegativeCommand = new RelayCommand(async (o) =>
            {
                // Same as the positive step but subtracted: 5.0 with step 0.1 gives 4.9, and a
                // negative MoveStep would move the other way.
                TargetPosition = Status.AxisPosition - MoveStep;
                StateMachine.Fire(AxisStateTriggers.Move);
                await MoveToAsync(Status.AxisName);
            },
            (o) =>
            {
                return StateMachine.CanFire(AxisStateTriggers.Move);
            });
        }

        /// <summary>
        /// Halts under the servo lock; on any exception it fires Error, logs the error, shows the
        /// exception text and sets GoToNextState false.
        /// </summary>
        private void HaltAxis(ActionInOut o, int iAxis)
        {
            try
            {
                using (servo_.GetLock())
                {
                    servo_.AxisHalt(iAxis);
                }
                // Reached only if the servo call returned without throwing, after the using block
                // has released the lock.
                o.GoToNextState = true;
            }
            catch (Exception ee)
            {
                StateMachine.Fire(AxisStateTriggers.Error);
                logger_.Error(ee);
                MessageBox.Show(ee.ToString());
                o.GoToNextState = false;
            }
        }
        private Task HomeAsync(int iAxis)
        {
            var task = Task.Run(() =>
            {
                try
                {
                    // The lock is held for the whole homing wait, so other locked servo calls
                    // block until homing completes or times out.
                    using (servo_.GetLock())
                    {
                        servo_.AxisHome(iAxis);
                        double timeOutValueInSeconds = 60;
                        bool timedOut = true;

                        DateTime startDateTime = DateTime.Now;

                        EnumAxisHomeStatus eHomeStatus;
                        // Reads the home status repeatedly, with no delay between reads, until it
                        // reports Completed; after 60 seconds of wall-clock time the loop exits
                        // with timedOut still true.
                        while (DateTime.Now.Subtract(startDateTime).TotalSeconds < timeOutValueInSeconds)
                        {
                            eHomeStatus = servo_.AxisGetHomeStatus(iAxis);
                            if (eHomeStatus == EnumAxisHomeStatus.Completed)
                            {
                                timedOut = false;
                                break;
                            }
                        }
                        if (timedOut)
                            throw new Exception($"Servo can't finish homing in {timeOutValueInSeconds} s! {iAxis}");
                    }
                    // Stable fires only after homing completed and the lock was released.
                    StateMachine.Fire(AxisStateTriggers.Stable);
                }
                catch (Exception ee)
                {
                    // The timeout exception also lands here, so the returned task always finishes
                    // without a fault.
                    StateMachine.Fire(AxisStateTriggers.Error);
                    logger_.Error(ee);
                    MessageBox.Show(ee.ToString());
                }
            });

            return task;
        }

        /// <summary>
        /// Resets the axis using the same lock, error and GoToNextState pattern as HaltAxis.
        /// </summary>
        private void ClearError(ActionInOut o, int iAxis)
        {
            try
            {
                using (servo_.GetLock())
                {
                    servo_.AxisReset(iAxis);
                }
                o.GoToNextState = true;
            }
            catch (Exception ee)
            {
                StateMachine.Fire(AxisStateTriggers.Error);
                logger_.Error(ee);
                MessageBox.Show(ee.ToString());
                o.GoToNextState = false;
            }
        }
        private Task MoveToAsync(int iAxis)
        {
            var task = Task.Run(() =>
            {
                try
                {
                    using (servo_.GetLock())
                    {
                        // Any motion in progress is stopped before the new target is commanded.
                        servo_.AxisMoveStop(iAxis);
                        // TargetPosition is read here on the worker thread, so a change made
                        // between the command starting and this line is the value the axis moves
                        // to.
                        servo_.AxisMove(iAxis, TargetPosition);
                        double timeOutValueInSeconds = 60;
                        bool timedOut = true;

                        DateTime startDateTime = DateTime.Now;

                        EnumAxisStatus eMotion;
                        // Waits for the Motion flag to clear in the status bits, sleeping 1 ms
                        // between reads; any status without Motion set ends the wait.
                        while (DateTime.Now.Subtract(startDateTime).TotalSeconds < timeOutValueInSeconds)
                        {
                            eMotion = servo_.AxisGetStatus(iAxis);
                            if ((eMotion & EnumAxisStatus.Motion) == 0)
                            {
                                timedOut = false;
                                break;
                            }

                            Thread.Sleep(1);
                        }

                        // The message reads TargetPosition again, so it shows the value at the
                        // time of the timeout.
                        if (timedOut)
                            throw new Exception($"Servo can't finish move in {timeOutValueInSeconds} s! {iAxis} -> Target: {TargetPosition}");

                    }

                    StateMachine.Fire(AxisStateTriggers.Stable);
                }
                catch (Exception ee)
                {
                    StateMachine.Fire(AxisStateTriggers.Error);
                    logger_.Error(ee);
                    MessageBox.Show(ee.ToString());
                }
            });

            return task;
        }
        /// <summary>
        /// Disables the axis using the same lock, error and GoToNextState pattern as HaltAxis.
        /// </summary>
        private void DisableAxis(ActionInOut o, int iAxis)
        {
            try
            {
                using (servo_.GetLock())
                {
                    servo_.AxisDisable(iAxis);
                }
                o.GoToNextState = true;
            }
            catch (Exception ee)
            {
                StateMachine.Fire(AxisStateTriggers.Error);
                logger_.Error(ee);
                MessageBox.Show(ee.ToString());
                o.GoToNextState = false;
            }
        }
        /// <summary>
        /// After enabling, it writes a fixed profile under the same lock: acceleration and
        /// deceleration 400, jerk 10000, kill deceleration 200000 and velocity 10. This profile is
        /// written on each enable and replaces whatever values the servo held.
        /// </summary>
        private void EnableAxis(ActionInOut o, int iAxis)
        {
            try
            {
                using (servo_.GetLock())
                {
                    servo_.AxisEnable(iAxis);
                    servo_.AxisSetAcceleration(iAxis, 400d);
                    servo_.AxisSetDeceleration(iAxis, 400d);
                    servo_.AxisSetJerk(iAxis, 10000d);
                    servo_.AxisSetKillDeceleration(iAxis, 200000d);
                    servo_.AxisSetVelocity(iAxis, 10d);
                }
                o.GoToNextState = true;

            }
            catch (Exception ee)
            {
                StateMachine.Fire(AxisStateTriggers.Error);
                logger_.Error(ee);
                MessageBox.Show(ee.ToString());
                o.GoToNextState = false;
            }
        }

        /// <summary>
        /// Step size for both step commands; it starts at 0.1.
        /// </summary>
        private double _MoveStep = 0.1;
        public double MoveStep
        {
            get { return _MoveStep; }
            set { UpdateProperty(ref _MoveStep, value); }
        }

        /// <summary>
        /// One named logger is shared by every error path, and each caught exception is logged as a
        /// whole.
        /// </summary>
        NLog.Logger logger_ = LogManager.GetLogger("AxisController");
        /// <summary>
        /// The target for all move commands; the step commands overwrite it before moving, so a
        /// bound value is lost after a step.
        /// </summary>
        private double _TargetPosition;
        public double TargetPosition
        {
            get { return _TargetPosition; }
            set { UpdateProperty(ref _TargetPosition, value); }
        }


        private AxisStatus _Status;
        /// <summary>
        /// AxisName supplies the servo axis index for every command, and AxisPosition is the base
        /// of each step move.
        /// </summary>
        public AxisStatus Status
        {
            get { return _Status; }
            set { UpdateProperty(ref _Status, value); }
        }


        /// <summary>
        /// The commands built by CreateCommand used the instance present at construction, while the
        /// move lambdas read this property each time they run.
        /// </summary>
        public AxisStateMachine StateMachine { get; set; }
        public RelayCommand EnableCommand { get; private set; }
        public RelayCommand DisableCommand { get; private set; }
        public RelayCommand ClearErrorCommand { get; private set; }
        public RelayCommand HomeCommand { get; private set; }
        public RelayCommand MoveToPositionCommand { get; private set; }
        public RelayCommand HaltCommand { get; private set; }
        public RelayCommand MoveAStepPostiveCommand { get; private set; }
        public RelayCommand MoveAStepNegativeCommand { get; private set; }
        /// <summary>
        /// Interface for every hardware call; each call in this class is wrapped in the disposable
        /// lock from GetLock.
        /// </summary>
        private IServoController servo_;
    }
}
