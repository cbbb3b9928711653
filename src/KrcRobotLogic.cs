/*
 * Runs this plug-in's commands against the robot model: interpreter control, I/O and serial
 * actions, power settings, shutdown and setting a variable. The constructor maps each command id
 * to a handler that takes an object[] of arguments. On connection it first hands the model to
 * MessageHelper, then gets the robot, watches $MOT_STOP and creates the CommandStateManager that
 * keeps the commands' enabled state and check marks current. After initialization it listens for
 * file-handler commands so that a save with changes triggers ReinitAll. While $MOT_STOP is true it
 * shows one dialog, and answer 6 resets that variable.
 */
using System;
using System.Collections.Generic;

using System.Diagnostics;

using BelneVel.PlugIn;
using BelneVel.PlugIn.FileHandler;
using BelneVel.Loader;
using BelneVel.KRCModel;
using BelneVel.KRCModel.Commands;
using BelneVel.KRCModel.Messages;
using BelneVel.KRCModel.Robot;
using BelneVel.KRCModel.Robot.Variables;
using BelneVel.KRCModel.LogBook;

using BelneVel.KRCModel.Robot.Interpreter;
using BelneVel.KRCModel.Robot.PowerManagement;
using Robot = BelneVel.KRCModel.Robot;
using Interpreter = BelneVel.KRCModel.Robot.Interpreter;
using Commands = BelneVel.KRCModel.Commands;


namespace BelneVel.KrcRobotLogic
{
	/// <summary>
	/// Implements a Core-PlugIn.
	/// </summary>
	[PlugInQuality(PlugInRole.Core, LoadingType = PlugInLoadingType.Immediate, CanUnLoad = false)]
	public partial class KrcRobotLogic : PlugInService
	{
		/// <summary>
		/// Command ids, sent as short values when commands are registered, enabled and checked.
		/// Members without a value count on from 1, so the five interpreter commands are 1 to 5.
		/// </summary>
		public enum ModulProcId : short
		{
			/// <summary>
			/// MP to stop running interpreter.
			/// </summary>
			InterpreterSubmitStop = 1,
			
			/// <summary>
			/// MP to start interpreter if not running.
			/// </summary>
			InterpreterSubmitRun,
			
			/// <summary>
			/// MP to emergency withdraw interpreter and reset all vaiables.
			/// </summary>
			InterpreterSubmitCancel,
			
			/// <summary>
			/// MP to reset interpreter.
			/// </summary>
			InterpreterRobotReset,
			
			/// <summary>
			/// MP to emergency withdraw interpreter.
			/// </summary>
			InterpreterRobotCancel,
			
			/// <summary>
			/// MP to toggle Cold/Reset Start.
			/// </summary>
			ChangeStartUpMode = 31,
			
			/// <summary>
			/// MP to toggle Power Save.
			/// </summary>
			ChangePowerDownDelay = 37,
			
			/// <summary>
			/// MP to shut down KRC.
			/// </summary>
			ShutDown = 40,
			
			/// <summary>
			/// MP to log active IO and RDC string.
			/// </summary>
			LogIOState = 65,
			
			/// <summary>
			/// MP to start serial communication logging.
			/// </summary>
			CommLogging = 66,
			
			/// <summary>
			/// MP to reset serial communication.
			/// </summary>
			SerialReset = 67,
			
			/// <summary>
			/// MP to reconfigure active IOs.
			/// </summary>
			ReconfigIO = 68,
			
			/// <summary>
			/// MP to configure motion driver.
			/// </summary>
			ReconfigMotionDriver = 69,
			
			/// <summary>
			/// MP to reinit all file handler data.
			/// </summary>
			ReinitAll = 100,

            /// <summary>
            /// MP to set a KRL variable
            /// </summary>
            SetVariable = 165,
			
		}
		
		/// <summary>
		/// The loader and file handler are filled on first access through their properties, which
		/// also retry the lookup while the field is still null.
		/// </summary>
		IPlugInLoader plugInLoader;
        IFileHandler fileHandler;
		IRobot robot;
		
		CommandStateManager commandStateManager;
		VariableInfo motStopInfo;
		/// <summary>
		/// Non-null only while a $MOT_STOP dialog is shown; this is what keeps a second dialog from
		/// opening.
		/// </summary>
		DialogData motStopDialog;
		
		private delegate void AsyncCmdDelegate();
		
