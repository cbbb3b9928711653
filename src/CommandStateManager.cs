/*
 * Keeps the enabled state and check marks of this plug-in's commands in step with the robot. It
 * tracks the operating mode, the program states of the submit and robot interpreters, serial
 * logging and the start type. Each robot event stores its new value in a field and then recomputes
 * only the command groups that read that value, so every group works from the latest of the three
 * stored states. The constructor subscribes and immediately sets the two check marks, while the
 * enable groups are first set when a mode or program-state event arrives. Dispose detaches the
 * same handlers.
 */
using System;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Robot;
using Robot = BelneVel.KRCModel.Robot;
using Interpreter = BelneVel.KRCModel.Robot.Interpreter;
using Commands = BelneVel.KRCModel.Commands;

namespace BelneVel.KrcRobotLogic
{
	class CommandStateManager
	{
		IKRCModel krcModel;
		IRobot robot;
        /// <summary>
        /// Last values delivered by the robot's events; until an event arrives they hold their enum
        /// defaults.
        /// </summary>
        OperationModes currentModeOp;
        Interpreter.ProStates currentSubmitProState;
        Interpreter.ProStates currentRobotProState;
		
		internal CommandStateManager(IKRCModel krcModel, IRobot robot)
		{
			this.krcModel = krcModel;
			this.robot = robot;
			
            robot.ModeOperationChanged += new ModeOperationChangedEventHandler(OnModeOPChanged);
			robot.Interpreters[Interpreter.InterpreterTypes.Submit].ProgramStateChanged += new Interpreter.ProgramStateChangedEventHandler(OnSubmitProgramStateChanged);
			robot.Interpreters[Interpreter.InterpreterTypes.Robot].ProgramStateChanged += new Interpreter.ProgramStateChangedEventHandler(OnRobotProgramStateChanged);
			robot.IOControl.SerialLoggingStateChanged += new EventHandler(OnSerialLoggingStateChanged);
			// Serial logging and start type are applied once here so their check marks match the
			// robot without waiting for a change. The mode and program-state groups have no such
			// call and wait for their first event.
			OnSerialLoggingStateChanged(robot.IOControl, EventArgs.Empty);
			robot.PowerManagement.StartTypeChanged += new EventHandler(OnStartTypeChanged);
			OnStartTypeChanged(robot.PowerManagement, EventArgs.Empty);
        }
		
		internal void Dispose()
		{
            // Removing a freshly created delegate detaches the handler because delegates over the
            // same method and target compare equal.
            robot.ModeOperationChanged -= new ModeOperationChangedEventHandler(OnModeOPChanged);
            robot.Interpreters[Interpreter.InterpreterTypes.Submit].ProgramStateChanged -= new Interpreter.ProgramStateChangedEventHandler(OnSubmitProgramStateChanged);
            robot.Interpreters[Interpreter.InterpreterTypes.Robot].ProgramStateChanged -= new Interpreter.ProgramStateChangedEventHandler(OnRobotProgramStateChanged);
            robot.IOControl.SerialLoggingStateChanged -= new EventHandler(OnSerialLoggingStateChanged);
			robot.PowerManagement.StartTypeChanged -= new EventHandler(OnStartTypeChanged);
		}
		
        void OnModeOPChanged(object sender, ModeOperationChangedEventArgs e)
        {
            // The mode feeds every group, so all four are recomputed.
            currentModeOp = e.NewModeOp;

            EnableRobotInterpreterMPs();
            EnableSubmitInterpreterMPs();
            EnableChangeModeMPs();
            EnableIOReconfigMPs();
        }

        void OnSubmitProgramStateChanged(object sender, Interpreter.ProgramStateChangedEventArgs e)
        {
            // Only the submit group reads the submit state.
            currentSubmitProState = e.NewProState;
            EnableSubmitInterpreterMPs();
        }

        void OnRobotProgramStateChanged(object sender, Interpreter.ProgramStateChangedEventArgs e)
        {
            currentRobotProState = e.NewProState;
            // The submit group does not read currentRobotProState, so it is recomputed here only as a
            // refresh. The I/O group does depend on the robot interpreter being Aborted.
            EnableSubmitInterpreterMPs();
            EnableRobotInterpreterMPs();
            EnableIOReconfigMPs();
        }

		void OnSerialLoggingStateChanged(object sender, EventArgs ea)
		{
			// The sender is cast to the I/O control interface; the constructor's direct call
			// passes robot.IOControl to satisfy this. The check mark is on while serial logging is
			// on.
			CheckModulProc(KrcRobotLogic.ModulProcId.CommLogging, ((Robot.IOControl.IIOControl)sender).SerialLoggingState);
		}
		