		/// <summary>
		/// Each id is paired with the handler that runs when that command is invoked; the ids must
		/// match those used by CommandStateManager for enabling and checking.
		/// </summary>
		public KrcRobotLogic()
		{
			// Registration of the MPs of this application
			SetCommandMap(new CommandItem[]
			              {
			              	new CommandItem((short)ModulProcId.InterpreterRobotReset, InterpreterRobotReset),
			              	new CommandItem((short)ModulProcId.InterpreterSubmitRun, InterpreterSubmitRun),
			              	new CommandItem((short)ModulProcId.InterpreterRobotCancel, InterpreterRobotCancel),
			              	new CommandItem((short)ModulProcId.InterpreterSubmitCancel, InterpreterSubmitCancel),
			              	new CommandItem((short)ModulProcId.InterpreterSubmitStop, InterpreterSubmitStop),
			              	new CommandItem((short)ModulProcId.ChangePowerDownDelay, ChangePowerDownDelay),
			              	new CommandItem((short)ModulProcId.ChangeStartUpMode, ChangeStartUpMode),
			              	new CommandItem((short)ModulProcId.ShutDown, ShutDown),
			              	new CommandItem((short)ModulProcId.LogIOState, LogIOState),
			              	new CommandItem((short)ModulProcId.CommLogging, CommLogging),
			              	new CommandItem((short)ModulProcId.SerialReset, SerialReset),
			              	new CommandItem((short)ModulProcId.ReconfigIO, ReconfigIO),
			              	new CommandItem((short)ModulProcId.ReconfigMotionDriver, ReconfigMotionDriver),
			              	new CommandItem((short)ModulProcId.ReinitAll, ReinitAll),
                            new CommandItem((short)ModulProcId.SetVariable, SetVariable)
			              });
		}
		
		IPlugInLoader PlugInLoader {
			get {
				if (plugInLoader == null) {
					plugInLoader = (IPlugInLoader)((IServiceProvider)krcModel).GetService(typeof(IPlugInLoader));
				}
				return plugInLoader;
			}
		}
		
		/// <summary>
		/// Returns null when no primary file-handler plug-in exists, or when the plug-in does not
		/// implement IFileHandler. A known but not yet loaded plug-in is loaded here first.
		/// </summary>
		internal IFileHandler FileHandler 
        {
			get
            {
				if (fileHandler == null) 
                {
					PlugInData plugInData = PlugInLoader.GetPrimaryPlugIn(PlugInRole.FileHandler);
					if (plugInData == null) 
						return null;
					
					if (plugInData.PlugIn == null) 
						PlugInLoader.Load(plugInData);
					
					fileHandler =  plugInData.PlugIn as IFileHandler;
				}
				return fileHandler;
			}
		}
		
		void InterpreterRobotCancel(object[] arguments)
		{
			robot.Interpreters[Interpreter.InterpreterTypes.Robot].Cancel();
			// The log entry is written only after Cancel returns, so a throwing Cancel leaves no
			// entry.
			MessageHelper.WriteLog(LogMessages.LogProgramCancel);
		}
		
        void InterpreterSubmitCancel(object[] arguments)
        {
            IInterpreter submitInterpreter = robot.Interpreters[BelneVel.KRCModel.Robot.Interpreter.InterpreterTypes.Submit];
            // A paused submit interpreter is stopped rather than cancelled, and no log is written.
            // Aborted and Off need nothing. Every other state is cancelled and logged.
            switch (submitInterpreter.ProgramState)
            {
                case Interpreter.ProStates.Pause:
                    submitInterpreter.Stop();
                    break;
                case Interpreter.ProStates.Aborted:
                    break;
                case Interpreter.ProStates.Off:
                    break;
                default:
                    submitInterpreter.Cancel();
				    MessageHelper.WriteLog(LogMessages.LogSubCancel);
                    break;
            }
        }
		
        void InterpreterRobotReset(object[] arguments)
        {
			robot.Interpreters[Interpreter.InterpreterTypes.Robot].Reset();
			MessageHelper.WriteLog(LogMessages.LogProgramReset);
        }
		
        void InterpreterSubmitRun(object[] arguments)
        {
            IInterpreter submitInterpreter = robot.Interpreters[BelneVel.KRCModel.Robot.Interpreter.InterpreterTypes.Submit];
            // An Aborted or Off interpreter has no program loaded, so the path is read from
            // $Pro_I_O[] and run. Running is left alone, and any other state, such as Pause, is
            // resumed with Start.
            switch (submitInterpreter.ProgramState)
            {
                case ProStates.Aborted:
                case ProStates.Off:
                    // Trim removes every leading and trailing parenthesis, so a value written as
                    // "(abc)" becomes "abc".
                    string path = robot.KRLVariables["$Pro_I_O[]"].ConvertToString(true).Trim(new char[] { '(', ')' });
                    robot.Interpreters.Run(path, "", true);
					MessageHelper.WriteLog(LogMessages.LogSubStart);
                    break;
                case ProStates.Running:
                    break;
                default:
                    submitInterpreter.Start();
					MessageHelper.WriteLog(LogMessages.LogSubStart);
                    break;
            }
        }

        void InterpreterSubmitStop(object[] arguments)
        {
            robot.Interpreters[BelneVel.KRCModel.Robot.Interpreter.InterpreterTypes.Submit].Stop();
			MessageHelper.WriteLog(LogMessages.LogSubStop);
        }
		
		void LogIOState(object[] arguments)
		{
			robot.IOControl.SnapShot();
		}
		
		void CommLogging(object[] arguments)
		{
			// Toggles logging; the check mark follows through CommandStateManager when IOControl
			// raises SerialLoggingStateChanged.
			robot.IOControl.SerialLoggingState = !robot.IOControl.SerialLoggingState;
		}
		
		void SerialReset(object[] arguments)
		{
			robot.IOControl.SerialReset();
		}
		
		void ReconfigIO(object[] arguments)
		{
			// The state message is shown while the controller reconfigures and removed in every case.
			MessageData stateMessage = MessageHelper.SendState(Messages.IOReconfig);
			try {
				robot.IOControl.ReconfigIO();
				MessageHelper.WriteLog(LogMessages.LogIOReconfig);
			} catch (KRCException krcEx) {
				// Only KRCException is turned into a message the user must acknowledge, carrying
				// the exception text. Any other exception propagates, but the finally block still
				// removes the state message.
				krcModel.Messages.Add(MessageHelper.CreateQuitt(Messages.IOReconfigFailed, krcEx.Message));
			} finally {
				stateMessage.Remove();
			}
		}
		
		void ReconfigMotionDriver(object[] arguments)
		{
			try {
				robot.IOControl.ReconfigMotionDriver();
			} catch (KRCException krcEx) {
				// The exception's own message data is shown as-is.
				krcModel.Messages.Add(krcEx.MessageData);
			}
		}
		
		void ChangeStartUpMode(object[] arguments)
		{
			Robot.PowerManagement.IPowerManagement powerMgt = robot.PowerManagement;
			// Toggles between the default start type and Cold. If the current type equals the
			// default, it switches to Cold, and nothing changes when the default already is Cold.
			// Otherwise it goes back to the default. The check mark is updated by
			// CommandStateManager's StartTypeChanged handler.
			if (powerMgt.DefaultStartType == powerMgt.StartType) {
				if (powerMgt.DefaultStartType != Robot.PowerManagement.PowerStartTypes.Cold) {
					powerMgt.StartType = Robot.PowerManagement.PowerStartTypes.Cold;
				}
			} else {
				powerMgt.StartType = powerMgt.DefaultStartType;
			}
		}
		
		void ChangePowerDownDelay(object[] arguments)
		{
			Robot.PowerManagement.IPowerManagement powerMgt = robot.PowerManagement;
			bool bChecked = false;
			// The check mark ends up on exactly when the delay is now 0. With a default of 30: at
			// 30 it is set to 0 and checked, and at 0 it is set back to 30 and unchecked. With a
			// default of 0, the delay is always set to 0 and checked.
			if (powerMgt.DefaultPowerOffDelayTime == powerMgt.PowerOffDelayTime) {
				if (powerMgt.DefaultPowerOffDelayTime != 0) {
					powerMgt.PowerOffDelayTime = 0;
				}
				bChecked = true;
			} else {
				powerMgt.PowerOffDelayTime = powerMgt.DefaultPowerOffDelayTime;
				if (powerMgt.DefaultPowerOffDelayTime == 0) {
					bChecked = true;
				}
			}
			krcModel.Commands.CheckModulProc(this, new Commands.CheckModulProcEventArgs
				("KrcRobotLogic", (short)ModulProcId.ChangePowerDownDelay,bChecked));
		}
		
		void ShutDown(object[] arguments)
		{
			bool bReboot = true;
			Robot.PowerManagement.IPowerManagement powerMgt = robot.PowerManagement;
			// Without exactly one argument the controller reboots. The text is compared
			// upper-cased, so "reboot" and "Reboot" match, and any unknown word also reboots. A
			// null argument throws inside the try block, is only traced, and leaves bReboot true.
			if (arguments.Length == 1) {
				try {
					switch (arguments[0].ToString().ToUpper()) {
						case "TRUE":
						case  "1":
						case  "REBOOT":
							bReboot = true;
							break;
						case "FALSE":
						case  "0":
						case  "SHUTDOWN":
							bReboot = false;
							break;
						default:
							bReboot = true;
							break;
					}
				} catch (Exception ex) {
					if (TraceSwitches.General.TraceError) {
						System.Diagnostics.Trace.Fail("KrcRobotLogic ShutDown! ", ex.Message);
					}
				}
			}
			powerMgt.ShutDown(bReboot);
		}