		void OnStartTypeChanged(object sender, EventArgs ea)
		{
			try {
				// The check mark is on only for a cold start. A KRCException from reading the
				// start type or sending the mark is traced only when error tracing is on and is
				// not rethrown, so it cannot abort the constructor's direct call.
				CheckModulProc(KrcRobotLogic.ModulProcId.ChangeStartUpMode, robot.PowerManagement.StartType == Robot.PowerManagement.PowerStartTypes.Cold);
			} catch (KRCException krcEx) {
				if (TraceSwitches.General.TraceError) {
					System.Diagnostics.Trace.Fail("OnStartTypeChanged  failed!", krcEx.Message);
				}
			}
		}
		
        void EnableSubmitInterpreterMPs()
        {
            // True for every mode other than AUT and EXT. For example, in AUT all three submit
            // commands end up disabled whatever the program state, because each enable below is
            // either false or this flag.
            bool stateT1AndT2 = (currentModeOp != OperationModes.AUT) && (currentModeOp != OperationModes.EXT);
            switch (currentSubmitProState)
            {
                // In Pause, Run is offered and Stop is not. In Running, Resetting or Cancelling it
                // is the reverse.
                case Interpreter.ProStates.Pause:
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitStop, false);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitRun, stateT1AndT2);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitCancel, stateT1AndT2);
                    break;
                case Interpreter.ProStates.Running:
                case Interpreter.ProStates.Resetting:
                case Interpreter.ProStates.Cancelling:
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitStop, stateT1AndT2);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitRun, false);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitCancel, stateT1AndT2);
                    break;
                case Interpreter.ProStates.Aborted:
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitStop, false);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitRun, stateT1AndT2);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitCancel, false);
                    break;
                // Any other state, such as Off, disables all three.
                default:
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitStop, false);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitRun, false);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterSubmitCancel, false);
                    break;
            }
        }

        void EnableRobotInterpreterMPs()
        {
            // True in every mode except EXT, including AUT.
            bool stateNotEXT = currentModeOp != OperationModes.EXT;
            // Cancel and reset are offered only while the robot interpreter is Running, Resetting
            // or Cancelling. For example, Running in AUT enables both, while Running in EXT
            // disables both.
            switch (currentRobotProState)
            {
                case Interpreter.ProStates.Running:
                case Interpreter.ProStates.Resetting:
                case Interpreter.ProStates.Cancelling:
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterRobotCancel, stateNotEXT);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterRobotReset, stateNotEXT);
                    break;
                default:
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterRobotCancel, false);
                    EnableModulProc(KrcRobotLogic.ModulProcId.InterpreterRobotReset, false);
                    break;
            }
        }

        void EnableChangeModeMPs()
        {
            // The power-save toggle is usable only in T1 and T2; a mode outside these four cases
            // leaves its last setting unchanged.
            switch (currentModeOp)
            {
                case OperationModes.AUT:
                    EnableModulProc(KrcRobotLogic.ModulProcId.ChangePowerDownDelay, false);
                    break;
                case OperationModes.EXT:
                    EnableModulProc(KrcRobotLogic.ModulProcId.ChangePowerDownDelay, false);
                    break;
                case OperationModes.T1:
                case OperationModes.T2:
                    EnableModulProc(KrcRobotLogic.ModulProcId.ChangePowerDownDelay, true);
                    break;
            }
        }

        void EnableIOReconfigMPs()
        {
            // For example, T1 with the robot interpreter Aborted gives true, and T2 with it
            // Running gives false.
            bool enableIO = ((currentModeOp == OperationModes.T1) || (currentModeOp == OperationModes.T2)) && (currentRobotProState == Interpreter.ProStates.Aborted);
            EnableModulProc(KrcRobotLogic.ModulProcId.ReconfigIO, enableIO);
        }

        /// <summary>
        /// Both helpers address a command by this plug-in's name and the short value of its id,
        /// matching the ids registered in KrcRobotLogic's command map. EnableModulProc sets whether
        /// a command can be used, and CheckModulProc sets its check mark.
        /// </summary>
        void EnableModulProc(KrcRobotLogic.ModulProcId ProcID, bool bEnable)
        {
			krcModel.Commands.EnableModulProc(this, new Commands.EnableModulProcEventArgs("KrcRobotLogic", (short)ProcID, bEnable));
		}
		
		void CheckModulProc(KrcRobotLogic.ModulProcId ProcID, bool bChecked)
		{
			krcModel.Commands.CheckModulProc(this, new Commands.CheckModulProcEventArgs("KrcRobotLogic", (short)ProcID,bChecked));
		}
    }
}