        void SetVariable(object[] arguments)
        {
            // Any argument count other than two, name and new value, is ignored without a message.
            if (arguments.Length != 2)
            {
                return;
            }

            VariableInfo var = robot.KRLVariables[arguments[0].ToString()];
            // The old value is read before writing so the log entry can record the name, the old
            // value and the new value.
            object oldValue = var.RawValue;
            var.RawValue = arguments[1];
            MessageHelper.WriteLog(LogMessages.SetVariable, arguments[0].ToString(), oldValue.ToString(), arguments[1].ToString());
        }
		
		protected override void OnConnection()
		{
			base.OnConnection();
			// MessageHelper must have the model before any handler logs or sends a message.
			MessageHelper.krcModel = krcModel;
			
			robot = (IRobot)((IServiceProvider)krcModel).GetService(typeof(IRobot));
			
			motStopInfo = robot.KRLVariables["$MOT_STOP"];
			motStopInfo.Changed += new EventHandler(OnMotStopChanged);
			
			// Created last because it subscribes to events of the robot fetched above.
			commandStateManager = new CommandStateManager(krcModel, robot);
		}
		
        protected override void OnInitialized()
        {
            base.OnInitialized();
			// The first access to FileHandler locates and, if needed, loads the file-handler
			// plug-in.
			FileHandler.AfterMP += new AfterMPEventHandler(OnAfterMP);
        }

        protected override void OnDisconnection()
        {
			// Reads the field, not the property, so disconnecting never loads the file handler.
			if (fileHandler != null) {
				fileHandler.AfterMP -= new AfterMPEventHandler(OnAfterMP);
			}
			
			if (commandStateManager != null) {
				commandStateManager.Dispose();
				commandStateManager = null;
			}
				
			if (motStopInfo != null) {
				motStopInfo.Dispose();
				motStopInfo = null;
			}
			
			base.OnDisconnection();
        }
		
		void OnAfterMP(object sender, AfterMPEventArgs ea)
		{
			switch (ea.ProcID) {
				case ModulProcs.Save:
					// A save whose first property is "NoChangesOccurred" is skipped; any other
					// save reinitializes. Delete and all other commands do nothing.
					if (ea.Properties.Length > 0 && ea.Properties[0] ==
                        "NoChangesOccurred")
                    {
                        break;
                    }
					ReinitAll(new object[0]);
					break;
				case ModulProcs.Delete:
					break;
				default:
					break;
			}
		}
		
		void ReinitAll(object[] arguments)
		{
			// Reinitializing repeats the full I/O reconfiguration, including its state and failure
			// messages, before refreshing the configuration text and invoking "INLINEFORM".
			ReconfigIO(new object[0]);
            krcModel.UserText.RefreshConfDB();
			krcModel.Commands.Invoke(new ModulProcIdentifyer("INLINEFORM", 3000, ""));
		}
		
		void OnMotStopChanged(object sender, EventArgs ea)
		{
            // A value that cannot be read as a boolean counts as false, which removes any open
            // dialog.
            if (motStopInfo.ConvertToBoolean(false))
            {
                // A repeated true change while the dialog is shown does nothing, so at most one
                // dialog is open.
                if (motStopDialog != null)
                {
                    return;
                }
                try
                {
                    motStopDialog = MessageHelper.CreateDialog(DialogMessages.GoBackOnPath, "", "", "", "", "", "", "Auto");
                    motStopDialog.Answered += new MessageEventHandler(OnAnswerMotStopDialog);
                    krcModel.Messages.Add(motStopDialog);
                }
                catch (Exception ex)
                {
                    if (TraceSwitches.General.TraceError)
                    {
                        Trace.Fail("KrcRobotLogic OnMotStopChanged! ", ex.Message);
                    }
                }
            }
            else
            {
                if (motStopDialog != null)
                {
                    motStopDialog.Remove();
                    motStopDialog = null;
                }
            }
		}
		
		protected void OnAnswerMotStopDialog(object sender, MessageEventArgs ea)
		{
			// The answer is read before the field is cleared. For answer 6, writing false to
			// $MOT_STOP raises Changed again, and OnMotStopChanged then finds no dialog to remove.
			int answer = motStopDialog.Answer;
			motStopDialog = null;
			switch (answer) {
				case 6:
					if (TraceSwitches.General.TraceInfo) {
						System.Diagnostics.Trace.WriteLine(
								"OnAnswerMotStopDialog: " + DateTime.Now.ToLongTimeString(),
								"KrcRobotLogic");
					}
					motStopInfo.RawValue = false;
					break;
				default:
					break;
			}
		}
    }
}
